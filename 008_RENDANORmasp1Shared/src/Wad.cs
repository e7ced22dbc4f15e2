/*
 * Both public methods load the whole file into memory and walk its directory through the lazy
 * ReadDirectory iterator. ReadDirectory checks the header and the directory bounds before it
 * yields any entry. ExtractLump checks the bounds of the matching lump only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RENDANOR.masp1.Shared
{
    /// <summary>
    /// Reads WAD files: "IWAD" or "PWAD", the number of lumps and the directory offset (both
    /// little-endian 32 bit), and a directory of 16-byte entries (offset, size, 8-byte name).
    /// </summary>
    public static class Wad
    {
        public static List<string> GetLumpNames(string fileName)
        {
            var names = new List<string>();
            foreach (var entry in ReadDirectory(File.ReadAllBytes(fileName)))
                names.Add(entry.Name);
            return names;
        }

        public static byte[] ExtractLump(string fileName, string lumpName)
        {
            var data = File.ReadAllBytes(fileName);
            foreach (var entry in ReadDirectory(data))
            {
                // Names are compared exactly and case-sensitively, so a later entry with the same
                // name is never reached.
                if (entry.Name != lumpName) continue;
                // Offset and size are added as long so a large sum cannot wrap: offset 100 with
                // size 50 fails for a 120-byte file.
                if (entry.Offset < 0 || entry.Size < 0 || (long)entry.Offset + entry.Size > data.Length) throw new InvalidDataException("Lump '" + lumpName + "' lies outside the file.");
                var lump = new byte[entry.Size];
                Array.Copy(data, entry.Offset, lump, 0, entry.Size);
                return lump;
            }
            throw new KeyNotFoundException("Lump '" + lumpName + "' not found.");
        }

        private struct Entry
        {
            public int Offset;
            public int Size;
            public string Name;
        }

        private static IEnumerable<Entry> ReadDirectory(byte[] data)
        {
            // A file shorter than the 12-byte header is rejected the same way as one with the
            // wrong magic.
            var magic = data.Length >= 12 ? Encoding.ASCII.GetString(data, 0, 4) : string.Empty;
            if (magic != "IWAD" && magic != "PWAD") throw new InvalidDataException("Not a WAD file.");

            int count = BitConverter.ToInt32(data, 4);
            int directory = BitConverter.ToInt32(data, 8);
            // 16L keeps the product in long, because a count of 0x10000000 would wrap 16 * count
            // to 0 in int. Once the whole directory fits inside the file, every entry read below
            // is in bounds.
            if (count < 0 || directory < 0 || (long)directory + 16L * count > data.Length) throw new InvalidDataException("WAD directory lies outside the file.");

            for (int i = 0; i < count; i++)
            {
                int position = directory + 16 * i;
                yield return new Entry
                {
                    Offset = BitConverter.ToInt32(data, position),
                    Size = BitConverter.ToInt32(data, position + 4),
                    Name = Encoding.ASCII.GetString(data, position + 8, 8).TrimEnd('\0'),
                };
            }
        }
    }
}
