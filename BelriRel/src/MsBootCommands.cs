/*
 * Builds MSBoot command payloads as DlcAndData. Each is a one-byte opcode followed by big-endian
 * fields, except WriteData, which passes raw image bytes with no opcode.
 */
using System.Collections.Generic;
using System.Linq;
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    internal class MsBootCommands
    {
        public DlcAndData Identify()
        {
            IEnumerable<byte> data = new byte[] { 0x49 };

            return new DlcAndData(dlc: 1, data.ToArray());
        }

        public DlcAndData SetOptions(byte options)
        {
            IEnumerable<byte> data = new byte[] { 0x4F };
            data = data.Concat(new byte[] { options });

            return new DlcAndData(dlc: 2, data.ToArray());
        }

        /// <summary>
        /// The payload is 8 bytes: opcode, 4-byte start address and only the low 24 bits of length.
        /// For example, length 0x012345 gives the bytes 01 23 45.
        /// </summary>
        public DlcAndData ClearEeprom(uint startAddress, uint length)
        {
            byte[] byteArray = new byte[3];

            byteArray[0] = (byte)(length >> 16);
            byteArray[1] = (byte)(length >> 8);
            byteArray[2] = (byte)(length);

            IEnumerable<byte> data = new byte[] { 0x43 };
            data = data.Concat(BigEndianBitConverter.GetBytes(startAddress));
            data = data.Concat(byteArray);

            return new DlcAndData(dlc: 8, data.ToArray());
        }

        /// <summary>
        /// The payload is 8 bytes: opcode, 4-byte address, 2-byte length and the block's CRC-8.
        /// </summary>
        public DlcAndData PrepareWrite(uint startAddress, ushort length, byte crc)
        {
            IEnumerable<byte> data = new byte[] { 0x57 };
            data = data.Concat(BigEndianBitConverter.GetBytes(startAddress));
            data = data.Concat(BigEndianBitConverter.GetBytes(length));
            data = data.Concat(new byte[] { crc });

            return new DlcAndData(dlc: 8, data.ToArray());
        }

        /// <summary>
        /// The DLC here is the byte count itself, not a CAN length code.
        /// </summary>
        public DlcAndData WriteData(byte[] data)
        {
            return new DlcAndData(dlc: data.Length, data);
        }

        /// <summary>
        /// The payload is 5 bytes: opcode and 4-byte big-endian address.
        /// </summary>
        public DlcAndData Jump(uint address)
        {
            IEnumerable<byte> data = new byte[] { 0x4A };
            data = data.Concat(BigEndianBitConverter.GetBytes(address));

            return new DlcAndData(dlc: 5, data.ToArray());
        }
    }
}
