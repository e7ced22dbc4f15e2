/*
 * Both checksums look bytes up in 256-entry tables held in static fields. The static constructor
 * builds the CRC-32 table once. The CRC-8 table stays all zeros, so every CRC-8 is 0, until
 * InitCrc8 fills it. InitCrc8 must therefore run first, and a later call changes the polynomial
 * for every caller in the process.
 */
namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// CRC-8 (MSB first, initial value 0, no final XOR, with the polynomial set by InitCrc8) and
    /// CRC-32 (IEEE 802.3, reflected, as in zip).
    /// </summary>
    public static class Checksum
    {
        private static readonly byte[] Crc8Table = new byte[256];
        private static readonly uint[] Crc32Table = new uint[256];

        static Checksum()
        {
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                Crc32Table[i] = crc;
            }
        }

        public static void InitCrc8(byte polynomial)
        {
            for (int i = 0; i < 256; i++)
            {
                int crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80) != 0 ? (crc << 1) ^ polynomial : crc << 1;
                Crc8Table[i] = (byte)crc;
            }
        }

        public static byte CalculateCrc8(byte[] data, int offset, int count)
        {
            byte crc = 0;
            // Each lookup does the work of the eight bit steps in InitCrc8; a count of 0 returns
            // 0.
            for (int i = offset; i < offset + count; i++)
                crc = Crc8Table[crc ^ data[i]];
            return crc;
        }

        public static uint CalculateCrc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
                crc = Crc32Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            // Empty data gives 0, because the all-ones start value is inverted back.
            return ~crc;
        }
    }
}
