// Part of the device simulator, a stand-in for RENDANOR hardware: the remaining command groups of
// the gateway firmware — ISO-TP and EOL transfers (single frames), residual bus objects, message
// counters, repeaters, configuration data, GPIO, the serial interfaces (sent data loops back to
// the receiver), EEPROM scratchpad, boot loader flash, interrupt lines and controller internals.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    public partial class Firmware
    {
        private const byte Busy = 0xA1, NotAllowed = 0xE5, RxTimeout = 0xE7;

        /// <summary>
        /// A frame that an object sends; cyclic objects send it every Cycle, the first after Delay.
        /// </summary>
        private class CanObject
        {
            public int Controller;
            public CanFrame Frame;
            public TimeSpan Cycle, Delay;
            public bool Enabled;
            public Timer Timer;
            // Counters and repeaters: the identifier they watch, the count and the last frame.
            public uint WatchId;
            public bool WatchExtended;
            public uint Count;
            public CanFrame Last;
            public byte[] Mask, Expected;
        }

        /// <summary>
        /// An ISO-TP or EOL request: the response arrives on ResponseId as a single frame.
        /// </summary>
        private class Transfer
        {
            public uint ResponseId;
            public bool ResponseExtended, IsoTp, ExtendedAddressing;
            public DateTime Started;
            public byte[] Response;
        }

        private readonly Dictionary<(int, int), CanObject> ResidualBus = new Dictionary<(int, int), CanObject>();
        private readonly Dictionary<(int, int), CanObject> Counters = new Dictionary<(int, int), CanObject>();
        private readonly Dictionary<(int, int), CanObject> Repeaters = new Dictionary<(int, int), CanObject>();
        private readonly Dictionary<(int, int), CanObject> TesterPresent = new Dictionary<(int, int), CanObject>();
        private readonly Dictionary<(int, int), Transfer> Transfers = new Dictionary<(int, int), Transfer>();
        // The last ISO-TP request of each object, whose settings its tester present message uses.
        private readonly Dictionary<(int, int), byte[]> IsoTpObjects = new Dictionary<(int, int), byte[]>();
        private ushort IsoTpTimeout = 1000, EolTimeout = 1000, HostTimeout = 1000;
        private byte[] Configuration;
        private readonly byte[] Scratchpad = new byte[2048];
        private readonly Dictionary<int, byte> FlashMemory = new Dictionary<int, byte>();
        private readonly Dictionary<byte, uint> Registers = new Dictionary<byte, uint>();
        private readonly Dictionary<byte, (byte Mode, bool Level)> Gpio = new Dictionary<byte, (byte, bool)>();
        private readonly SerialPort[] Serial = Enumerable.Range(0, 6).Select(_ => new SerialPort()).ToArray();
        private (bool Enabled, bool Extended, uint Id, int Limit, int Count, int Controller) InterruptCounter;
        public bool InterruptLine;

        private class SerialPort
        {
            public bool Transceiver, Configured, Streaming;
            public readonly List<byte> Rx = new List<byte>();
            public int Overflow;
            public readonly Dictionary<int, (bool Enabled, byte[] Mask, byte[] Expected, byte[] Echo)> Repeaters = new Dictionary<int, (bool, byte[], byte[], byte[])>();
            public readonly Dictionary<int, List<(byte Id, byte[] Data, bool NewData)>> Tables = new Dictionary<int, List<(byte, byte[], bool)>>();
            public readonly Dictionary<int, byte> TableStates = new Dictionary<int, byte>();
        }

        private byte[] Extended(byte[] r)
        {
            switch (r[0])
            {
                case 0x11: return Reply();
                case 0x12: return IsoTp(r);
                case 0x13: return TransferResult((r[1] & 0x10) != 0 ? 1 : 0, r[1] & 0x03, true);
                case 0x14: return ConfigureResidualBus(r);
                case 0x15: return RunStates(r, ResidualBus);
                case 0x16: return ConfigureCounter(r);
                case 0x17: return RunStates(r, Counters);
                case 0x18: return ReadCounter(r);
                case 0x19: return ConfigureRepeater(r);
                case 0x20: return RunStates(r, Repeaters);
                case 0x21: return ResidualBusExpert(r);
                case 0x2B: return Reply();
                case 0xDA:
                    if (r.Length != 186 || Encoding.ASCII.GetString(r, 1, 8) != "RENDANOR" || r[9] != 0x6F) return new[] { OutOfRange };
                    Configuration = r.AsSpan(1).ToArray();
                    return Reply();
                case 0xDB: return Configuration == null ? new[] { NotAllowed } : Reply(Configuration);
                case 0xEB: return Eol(r);
                case 0x80:
                    if (r[2] != 0x00 && r[2] != 0x01 && r[2] != 0x02 && r[2] != 0x10 && r[2] != 0x11) return new[] { OutOfRange };
                    Gpio[r[1]] = (r[2], r[2] == 0x02);
                    return Reply();
                case 0x81:
                    if (!Gpio.TryGetValue(r[1], out var output) || output.Mode < 0x10) return new[] { NotAllowed };
                    Gpio[r[1]] = (output.Mode, r[2] != 0);
                    return Reply();
                case 0x82: return Gpio.TryGetValue(r[1], out var pin) ? Reply((byte)(pin.Level ? 1 : 0)) : new[] { NotAllowed };
                case 0x40: SerialOf(r[1]).Transceiver = (r[1] & 0x01) != 0; return Reply();
                case 0x41: if (r.Length != 10) return new[] { InvalidLength }; SerialOf(r[1]).Configured = true; return Reply();
                case 0x42: return SerialSend(SerialOf(r[1]), r.AsSpan(4, BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(2))).ToArray());
                case 0x43: return SerialRead(SerialOf(r[1]), (r[1] & 0x08) != 0, BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(2)));
                case 0x44: return SerialRepeater(r);
                case 0x45: return SerialRunStates(r);
                case 0x46: return SerialTable(r);
                case 0x47: SerialOf(r[1]).TableStates[r[1] & 0x03] = r[2]; return Reply();
                case 0x48: return SerialModify(r);
                case 0x49: return SerialReadMessage(r);
                case 0x4C: SerialOf(r[1]).Streaming = (r[2] & 0x80) != 0; return Reply();
                case 0xC0:
                    int words = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(1));
                    if (r.Length != 3 + 4 * words || 4 * words > Scratchpad.Length) return new[] { InvalidLength };
                    r.AsSpan(3).CopyTo(Scratchpad);
                    return Reply();
                case 0xC1:
                    int read = 4 * BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(1));
                    return read > Scratchpad.Length ? new[] { OutOfRange } : Reply(Scratchpad.Take(read).ToArray());
                case 0xC3: return Reply();
                case 0xC4:
                    InterruptLine = false;
                    InterruptCounter = r[1] == 0x02 ? ((r[2] & 0x40) != 0, (r[2] & 0x80) != 0, BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(3)), BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(7)), 0, (r[2] & 0x10) != 0 ? 1 : 0) : default;
                    return Reply();
                case 0xCD:
                    // Main loop 8,000 and tick handler 800 ticks of the 80 MHz system clock.
                    return Reply(U16(0).Concat(U32(8000)).Concat(U32(800)).Concat(U32(80000000)).ToArray());
                case 0xCF:
                    if (r[1] == 0x01) Registers[r[2]] = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(3));
                    return Reply(new byte[] { r[2] }.Concat(U32(Register(r[2]))).ToArray());
                // The reply must fit the 1448-byte host buffer.
                case 0xD1: return r.Length > 1448 ? new[] { InvalidLength } : Reply(r.Skip(1).Select(b => (byte)~b).ToArray());
                case 0xD3: return Reply(new[] { 1448, 32, CanChannel.FifoSize, CanChannel.FifoSize, 256, 64, 64, 64, 16, 512, 16, 4, 64, 16 }.SelectMany(U16).ToArray());
                case 0xD4: return Reply();
                case 0xD5: return ReadLog(r[1] != 0);
                case 0xD7: return Reply();
                case 0xD8:
                    foreach (var entry in LogEntries(ReadStatus(false))) Can[0].Send(new CanFrame { Id = 0x7FF, Data = entry });
                    return Reply();
                case 0xD9:
                    var previous = HostTimeout;
                    HostTimeout = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(1));
                    return Reply(U16(previous));
                case 0xDD: FlashMemory.Clear(); return Reply();
                case 0xDE:
                    int count = 4 * BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(1)), offset = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(3));
                    if (r.Length != 5 + count) return new[] { InvalidLength };
                    for (int i = 0; i < count; i++) FlashMemory[offset + i] = r[5 + i];
                    return Reply();
                case 0xDF:
                    int length = 4 * BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(1)), start = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(3));
                    return Reply(Enumerable.Range(start, length).Select(a => FlashMemory.TryGetValue(a, out var b) ? b : (byte)0xFF).ToArray());
                default: return null;
            }
        }

        private byte[] DebugExtension(byte command, byte[] data) => null;

        private void ResetExtensions(ushort options)
        {
            foreach (var objects in new[] { ResidualBus, Counters, Repeaters, TesterPresent })
                foreach (var key in objects.Keys.Where(k => (options & (0x8000 | (1 << k.Item1))) != 0).ToList())
                {
                    objects[key].Timer?.Dispose();
                    objects.Remove(key);
                }
            for (int i = 1; i <= 5; i++)
                if ((options & (0x8000 | (1 << (i + 1)))) != 0) Serial[i] = new SerialPort();
        }

        /// <summary>
        /// Counts watched frames, answers with repeaters and takes single-frame responses of
        /// running transfers; only the responses are consumed.
        /// </summary>
        private bool Incoming(int controller, CanFrame frame)
        {
            foreach (var counter in Counters.Where(c => c.Key.Item1 == controller && c.Value.Enabled).Select(c => c.Value))
                if (counter.WatchId == frame.Id && counter.WatchExtended == frame.Extended) { counter.Count++; counter.Last = frame; }

            var i = InterruptCounter;
            if (i.Enabled && i.Controller == controller && i.Id == frame.Id && i.Extended == frame.Extended && ++InterruptCounter.Count >= i.Limit) InterruptLine = true;

            foreach (var repeater in Repeaters.Where(c => c.Key.Item1 == controller && c.Value.Enabled).Select(c => c.Value).ToList())
                if (repeater.WatchId == frame.Id && repeater.WatchExtended == frame.Extended && frame.Data.Length >= repeater.Mask.Length
                    && repeater.Mask.Select((m, n) => (byte)(frame.Data[n] & m)).SequenceEqual(repeater.Expected))
                    Can[controller].Send(repeater.Frame.Copy());

            foreach (var transfer in Transfers.Where(t => t.Key.Item1 == controller).Select(t => t.Value))
            {
                if (transfer.Response != null || transfer.ResponseId != frame.Id || transfer.ResponseExtended != frame.Extended) continue;
                var data = transfer.ExtendedAddressing ? frame.Data.Skip(1).ToArray() : frame.Data;
                if (!transfer.IsoTp) transfer.Response = data;
                else if ((data[0] >> 4) == 0)
                {
                    int length = data[0] == 0 ? data[1] : data[0];
                    int start = data[0] == 0 ? 2 : 1;
                    transfer.Response = data.Skip(start).Take(length).ToArray();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sub command 0x00 sends the request as one frame (ISO-TP single frame, escaped length on
        /// CAN FD, after the address byte with extended addressing); longer data is refused. 0x01
        /// sets the tester present message of an object that has sent a request, 0x04 the RX
        /// timeout.
        /// </summary>
        private byte[] IsoTp(byte[] r)
        {
            switch (r[1])
            {
                case 0x00:
                    byte settings = r[2];
                    int controller = (settings & 0x10) != 0 ? 1 : 0, index = settings & 0x03;
                    var frame = IsoTpFrame(r, r.AsSpan(24, (int)BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(20))).ToArray());
                    if (frame == null) return new[] { OutOfRange };
                    IsoTpObjects[(controller, index)] = r;
                    Transfers[(controller, index)] = new Transfer { IsoTp = true, ExtendedAddressing = (settings & 0x80) != 0, ResponseId = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(16)), ResponseExtended = (r[4] & 0x80) != 0, Started = DateTime.Now, Response = (settings & 0x20) != 0 ? new byte[0] : null };
                    Can[controller].Send(frame);
                    return Reply();
                case 0x01:
                    var key = ((r[2] & 0x10) != 0 ? 1 : 0, r[2] & 0x03);
                    if (TesterPresent.TryGetValue(key, out var old)) old.Timer?.Dispose();
                    var request = IsoTpObjects.TryGetValue(key, out var setup) ? IsoTpFrame(setup, new byte[] { 0x3E, 0x80 }) : null;
                    var tester = new CanObject { Controller = key.Item1, Enabled = (r[2] & 0x80) != 0 && request != null, Cycle = TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(3))), Frame = request };
                    TesterPresent[key] = tester;
                    Schedule(tester);
                    return Reply();
                case 0x04: IsoTpTimeout = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(3)); return Reply();
                default: return new[] { UnknownCommand };
            }
        }

        /// <summary>
        /// The single frame of an object's request setup for the data, or null when it does not fit.
        /// </summary>
        private static CanFrame IsoTpFrame(byte[] setup, byte[] data)
        {
            byte settings = setup[2], options = setup[3];
            bool fd = (options & 0x40) != 0;
            var pci = data.Length <= 7 ? new[] { (byte)data.Length } : new byte[] { 0, (byte)data.Length };
            var payload = ((settings & 0x80) != 0 ? new[] { setup[5] } : new byte[0]).Concat(pci).Concat(data).ToList();
            if (payload.Count > Math.Min(fd ? Dlc[setup[7] & 0x0F] : 8, 64)) return null;
            if ((settings & 0x40) != 0)
                while (payload.Count < Math.Max(8, Dlc.First(n => n >= payload.Count))) payload.Add(setup[6]);
            return new CanFrame { Id = BinaryPrimitives.ReadUInt32BigEndian(setup.AsSpan(12)), Extended = (options & 0x80) != 0, Fd = fd, Brs = fd && (options & 0x20) != 0, Data = payload.ToArray() };
        }

        /// <summary>
        /// Status 0xA0 with the response data, 0xA1 while waiting, 0xE7 after the RX timeout.
        /// </summary>
        private byte[] TransferResult(int controller, int index, bool isoTp)
        {
            if (!Transfers.TryGetValue((controller, index), out var transfer) || transfer.IsoTp != isoTp) return new[] { NotAllowed };
            byte status = transfer.Response != null ? Ok : (DateTime.Now - transfer.Started).TotalMilliseconds > (isoTp ? IsoTpTimeout : EolTimeout) ? RxTimeout : Busy;
            var data = transfer.Response ?? new byte[0];
            return isoTp ? Reply(new[] { status }.Concat(U32((uint)data.Length)).Concat(data).ToArray())
                : status == Ok ? Reply(new[] { status }.Concat(U16(data.Length)).Concat(data).ToArray()) : Reply(status);
        }

        /// <summary>
        /// EOL request (0x00): the data goes out as one frame on the TX identifier and the first
        /// frame on the RX identifier is the response (0x01); 0x03 sets the RX timeout.
        /// </summary>
        private byte[] Eol(byte[] r)
        {
            switch (r[1])
            {
                case 0x00:
                    byte control = r[3];
                    int controller = (control & 0x10) != 0 ? 1 : 0;
                    bool fd = (control & 0x40) != 0;
                    var data = r.AsSpan(16, BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(14))).ToArray().ToList();
                    if (data.Count > Math.Min(fd ? Dlc[r[5] & 0x0F] : 8, 64)) return new[] { OutOfRange };
                    if ((control & 0x01) != 0)
                        while (data.Count < Math.Max(8, Dlc.First(n => n >= data.Count))) data.Add(0);
                    Transfers[(controller, 4 + r[2])] = new Transfer { ResponseId = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(10)), ResponseExtended = (control & 0x08) != 0, Started = DateTime.Now };
                    Can[controller].Send(new CanFrame { Id = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(6)), Extended = (control & 0x80) != 0, Fd = fd, Brs = fd && (control & 0x20) != 0, Data = data.ToArray() });
                    return Reply();
                case 0x01: return TransferResult((r[3] & 0x10) != 0 ? 1 : 0, 4 + r[2], false);
                case 0x03:
                    var previous = EolTimeout;
                    EolTimeout = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(4));
                    return Reply(U16(previous));
                default: return new[] { UnknownCommand };
            }
        }

        /// <summary>
        /// Index, cycle time and offset in 0.1 ms, message (send form), optional TLV parameters.
        /// </summary>
        private byte[] ConfigureResidualBus(byte[] r)
        {
            var frame = ParseSendForm(r, 10, out int controller);
            var key = (controller, (int)r[1]);
            if (ResidualBus.TryGetValue(key, out var old)) old.Timer?.Dispose();
            ResidualBus[key] = new CanObject { Controller = controller, Frame = frame, Cycle = TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(2)) / 10.0), Delay = TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(6)) / 10.0) };
            return Reply();
        }

        private static CanFrame ParseSendForm(byte[] r, int position, out int controller)
        {
            byte flags = r[position];
            int length = Dlc[flags & 0x0F];
            uint id = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(position + 1));
            controller = (flags & 0x10) != 0 ? 1 : 0;
            return new CanFrame { Extended = (flags & 0x80) != 0, Id = id & 0x1FFFFFFF, Fd = (id & 0x80000000) != 0, Brs = (id & 0x40000000) != 0, Data = r.AsSpan(position + 5, length).ToArray() };
        }

        /// <summary>
        /// Options (0x80/0x40 reset controller 1/2, 0x08/0x04 enable/disable all of controller 1,
        /// 0x02/0x01 of controller 2), then index and settings (0x40 reset, 0x20 enable, 0x10
        /// controller 2) per object.
        /// </summary>
        private byte[] RunStates(byte[] r, Dictionary<(int, int), CanObject> objects)
        {
            byte options = r[1];
            foreach (var o in objects)
            {
                int c = o.Key.Item1;
                if ((options & (c == 0 ? 0x80 : 0x40)) != 0) { o.Value.Count = 0; o.Value.Last = null; }
                if ((options & (c == 0 ? 0x08 : 0x02)) != 0) SetEnabled(o.Value, true);
                if ((options & (c == 0 ? 0x04 : 0x01)) != 0) SetEnabled(o.Value, false);
            }
            for (int i = 0; i < r[2]; i++)
            {
                byte settings = r[4 + 2 * i];
                if (!objects.TryGetValue(((settings & 0x10) != 0 ? 1 : 0, r[3 + 2 * i]), out var o)) return new[] { OutOfRange };
                if ((settings & 0x40) != 0) { o.Count = 0; o.Last = null; }
                SetEnabled(o, (settings & 0x20) != 0);
            }
            return Reply();
        }

        private void SetEnabled(CanObject o, bool enabled)
        {
            o.Enabled = enabled;
            if (o.Cycle > TimeSpan.Zero) Schedule(o);
        }

        private void Schedule(CanObject o)
        {
            o.Timer?.Dispose();
            o.Timer = null;
            if (!o.Enabled || o.Cycle == TimeSpan.Zero) return;
            o.Timer = new Timer(_ => { lock (World) if (o.Enabled) Can[o.Controller].Send(o.Frame.Copy()); }, null, o.Delay, o.Cycle);
        }

        private byte[] ConfigureCounter(byte[] r)
        {
            Counters[((r[2] & 0x10) != 0 ? 1 : 0, r[1])] = new CanObject { WatchExtended = (r[2] & 0x80) != 0, WatchId = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(3)) };
            return Reply();
        }

        /// <summary>
        /// By index, or by identifier (0x40): enabled flag, count and the last frame counted.
        /// </summary>
        private byte[] ReadCounter(byte[] r)
        {
            int controller = (r[1] & 0x10) != 0 ? 1 : 0;
            uint value = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(2));
            var counter = (r[1] & 0x40) != 0
                ? Counters.Where(c => c.Key.Item1 == controller && c.Value.WatchId == value && c.Value.WatchExtended == ((r[1] & 0x80) != 0)).Select(c => c.Value).FirstOrDefault()
                : Counters.TryGetValue((controller, (int)value), out var byIndex) ? byIndex : null;
            if (counter == null) return new[] { OutOfRange };
            var last = counter.Last ?? new CanFrame { Id = counter.WatchId, Extended = counter.WatchExtended };
            return Reply(new[] { (byte)(counter.Enabled ? 1 : 0) }.Concat(U32(counter.Count)).Concat(SerializeReceived(last, controller == 1)).ToArray());
        }

        /// <summary>
        /// Index, settings (0x80 RX extended, 0x40 echo extended, 0x10 controller 2), RX
        /// identifier, echo identifier with FD/BRS bits, DLC codes of mask and echo, then mask,
        /// expected data and echo, each padded to at least 8 bytes.
        /// </summary>
        private byte[] ConfigureRepeater(byte[] r)
        {
            byte settings = r[2];
            int maskLength = Dlc[r[11]], echoLength = Dlc[r[12]], position = 13;
            byte[] Take(int n) { var part = r.AsSpan(position, n).ToArray(); position += Math.Max(8, n); return part; }
            var mask = Take(maskLength);
            var expected = Take(maskLength);
            var echo = Take(echoLength);
            uint echoId = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(7));
            Repeaters[((settings & 0x10) != 0 ? 1 : 0, r[1])] = new CanObject
            {
                WatchId = BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(3)), WatchExtended = (settings & 0x80) != 0, Mask = mask, Expected = expected,
                Frame = new CanFrame { Id = echoId & 0x1FFFFFFF, Extended = (settings & 0x40) != 0, Fd = (echoId & 0x80000000) != 0, Brs = (echoId & 0x40000000) != 0, Data = echo },
            };
            return Reply();
        }

        /// <summary>
        /// "TLV", then entries of type, length and value; type 0x01 (controller, index,
        /// data) replaces the data of a residual bus object, the other types are accepted.
        /// </summary>
        private byte[] ResidualBusExpert(byte[] r)
        {
            if (Encoding.ASCII.GetString(r, 1, 3) != "TLV") return new[] { OutOfRange };
            for (int position = 4; position < r.Length;)
            {
                byte type = r[position];
                int length = r[position + 1];
                var value = r.AsSpan(position + 2, length).ToArray();
                position += 2 + length;
                if (type != 0x01) continue;
                if (!ResidualBus.TryGetValue(((value[0] & 0x10) != 0 ? 1 : 0, value[1]), out var o)) return new[] { OutOfRange };
                o.Frame.Data = value.Skip(2).ToArray();
            }
            return Reply();
        }

        private SerialPort SerialOf(byte config) => Serial[Math.Min(5, config >> 4)];

        /// <summary>
        /// The transmitter is looped back to the receiver of the same interface; a repeater that
        /// sees its expected data in the received bytes sends its echo, which loops back too.
        /// </summary>
        private byte[] SerialSend(SerialPort port, byte[] data)
        {
            if (!port.Transceiver || !port.Configured) return new[] { NotAllowed };
            SerialReceive(port, data);
            return Reply();
        }

        private void SerialReceive(SerialPort port, byte[] data)
        {
            if (port.Rx.Count + data.Length > 512) { port.Overflow++; Status |= 0x20; return; }
            port.Rx.AddRange(data);
            foreach (var repeater in port.Repeaters.Values.Where(v => v.Enabled && v.Mask.Length > 0 && data.Length >= v.Mask.Length))
                if (repeater.Mask.Select((m, n) => (byte)(data[n] & m)).SequenceEqual(repeater.Expected))
                    SerialReceive(port, repeater.Echo);
        }

        private static byte[] SerialRead(SerialPort port, bool clear, int requested)
        {
            var data = port.Rx.Take(requested).ToArray();
            port.Rx.RemoveRange(0, data.Length);
            byte overflow = (byte)Math.Min(255, port.Overflow);
            if (clear) port.Overflow = 0;
            return Reply(new[] { overflow, (byte)0 }.Concat(U16(requested)).Concat(U16(data.Length)).Concat(U16(port.Rx.Count)).Concat(data).ToArray());
        }

        /// <summary>
        /// Index, controller, expected length, echo length, options, mask, expected data, echo.
        /// </summary>
        private byte[] SerialRepeater(byte[] r)
        {
            int expected = r[3], echo = r[4];
            if (r.Length != 9 + 2 * expected + echo) return new[] { InvalidLength };
            SerialOf(r[2]).Repeaters[r[1]] = (false, r.AsSpan(9, expected).ToArray(), r.AsSpan(9 + expected, expected).ToArray(), r.AsSpan(9 + 2 * expected, echo).ToArray());
            return Reply();
        }

        /// <summary>
        /// Enable-all and disable-all masks (bit per interface), then index and controller with
        /// enable bit 0x01 per repeater.
        /// </summary>
        private byte[] SerialRunStates(byte[] r)
        {
            for (int i = 1; i <= 5; i++)
                foreach (var key in Serial[i].Repeaters.Keys.ToList())
                {
                    var v = Serial[i].Repeaters[key];
                    if ((r[1] & (1 << (i - 1))) != 0) v.Enabled = true;
                    if ((r[2] & (1 << (i - 1))) != 0) v.Enabled = false;
                    Serial[i].Repeaters[key] = v;
                }
            for (int n = 0; n < r[3]; n++)
            {
                var port = SerialOf(r[5 + 2 * n]);
                if (!port.Repeaters.TryGetValue(r[4 + 2 * n], out var v)) return new[] { OutOfRange };
                v.Enabled = (r[5 + 2 * n] & 0x01) != 0;
                port.Repeaters[r[4 + 2 * n]] = v;
            }
            return Reply();
        }

        /// <summary>
        /// Scheduler messages: flags, 16-bit delay, TX length, identifier, TX data. With the
        /// loopback, each message reads back its own TX data once the table runs.
        /// </summary>
        private static (byte Id, byte[] Data, bool NewData) ParseSchedulerMessage(byte[] r, ref int position)
        {
            int length = r[position + 3];
            var message = (r[position + 4], r.AsSpan(position + 5, length).ToArray(), false);
            position += 5 + length;
            return message;
        }

        private byte[] SerialTable(byte[] r)
        {
            var messages = new List<(byte, byte[], bool)>();
            int position = 3;
            for (int i = 0; i < r[2]; i++) messages.Add(ParseSchedulerMessage(r, ref position));
            if (position != r.Length) return new[] { InvalidLength };
            SerialOf(r[1]).Tables[r[1] & 0x03] = messages;
            return Reply();
        }

        private byte[] SerialModify(byte[] r)
        {
            var port = SerialOf(r[1]);
            if (!port.Tables.TryGetValue(r[1] & 0x03, out var table) || r[2] >= table.Count) return new[] { OutOfRange };
            int position = 3;
            table[r[2]] = ParseSchedulerMessage(r, ref position);
            return Reply();
        }

        /// <summary>
        /// Flags (0x04 response valid, 0x08 checksum correct, 0x02 new data), length,
        /// identifier, data and the classic LIN checksum.
        /// </summary>
        private byte[] SerialReadMessage(byte[] r)
        {
            var port = SerialOf(r[1]);
            if (!port.Tables.TryGetValue(r[1] & 0x03, out var table) || r[2] >= table.Count) return new[] { OutOfRange };
            bool running = port.TableStates.TryGetValue(r[1] & 0x03, out var state) && state == 0x22;
            if (!running || !port.Transceiver) return Reply(0x00, 0, 0);
            var message = table[r[2]];
            bool newData = !message.NewData;
            table[r[2]] = (message.Id, message.Data, true);
            int sum = message.Data.Aggregate(0, (s, b) => { s += b; return s > 0xFF ? s - 0xFF : s; });
            return Reply(new[] { (byte)(0x0C | (newData ? 0x02 : 0)), (byte)message.Data.Length, message.Id }.Concat(message.Data).Concat(new[] { (byte)~sum }).ToArray());
        }

        private uint Register(byte id)
        {
            if (Registers.TryGetValue(id, out var value)) return value;
            // Register 0 holds the free TX and RX entries of controller 1.
            return id == 0 ? (uint)(CanChannel.FifoSize << 16 | (CanChannel.FifoSize - Can[0].RxFifo.Count)) : 0;
        }

        /// <summary>
        /// Log full flag, number of entries, then per entry: available, time stamp, status bit.
        /// Entries are the bits set in the status register.
        /// </summary>
        private byte[] ReadLog(bool clear)
        {
            var entries = LogEntries(ReadStatus(clear));
            return Reply(new[] { (byte)0, (byte)entries.Count }.Concat(entries.SelectMany(e => e)).ToArray());
        }

        private List<byte[]> LogEntries(uint status)
        {
            return Enumerable.Range(0, 32).Where(bit => (status & (1u << bit)) != 0)
                .Select(bit => new byte[] { 1 }.Concat(U32((uint)Clock.ElapsedMilliseconds)).Concat(new[] { (byte)bit }).ToArray()).ToList();
        }
    }
}
