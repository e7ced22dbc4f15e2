using System;
using System.Globalization;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Hex text such as "01 A2 ff" or "01a2ff".
    /// </summary>
    public static class HexString
    {
        /// <summary>
        /// Reads pairs of hex digits; spaces, dashes, commas and a "0x" prefix are skipped.
        /// </summary>
        public static byte[] ToByteArray(string hex)
        {
            var digits = (hex ?? string.Empty).Replace("0x", string.Empty).Replace("0X", string.Empty);
            digits = string.Concat(digits.Split(' ', '-', ',', '\t', '\r', '\n'));
            if (digits.Length % 2 != 0) throw new FormatException("Hex string must have an even number of digits.");

            var bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(digits.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }
    }
}
