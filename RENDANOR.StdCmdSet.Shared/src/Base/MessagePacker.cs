/*
 * Defines data carriers for the message packer: a configuration request and response, a data
 * record with slot and counter, and a packer object. MessagePackerObject is the only one that
 * turns itself into bytes; the others just hold fields.
 */
using RENDANOR.masp1.Shared;
using System.Linq;
using System.Text;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    public class MessagePackerConfigurationRequest
    {
        public bool Enable;
        public byte ExtensionIdentifier;

        public MessagePackerConfigurationRequest()
        {
        }
    }

    public class MessagePackerConfigurationResponse
    {
        public int NumberBoards;
        public int NumberChannels;
        public int ScratchpadSize;
        public int TcpMss;

        public MessagePackerConfigurationResponse()
        {
        }

        public MessagePackerConfigurationResponse(int numberBoards, int numberChannels, int scratchpadSize, int tcpMss)
        {
            this.NumberBoards = numberBoards;
            this.NumberChannels = numberChannels;
            this.ScratchpadSize = scratchpadSize;
            this.TcpMss = tcpMss;
        }
    }

    public class MessagePackerData
    {
        public int Slot;
        public byte[] Data;
        public int Counter;

        public MessagePackerData(int slot, byte[] data, int counter)
        {
            this.Slot = slot;
            this.Data = data;
            this.Counter = counter;
        }
    }

    public class MessagePackerObject
    {
        public ushort ModuleId;
        public ushort Command;
        public ushort DataLength;
        public ushort OffsetFdCanMessage;
        public ushort OffsetScratchpad;

        public MessagePackerObject()
        {
        }

        /// <summary>
        /// This constructor leaves ModuleId at zero.
        /// </summary>
        public MessagePackerObject(ushort command, ushort dataLength, ushort offsetFdCanMessage, ushort offsetScratchpad)
        {
            this.Command = command;
            this.DataLength = dataLength;
            this.OffsetFdCanMessage = offsetFdCanMessage;
            this.OffsetScratchpad = offsetScratchpad;
        }

        /// <summary>
        /// Produces 10 bytes as five big-endian ushorts: a zero, then Command, DataLength,
        /// OffsetFdCanMessage and OffsetScratchpad. ModuleId is not written, so the first two bytes
        /// are always 00 00. For example, Command 0x0102 with DataLength 8 gives 00 00 01 02 00 08,
        /// followed by the two offsets.
        /// </summary>
        public byte[] Serialize()
        {
            return BigEndianBitConverter.GetBytes((ushort)0).Concat(BigEndianBitConverter.GetBytes(this.Command)).Concat(BigEndianBitConverter.GetBytes(this.DataLength)).Concat(BigEndianBitConverter.GetBytes(this.OffsetFdCanMessage)).Concat(BigEndianBitConverter.GetBytes(this.OffsetScratchpad)).ToArray();
        }
    }
}
