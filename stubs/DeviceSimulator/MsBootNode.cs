// Part of the device simulator, a stand-in for RENDANOR hardware: a node with the MSBoot
// bootloader on classic CAN with standard identifiers. "RST!" on 0x400 brings it into the
// bootloader; commands come on RequestId, block data on RequestId + 1, replies go out on NodeId.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace DeviceSimulator
{
    public class MsBootNode : ICanNode
    {
        private const byte Ok = 0xA0, InvalidLength = 0xE2, AddressInvalid = 0xE3, UnknownCommand = 0xEA, CrcError = 0xEC;

        private readonly CanBus Bus;
        private readonly uint RequestId, NodeId;
        public readonly Dictionary<uint, byte> Flash = new Dictionary<uint, byte>();
        public bool InBootloader;
        public byte Options;
        public uint JumpAddress;
        private readonly byte VersionMajor, VersionMinor;
        private uint EraseStart, EraseEnd, BlockAddress;
        private int BlockLength;
        private byte BlockCrc;
        private readonly List<byte> Block = new List<byte>();

        public MsBootNode(CanBus bus, BusSetup setup, uint requestId, uint nodeId, byte versionMajor, byte versionMinor)
        {
            Bus = bus;
            Setup = setup;
            RequestId = requestId;
            NodeId = nodeId;
            VersionMajor = versionMajor;
            VersionMinor = versionMinor;
            bus.Attach(this);
        }

        public BusSetup Setup { get; }

        public byte[] Read(uint address, int length) => Enumerable.Range(0, length).Select(i => Flash.TryGetValue(address + (uint)i, out var b) ? b : (byte)0xFF).ToArray();

        public void Receive(CanFrame frame)
        {
            if (frame.Extended) return;
            var d = frame.Data;
            if (frame.Id == 0x400 && d.Length == 5 && System.Text.Encoding.ASCII.GetString(d, 0, 4) == "RST!")
            {
                InBootloader = true;
                return;
            }
            if (!InBootloader) return;

            if (frame.Id == RequestId + 1)
            {
                Block.AddRange(d);
                if (Block.Count < BlockLength) return;
                var data = Block.ToArray();
                Block.Clear();
                if (data.Length != BlockLength) { Reply(InvalidLength); return; }
                if (Crc8(data) != BlockCrc) { Reply(CrcError); return; }
                for (int i = 0; i < data.Length; i++) Flash[BlockAddress + (uint)i] = data[i];
                Reply(Ok);
                return;
            }
            if (frame.Id != RequestId || d.Length == 0) return;

            switch (d[0])
            {
                case 0x49: Reply(Ok, VersionMajor, VersionMinor, 0, 0); break;
                case 0x4F: if (d.Length != 2) { Reply(InvalidLength); break; } Options = d[1]; Reply(Ok); break;
                case 0x43:
                    if (d.Length != 8) { Reply(InvalidLength); break; }
                    EraseStart = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(1));
                    EraseEnd = EraseStart + (uint)(d[5] << 16 | d[6] << 8 | d[7]);
                    foreach (var key in Flash.Keys.Where(a => a >= EraseStart && a < EraseEnd).ToList()) Flash.Remove(key);
                    Reply(Ok);
                    break;
                case 0x57:
                    if (d.Length != 8) { Reply(InvalidLength); break; }
                    BlockAddress = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(1));
                    BlockLength = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(5));
                    BlockCrc = d[7];
                    Block.Clear();
                    Reply(BlockAddress >= EraseStart && BlockAddress + BlockLength <= EraseEnd ? Ok : AddressInvalid);
                    break;
                case 0x4A:
                    if (d.Length != 5) { Reply(InvalidLength); break; }
                    JumpAddress = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(1));
                    Reply(Ok);
                    InBootloader = false;
                    break;
                default: Reply(UnknownCommand); break;
            }
        }

        private void Reply(params byte[] data) => Bus.Send(this, new CanFrame { Id = NodeId, Data = data });

        /// <summary>
        /// CRC-8, polynomial 0x31, MSB first, initial value 0.
        /// </summary>
        private static byte Crc8(byte[] data)
        {
            int crc = 0;
            foreach (var b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x31 : crc << 1;
            }
            return (byte)crc;
        }
    }
}
