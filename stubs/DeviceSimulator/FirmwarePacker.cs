// Part of the device simulator, a stand-in for RENDANOR hardware: the message packer of the
// gateway firmware. Frames of the configured module ID are sorted into a scratchpad slot per
// (board, channel); each configured command copies its bytes into the slot and counts the frame.
// Reading the counters clears them.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace DeviceSimulator
{
    public partial class Firmware
    {
        private class MessagePacker
        {
            public int ModuleId, BoardShift, BoardMask, ChannelShift, ChannelMask, Boards, Channels, SlotSize;
            public List<(int Command, int Length, int OffsetMessage, int OffsetSlot)> Objects = new List<(int, int, int, int)>();
            public byte[][] Slots;
            public ushort[] Counters;
            public bool Processing = true;
        }

        private MessagePacker Packer;
        private const int TcpMss = 1448;

        private byte[] PackerCommand(byte[] data)
        {
            switch (data[0])
            {
                case 0xB0:
                    // Turns processing of a configured packer on or off and reports its size.
                    if (Packer != null) Packer.Processing = data[1] != 0;
                    return Reply(U16(Packer?.Boards ?? 0).Concat(U16(Packer?.Channels ?? 0)).Concat(U16(Packer?.SlotSize ?? 0)).Concat(U16(TcpMss)).ToArray());
                case 0xB1:
                {
                    int start = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(1)), count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(3)), bytes = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(5));
                    if (Packer == null || start + count > Packer.Slots.Length) return new[] { OutOfRange };
                    return Reply(Enumerable.Range(start, count).SelectMany(slot => Packer.Slots[slot].Concat(new byte[Math.Max(0, bytes - Packer.SlotSize)]).Take(bytes)).ToArray());
                }
                case 0xB2:
                {
                    var counters = Packer?.Counters ?? new ushort[0];
                    var reply = Reply(counters.SelectMany(c => U16(c)).ToArray());
                    Array.Clear(counters, 0, counters.Length);
                    return reply;
                }
                case 0xB3:
                {
                    int start = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(1)), count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(3));
                    int offset = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(5)), bytes = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(7));
                    if (Packer == null || start + count > Packer.Slots.Length || offset + bytes > Packer.SlotSize) return new[] { OutOfRange };
                    for (int slot = start; slot < start + count; slot++)
                        Array.Clear(Packer.Slots[slot], offset, bytes);
                    return Reply();
                }
                case 0xB4:
                {
                    int count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(1));
                    if (Packer == null) return new[] { OutOfRange };
                    var reply = new List<byte>(new byte[4]);
                    reply.AddRange(U16(count));
                    reply.AddRange(U16(Packer.SlotSize + 2));
                    for (int i = 0; i < count; i++)
                    {
                        int slot = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(3 + 2 * i));
                        if (slot >= Packer.Slots.Length) return new[] { OutOfRange };
                        reply.AddRange(Packer.Slots[slot]);
                        reply.AddRange(U16(Packer.Counters[slot]));
                        Packer.Counters[slot] = 0;
                    }
                    return Reply(reply.ToArray());
                }
                case 0xB5:
                {
                    var p = new MessagePacker();
                    int position = 5;
                    int Next() { int value = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position)); position += 2; return value; }
                    p.ModuleId = Next(); p.BoardShift = Next(); p.BoardMask = Next(); p.ChannelShift = Next(); p.ChannelMask = Next(); p.Boards = Next(); p.Channels = Next();
                    int objects = Next();
                    for (int i = 0; i < objects; i++)
                    {
                        Next();
                        p.Objects.Add((Next(), Next(), Next(), Next()));
                    }
                    if (position != data.Length || p.Boards * p.Channels == 0) return new[] { OutOfRange };
                    p.SlotSize = p.Objects.Select(o => o.OffsetSlot + o.Length).DefaultIfEmpty(0).Max();
                    p.Slots = Enumerable.Range(0, p.Boards * p.Channels).Select(_ => new byte[p.SlotSize]).ToArray();
                    p.Counters = new ushort[p.Slots.Length];
                    Packer = p;
                    return Reply(U16(p.Boards).Concat(U16(p.Channels)).Concat(U16(p.SlotSize)).ToArray());
                }
                default:
                    return new[] { UnknownCommand };
            }
        }

        /// <summary>
        /// Takes a frame of the packer's module ID and configured command into its slot.
        /// </summary>
        private bool PackerReceive(CanFrame frame)
        {
            var p = Packer;
            if (p == null || !p.Processing || !frame.Extended || ((frame.Id >> 12) & 0xFF) != p.ModuleId) return false;
            int command = (int)((frame.Id >> 20) & 0xFF);
            var objects = p.Objects.Where(o => o.Command == command).ToList();
            if (objects.Count == 0) return false;

            int board = (int)(frame.Id >> p.BoardShift) & p.BoardMask, channel = (int)(frame.Id >> p.ChannelShift) & p.ChannelMask;
            if (board >= p.Boards || channel >= p.Channels) return true;
            int slot = board * p.Channels + channel;
            foreach (var o in objects)
                if (o.OffsetMessage + o.Length <= frame.Data.Length)
                    Array.Copy(frame.Data, o.OffsetMessage, p.Slots[slot], o.OffsetSlot, o.Length);
            p.Counters[slot]++;
            return true;
        }
    }
}
