/*
 * Every public method goes through one private writer or one private reader. The writer fills a
 * fixed-size array from its last byte backwards, and the reader shifts bytes in from the first.
 * The signed overloads pass through the unsigned ones, so only the bit pattern matters.
 */
using System;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Converts numbers to and from byte arrays with the most significant byte first.
    /// </summary>
    public static class BigEndianBitConverter
    {
        public static byte[] GetBytes(ushort value)
        {
            return GetBytes(value, 2);
        }

        public static byte[] GetBytes(int value)
        {
            // In C#'s default unchecked context the cast keeps the two's-complement bits, so -1
            // becomes FF FF FF FF, and ToInt32 reads that back as -1.
            return GetBytes((uint)value);
        }

        public static byte[] GetBytes(uint value)
        {
            return GetBytes(value, 4);
        }

        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            return (ushort)ToNumber(value, startIndex, 2);
        }

        public static int ToInt32(byte[] value, int startIndex)
        {
            return (int)ToUInt32(value, startIndex);
        }

        public static uint ToUInt32(byte[] value, int startIndex)
        {
            return (uint)ToNumber(value, startIndex, 4);
        }

        private static byte[] GetBytes(ulong value, int size)
        {
            var bytes = new byte[size];
            // Each step writes the low byte and then shifts it away: for 0x1234 and size 2,
            // bytes[1] gets 0x34 and bytes[0] gets 0x12.
            for (int i = size - 1; i >= 0; i--, value >>= 8)
                bytes[i] = (byte)value;
            return bytes;
        }

        private static ulong ToNumber(byte[] value, int startIndex, int size)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // All size bytes must lie inside the array: startIndex 3 on a 6-byte array passes for
            // 2 bytes but throws for 4.
            if (startIndex < 0 || startIndex + size > value.Length) throw new ArgumentOutOfRangeException(nameof(startIndex));

            ulong number = 0;
            for (int i = 0; i < size; i++)
                number = (number << 8) | value[startIndex + i];
            return number;
        }
    }
}
