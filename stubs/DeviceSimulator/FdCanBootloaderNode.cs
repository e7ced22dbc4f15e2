// Part of the device simulator, a stand-in for RENDANOR hardware: the FDCAN standard bootloader of
// a node. Requests are 48 bytes (command, 3 reserved, address, length, 32 data bytes, 4 reserved),
// in one CAN FD frame or in six classic frames; replies are 6 bytes (command, status, 32-bit
// value). The node keeps what is written and reads its application version from the image text
// after a reset.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceSimulator
{
    public class FdCanBootloader
    {
        private const byte Ok = 0xA0, UnknownCommand = 0xE0, InvalidLength = 0xE1, FlashError = 0xE3;

        public readonly Dictionary<uint, byte> Flash = new Dictionary<uint, byte>();
        public byte VersionMajor, VersionMinor;
        public bool BootloaderActive;
        public uint ResetDelay = 100;
        private uint EraseStart, EraseEnd;
        private int ErasePolls;
        private readonly List<byte> Segments = new List<byte>();

        /// <summary>
        /// Set by the reset command, after which the application version is that of the image;
        /// the node restarts once it has sent the reply.
        /// </summary>
        public bool ResetRequested;

        public FdCanBootloader(byte versionMajor, byte versionMinor)
        {
            VersionMajor = versionMajor;
            VersionMinor = versionMinor;
        }

        public byte[] Read(uint address, int length) => Enumerable.Range(0, length).Select(i => Flash.TryGetValue(address + (uint)i, out var b) ? b : (byte)0xFF).ToArray();

        /// <summary>
        /// Takes one frame; returns the reply once a whole request has arrived, else null.
        /// Classic frames of up to 8 bytes are joined until 48 bytes are there.
        /// </summary>
        public byte[] Receive(CanFrame frame)
        {
            byte[] request = frame.Data;
            if (!frame.Fd && frame.Data.Length <= 8)
            {
                Segments.AddRange(frame.Data);
                if (Segments.Count < 48) return null;
                request = Segments.ToArray();
                Segments.Clear();
            }
            if (request.Length != 48) return Reply(request.Length > 0 ? request[0] : (byte)0, InvalidLength, 0);

            uint address = BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(4));
            switch (request[0])
            {
                case 0x00:
                    EraseStart = address;
                    EraseEnd = address + BinaryPrimitives.ReadUInt32BigEndian(request.AsSpan(8));
                    foreach (var key in Flash.Keys.Where(a => a >= EraseStart && a < EraseEnd).ToList())
                        Flash.Remove(key);
                    ErasePolls = 1;
                    BootloaderActive = true;
                    return Reply(request[0], Ok, 0);
                case 0x01:
                    bool eraseDone = ErasePolls == 0;
                    if (ErasePolls > 0) ErasePolls--;
                    uint status = (uint)VersionMajor << 24 | (uint)VersionMinor << 16 | (BootloaderActive ? 2u : 0) | (eraseDone ? 1u : 0);
                    return Reply(request[0], Ok, status);
                case 0x02:
                    if (address < EraseStart || address + 32 > EraseEnd) return Reply(request[0], FlashError, 0);
                    for (int i = 0; i < 32; i++)
                        Flash[address + (uint)i] = request[12 + i];
                    return Reply(request[0], Ok, 0);
                case 0x03:
                    ReadVersion();
                    BootloaderActive = false;
                    ResetRequested = true;
                    return Reply(request[0], Ok, ResetDelay);
                case 0xC8:
                    return Reply(request[0], Ok, 0);
                default:
                    return Reply(request[0], UnknownCommand, 0);
            }
        }

        /// <summary>
        /// A TINYIMG with the text header (struct size 0x12 or 0x20) carries "V&lt;major&gt;.&lt;minor&gt; ..."
        /// at 0x44; other images leave the version as it is.
        /// </summary>
        private void ReadVersion()
        {
            var header = Read(EraseStart, 0x60);
            if (Encoding.ASCII.GetString(header, 0, 7) != "TINYIMG" || (header[7] != 0x12 && header[7] != 0x20)) return;
            var version = Encoding.ASCII.GetString(header, 0x44, 28).Trim().Split(' ')[0].TrimStart('V').Split('.');
            if (version.Length == 2 && byte.TryParse(version[0], out var major) && byte.TryParse(version[1], out var minor))
            {
                VersionMajor = major;
                VersionMinor = minor;
            }
        }

        private static byte[] Reply(byte command, byte status, uint value)
        {
            var reply = new byte[6];
            reply[0] = command;
            reply[1] = status;
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(2), value);
            return reply;
        }
    }

    /// <summary>
    /// A node that runs only the FDCAN standard bootloader, listening on one identifier and
    /// answering on another.
    /// </summary>
    public class FdCanBootloaderNode : ICanNode
    {
        private readonly CanBus Bus;
        public readonly uint RequestId, ReplyId;
        private readonly bool Extended, Brs;
        public readonly FdCanBootloader Bootloader;

        public FdCanBootloaderNode(CanBus bus, BusSetup setup, bool brs, bool extended, uint requestId, uint replyId, byte versionMajor, byte versionMinor)
        {
            Bus = bus;
            Setup = setup;
            Brs = brs;
            Extended = extended;
            RequestId = requestId;
            ReplyId = replyId;
            Bootloader = new FdCanBootloader(versionMajor, versionMinor);
            bus.Attach(this);
        }

        public BusSetup Setup { get; }

        public void Receive(CanFrame frame)
        {
            if (frame.Id != RequestId || frame.Extended != Extended) return;
            var reply = Bootloader.Receive(frame);
            if (reply != null)
                Bus.Send(this, new CanFrame { Id = ReplyId, Extended = Extended, Fd = frame.Fd, Brs = frame.Fd && Brs, Data = reply });
            Bootloader.ResetRequested = false;
        }
    }
}
