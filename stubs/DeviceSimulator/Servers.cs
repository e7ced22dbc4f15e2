// Part of the device simulator, a stand-in for RENDANOR hardware: the other ways onto the CAN bus,
// on 127.0.0.1 only — the MesSy-II-FD real-time target (TCP 50064), the ECB (UDP 55111, answering
// to port 55112) and the virtual PCAN channel that stubs/PCANBasic talks to (TCP 65100).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    /// <summary>
    /// The MesSy-II-FD target: a connect handshake on the system port hands out a data port, where
    /// "SPI_SendReceive" carries the user data of microcontroller commands to the firmware.
    /// </summary>
    public class MesSyServer : IDisposable
    {
        public const int SystemPort = 50064, DataPort = 50066;
        private readonly TcpServer System, Data;
        private readonly Firmware Firmware;

        public MesSyServer(Firmware firmware)
        {
            Firmware = firmware;
            System = new TcpServer(SystemPort, Handshake);
            Data = new TcpServer(DataPort, Session);
        }

        public void Dispose()
        {
            System.Dispose();
            Data.Dispose();
        }

        /// <summary>
        /// Request: length 14, transmission ID, command 1, read timeout, connection ID. Reply:
        /// size, transmission ID, data port, connection ID, offset 0 of the compatibility level,
        /// the compatibility level and 7 bytes of version text.
        /// </summary>
        private void Handshake(NetworkStream stream)
        {
            var request = new byte[18];
            if (!TcpServer.ReadExactly(stream, request)) return;
            var reply = new List<byte>();
            reply.AddRange(Int(25));
            reply.AddRange(request.AsSpan(4, 4).ToArray());
            reply.AddRange(new[] { (byte)(DataPort >> 8), unchecked((byte)DataPort) });
            reply.AddRange(request.AsSpan(14, 4).ToArray());
            reply.AddRange(Int(0));
            reply.AddRange(Int(1));
            reply.AddRange(Encoding.ASCII.GetBytes("V1.0.0 "));
            stream.Write(reply.ToArray());
            stream.ReadByte();
        }

        private void Session(NetworkStream stream)
        {
            var length = new byte[4];
            while (TcpServer.ReadExactly(stream, length))
            {
                var packet = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                if (!TcpServer.ReadExactly(stream, packet)) return;
                int commandLength = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(4));
                string command = Encoding.ASCII.GetString(packet, 8, commandLength);
                var data = packet.AsSpan(12 + commandLength).ToArray();

                byte[] replyData;
                switch (command)
                {
                    case "SPI_SendReceive":
                        var user = Firmware.Handle(data.AsSpan(5).ToArray());
                        replyData = Int(user.Length).Concat(user).ToArray();
                        break;
                    case "SPI_RtTimeout": replyData = data.Take(4).ToArray(); break;
                    default: replyData = new byte[0]; break;
                }

                // Transmission ID, error cluster (no error), two 8-byte fields, command, data.
                var reply = packet.Take(4).Concat(new byte[9]).Concat(new byte[16])
                    .Concat(Int(commandLength)).Concat(Encoding.ASCII.GetBytes(command))
                    .Concat(Int(replyData.Length)).Concat(replyData).ToArray();
                stream.Write(Int(reply.Length).Concat(reply).ToArray());
            }
        }

        private static byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }

    /// <summary>
    /// The ECB: classic CAN at a fixed bit rate, driven by text commands over UDP. A bootloader
    /// command is sent as 8-byte frames; the frames received meanwhile come back in one datagram.
    /// </summary>
    public class Ecb : ICanNode, IDisposable
    {
        public const int Port = 55111, ReplyPort = 55112;
        private readonly CanBus Bus;
        private readonly object World;
        private readonly UdpClient Udp;
        private readonly List<CanFrame> Received = new List<CanFrame>();
        private readonly byte FirmwareMajor, FirmwareMinor;
        private bool Collecting;

        public Ecb(CanBus bus, object world, int bitRate, byte firmwareMajor, byte firmwareMinor)
        {
            Bus = bus;
            World = world;
            Setup = new BusSetup(bitRate, bitRate, false);
            FirmwareMajor = firmwareMajor;
            FirmwareMinor = firmwareMinor;
            bus.Attach(this);
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public BusSetup Setup { get; }

        public void Receive(CanFrame frame)
        {
            if (Collecting) Received.Add(frame);
        }

        /// <summary>
        /// Closing the socket itself ends a pending Receive with an exception that Serve expects;
        /// UdpClient.Close would drop the socket under it.
        /// </summary>
        public void Dispose() => Udp.Client.Close();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var request = Udp.Receive(ref remote);
                    byte[] reply = null;
                    try { lock (World) reply = Handle(request); }
                    catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException) { }
                    if (reply != null) Udp.Send(reply, reply.Length, new IPEndPoint(remote.Address, ReplyPort));
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
        }

        private byte[] Handle(byte[] request)
        {
            string text = Encoding.ASCII.GetString(request);
            foreach (var command in new[] { "ENTERBOOTLOADER?", "ENTERNRSTLOADER?", "LEAVEBOOTLOADER?" })
            {
                if (text != command) continue;
                // Entering the bootloader resets the nodes into it.
                if (command == "ENTERBOOTLOADER?") Bus.Send(this, new CanFrame { Id = 0x400, Data = Encoding.ASCII.GetBytes("RST!").Concat(new byte[] { 0xFF }).ToArray() });
                return Encoding.ASCII.GetBytes(command.Replace('?', '!'));
            }
            if (text.StartsWith("READREGISTER?"))
                return Encoding.ASCII.GetBytes("READREGISTER!").Concat(new byte[] { 0, 0, FirmwareMajor, FirmwareMinor }).ToArray();
            if (!text.StartsWith("BOOTLOADERCOMMAND?")) return null;

            int position = "BOOTLOADERCOMMAND?".Length;
            bool extended = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(position)) == 0xFFFF && BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(position + 2)) == 0xFFFF;
            uint id;
            if (extended)
            {
                id = BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(position + 8));
                position += 14;
            }
            else
            {
                id = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(position));
                position += 4;
            }

            Received.Clear();
            Collecting = true;
            for (int i = position; i < request.Length; i += 8)
                Bus.Send(this, new CanFrame { Id = id, Extended = extended, Data = request.AsSpan(i, Math.Min(8, request.Length - i)).ToArray() });
            Collecting = false;

            // Each frame: byte count, extended flag, identifier, 8 payload bytes.
            return Received.SelectMany(f => new[] { (byte)f.Data.Length, (byte)(f.Extended ? 1 : 0) }
                .Concat(BitConverter.GetBytes(f.Id).Reverse()).Concat(f.Data).Concat(new byte[8 - Math.Min(8, f.Data.Length)])).ToArray();
        }
    }

    /// <summary>
    /// Virtual PCAN channels: each connection of stubs/PCANBasic is one channel on the bus.
    /// Request: command, 16-bit length, payload; reply: 32-bit status, 16-bit length, payload.
    /// </summary>
    public class PcanServer : IDisposable
    {
        public const int DefaultPort = 65100;
        private const uint Ok = 0, ReceiveEmpty = 0x20, Initialize = 0x40000, IllegalParameter = 0x80000;
        private readonly TcpServer Server;
        private readonly CanBus Bus;
        private readonly object World;
        private readonly ushort[] Handles;

        public PcanServer(CanBus bus, object world, int port, ushort[] handles)
        {
            Bus = bus;
            World = world;
            Handles = handles;
            Server = new TcpServer(port, Session);
        }

        public void Dispose() => Server.Dispose();

        private class Channel : ICanNode
        {
            public BusSetup Setup { get; set; }
            public readonly Queue<CanFrame> Queue = new Queue<CanFrame>();
            public bool Open = true;
            public readonly List<(uint From, uint To, bool Extended)> Ranges = new List<(uint, uint, bool)>();

            public void Receive(CanFrame frame)
            {
                if (Open || Ranges.Any(r => r.Extended == frame.Extended && frame.Id >= r.From && frame.Id <= r.To))
                    Queue.Enqueue(frame);
            }
        }

        private void Session(NetworkStream stream)
        {
            Channel channel = null;
            var header = new byte[3];
            while (TcpServer.ReadExactly(stream, header))
            {
                var payload = new byte[header[1] << 8 | header[2]];
                if (!TcpServer.ReadExactly(stream, payload)) return;
                uint status = Ok;
                var reply = new byte[0];
                lock (World)
                {
                    if (channel == null && header[0] != 'L' && header[0] != 'I') status = Initialize;
                    else switch ((char)header[0])
                    {
                        case 'L':
                            reply = Handles.SelectMany(h => new byte[] { (byte)(h >> 8), (byte)h, 1, 1, 0, 0 }).ToArray();
                            break;
                        case 'I':
                            var setup = ParseBitRates(Encoding.ASCII.GetString(payload, 2, payload.Length - 2));
                            if (setup == null || !Handles.Contains((ushort)(payload[0] << 8 | payload[1]))) { status = IllegalParameter; break; }
                            channel = new Channel { Setup = setup };
                            Bus.Attach(channel);
                            break;
                        case 'F':
                            if (payload[0] < 2) { channel.Open = payload[0] == 0; channel.Ranges.Clear(); }
                            else channel.Ranges.Add((BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(1)), BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(5)), payload[0] == 3));
                            break;
                        case 'W':
                            byte type = payload[4];
                            Bus.Send(channel, new CanFrame { Id = BinaryPrimitives.ReadUInt32BigEndian(payload), Extended = (type & 0x02) != 0, Rtr = (type & 0x01) != 0, Fd = (type & 0x04) != 0, Brs = (type & 0x08) != 0, Data = payload.AsSpan(6).ToArray() });
                            break;
                        case 'R':
                            if (channel.Queue.Count == 0) { status = ReceiveEmpty; break; }
                            var f = channel.Queue.Dequeue();
                            int dlc = Array.FindIndex(Firmware.Dlc, n => n >= f.Data.Length);
                            var id = new byte[4];
                            BinaryPrimitives.WriteUInt32BigEndian(id, f.Id);
                            reply = id.Concat(new[] { (byte)((f.Extended ? 0x02 : 0) | (f.Fd ? 0x04 : 0) | (f.Brs ? 0x08 : 0)), (byte)dlc }).Concat(f.Data).ToArray();
                            break;
                        default: status = IllegalParameter; break;
                    }
                }
                var answer = new byte[6 + reply.Length];
                BinaryPrimitives.WriteUInt32BigEndian(answer, status);
                answer[4] = (byte)(reply.Length >> 8);
                answer[5] = (byte)reply.Length;
                reply.CopyTo(answer, 6);
                stream.Write(answer);
            }
        }

        /// <summary>
        /// "f_clock_mhz=40, nom_brp=2, nom_tseg1=14, nom_tseg2=5, ..., data_tseg2=2, ..."
        /// </summary>
        private static BusSetup ParseBitRates(string text)
        {
            var values = text.Split(',').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => int.TryParse(p[1].Trim(), out var v) ? v : 0);
            int Rate(string phase) => values.TryGetValue(phase + "_brp", out var brp) && brp > 0
                ? values.GetValueOrDefault("f_clock_mhz") * 1000000 / (brp * (1 + values.GetValueOrDefault(phase + "_tseg1") + values.GetValueOrDefault(phase + "_tseg2"))) : 0;
            int nominal = Rate("nom"), data = Rate("data");
            return nominal > 0 && data > 0 ? new BusSetup(nominal, data, true) : null;
        }
    }
}
