// Part of the device simulator, a stand-in for RENDANOR hardware: one CMM-MM channel module on the
// CAN bus. Payloads use the byte layout of RENDANOR.CMMxCH.Shared/native/cmm_mm.h.
using System;
using System.Buffers.Binary;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    public class CmmMmModule : ICanNode, IDisposable
    {
        private const byte Ok = 0xA0, UnknownCommand = 0xE0, InvalidDlc = 0xE1, ParameterOutOfRange = 0xE2;

        public readonly byte Board, Channel;
        private readonly CanBus Bus;
        private readonly object World;
        private readonly Timer CyclicTimer;

        // Running CAN setup (TX frame format, nominal, data as in cmm_mm.h) and the one saved for
        // the next reset.
        private byte[] CanConfig, SavedCanConfig;
        private byte OnOff, OnOffDefault = 1, MinRange;
        private float Interval = 0.1f;
        private byte[] IsoTpConfig = new byte[16];
        private byte[] Calibration = new byte[64];
        private bool CalibrationDisabled;
        private readonly byte[] SerialNumber = new byte[12];
        private ushort FirmwareRevision;
        private float Min, Max, Sum, VoltageDropMax;
        private byte RangeMin, RangeMax;
        private uint Samples;
        private int Tick;

        /// <summary>
        /// The FDCAN standard bootloader of the module, on command 0x0B.
        /// </summary>
        public readonly FdCanBootloader Bootloader;

        public CmmMmModule(CanBus bus, object world, byte board, byte channel, byte[] canConfig, ushort firmwareRevision, string serialNumber)
        {
            Bus = bus;
            World = world;
            Board = board;
            Channel = channel;
            CanConfig = (byte[])canConfig.Clone();
            SavedCanConfig = (byte[])canConfig.Clone();
            FirmwareRevision = firmwareRevision;
            Bootloader = new FdCanBootloader((byte)(firmwareRevision >> 8), (byte)firmwareRevision);
            Encoding.ASCII.GetBytes(serialNumber).AsSpan(0, Math.Min(12, serialNumber.Length)).CopyTo(SerialNumber);
            OnOff = OnOffDefault;
            // Identity calibration with five ranges.
            Calibration[4] = 5;
            for (int range = 0; range < 6; range++)
                BinaryPrimitives.WriteSingleBigEndian(Calibration.AsSpan(5 + 8 * range), 1f);
            ClearSamples();
            bus.Attach(this);
            CyclicTimer = new Timer(_ => SendMeasuredValues());
            StartCyclic();
        }

        public BusSetup Setup => new BusSetup(CanConfig[1] == 0 ? 1000000 : 500000, CanConfig[2] == 0 ? 4000000 : CanConfig[2] == 1 ? 2000000 : 1000000, true);

        public uint Identifier(byte command) => 0x10000000u | (uint)command << 20 | 0x4D000u | (uint)Board << 4 | Channel;

        public void Dispose() => CyclicTimer.Dispose();

        public void Send(byte command, byte[] data)
        {
            Bus.Send(this, new CanFrame { Id = Identifier(command), Extended = true, Fd = true, Brs = CanConfig[0] == 2, Data = data });
        }

        public void Receive(CanFrame frame)
        {
            if (!frame.Extended || (frame.Id & 0x100FF000) != 0x4D000) return;
            byte command = (byte)(frame.Id >> 20);
            byte board = (byte)(frame.Id >> 4), channel = (byte)(frame.Id & 0x0F);
            if ((board != 0xFF && board != Board) || (channel != 0x0F && channel != Channel)) return;

            var data = frame.Data;
            switch (command)
            {
                case 0x01: if (Length(data, 1, command)) { OnOff = data[0]; Ack(command, Ok); } break;
                case 0x02: if (Length(data, 1, command)) { OnOff = (byte)((data[0] >> Channel) & 1); Ack(command, Ok); } break;
                case 0x03:
                    if (Length(data, 1, command))
                    {
                        if (data[0] > 5) { Ack(command, ParameterOutOfRange); break; }
                        MinRange = data[0];
                        Ack(command, Ok);
                    }
                    break;
                case 0x05:
                    if (Length(data, 5, command))
                    {
                        OnOffDefault = data[0];
                        Interval = BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(1));
                        StartCyclic();
                        Ack(command, Ok);
                    }
                    break;
                case 0x06: if (Length(data, 3, command)) { SavedCanConfig = data[..3]; Ack(command, Ok); } break;
                case 0x07: if (Length(data, 16, command)) { IsoTpConfig = data[..16]; Ack(command, Ok); } break;
                case 0x0B:
                    var reply = Bootloader.Receive(frame);
                    if (reply != null) Bus.Send(this, new CanFrame { Id = Identifier(0x4B), Extended = true, Fd = frame.Fd, Brs = frame.Fd && CanConfig[0] == 2, Data = reply });
                    if (Bootloader.ResetRequested) Restart();
                    break;
                case 0x0C: if (Length(data, 64, command)) { Calibration = data[..64]; Ack(command, Ok); } break;
                case 0x0D: if (Length(data, 1, command)) { CalibrationDisabled = data[0] != 0; Ack(command, Ok); } break;
                case 0x43: Send(command, new[] { MinRange }); break;
                case 0x44: Send(command, MinMaxAverage()); break;
                case 0x45:
                    var channelConfig = new byte[5];
                    channelConfig[0] = OnOffDefault;
                    BinaryPrimitives.WriteSingleBigEndian(channelConfig.AsSpan(1), Interval);
                    Send(command, channelConfig);
                    break;
                case 0x46: Send(command, (byte[])SavedCanConfig.Clone()); break;
                case 0x47: Send(command, (byte[])IsoTpConfig.Clone()); break;
                case 0x48: Send(command, Version()); break;
                case 0x49: Send(command, (byte[])SerialNumber.Clone()); break;
                case 0x4C: Send(command, (byte[])Calibration.Clone()); break;
                default: Ack(command, UnknownCommand); break;
            }
        }

        /// <summary>
        /// Called by the bootloader on its reset command: the saved CAN setup and the version of
        /// the image take effect, and the channel starts as after power-on.
        /// </summary>
        private void Restart()
        {
            Bootloader.ResetRequested = false;
            FirmwareRevision = (ushort)(Bootloader.VersionMajor << 8 | Bootloader.VersionMinor);
            CanConfig = (byte[])SavedCanConfig.Clone();
            OnOff = OnOffDefault;
            ClearSamples();
        }

        private void Ack(byte command, byte status) => Send(0x40, new[] { status, command });

        private bool Length(byte[] data, int length, byte command)
        {
            if (data.Length == length) return true;
            Ack(command, InvalidDlc);
            return false;
        }

        private byte[] Version()
        {
            var version = new byte[12];
            version[0] = 2; // CMM-MM-3CH
            BinaryPrimitives.WriteUInt16BigEndian(version.AsSpan(1), FirmwareRevision);
            BinaryPrimitives.WriteUInt32BigEndian(version.AsSpan(3), 1767225600); // 2026-01-01
            BinaryPrimitives.WriteUInt16BigEndian(version.AsSpan(7), (ushort)(CalibrationDisabled ? 0x10 : 0));
            return version;
        }

        private void StartCyclic()
        {
            var period = Interval > 0 ? Math.Max(1, (int)(Interval * 1000)) : Timeout.Infinite;
            CyclicTimer?.Change(period, period);
        }

        /// <summary>
        /// The raw current follows a slow sine around a value set by board and channel; the
        /// calibration of the range maps it (gain * raw + offset) unless disabled.
        /// </summary>
        private void SendMeasuredValues()
        {
            lock (World)
            {
                if (Interval <= 0) return;
                Tick++;
                float raw = 0.1f * (Channel + 1) + 0.01f * Board + 0.005f * (float)Math.Sin(Tick / 10.0);
                float current = OnOff == 0 ? 0f : CalibrationDisabled ? raw : Gain(MinRange) * raw + Offset(MinRange);
                float voltageDrop = current * 0.05f;

                Min = Math.Min(Min, current);
                Max = Math.Max(Max, current);
                Sum += current;
                VoltageDropMax = Math.Max(VoltageDropMax, voltageDrop);
                RangeMin = Math.Min(RangeMin, MinRange);
                RangeMax = Math.Max(RangeMax, MinRange);
                Samples++;

                var data = new byte[12];
                BinaryPrimitives.WriteSingleBigEndian(data, current);
                BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(4), voltageDrop);
                data[8] = MinRange;
                data[9] = OnOff;
                Send(0x80, data);
            }
        }

        private float Gain(int range) => BinaryPrimitives.ReadSingleBigEndian(Calibration.AsSpan(5 + 8 * range));
        private float Offset(int range) => BinaryPrimitives.ReadSingleBigEndian(Calibration.AsSpan(9 + 8 * range));

        /// <summary>
        /// Minimum, average and maximum over the samples since the last read.
        /// </summary>
        private byte[] MinMaxAverage()
        {
            var data = new byte[24];
            if (Samples > 0)
            {
                BinaryPrimitives.WriteSingleBigEndian(data, Min);
                BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(4), Sum / Samples);
                BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(8), Max);
                BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(12), VoltageDropMax);
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(16), Samples);
                data[20] = RangeMin;
                data[21] = RangeMax;
            }
            ClearSamples();
            return data;
        }

        private void ClearSamples()
        {
            Min = float.MaxValue;
            Max = float.MinValue;
            Sum = VoltageDropMax = 0;
            RangeMin = byte.MaxValue;
            RangeMax = 0;
            Samples = 0;
        }
    }
}
