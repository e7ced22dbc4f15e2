using System;
using System.Collections.Generic;
using System.Text;

namespace RENDANOR.Tests
{
    /// <summary>
    /// Files that the tests write.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// A TINYIMG with the text header (struct size 0x20): module ID at 0x40, the information
        /// text ("V&lt;major&gt;.&lt;minor&gt; hardware date") at 0x44, then filler up to the length.
        /// </summary>
        public static byte[] TinyImg(string moduleId, string text, int length = 1024)
        {
            var image = new byte[length];
            Encoding.ASCII.GetBytes("TINYIMG").CopyTo(image, 0);
            image[7] = 0x20;
            Encoding.ASCII.GetBytes(moduleId).CopyTo(image, 0x40);
            Encoding.ASCII.GetBytes(text.PadRight(28)).CopyTo(image, 0x44);
            for (int i = 0x60; i < length; i++) image[i] = (byte)(i * 7);
            return image;
        }

        /// <summary>
        /// A BOOTIMG: magic, struct size 0x11, options, start address, module ID, CRC-32 of the
        /// payload (all big-endian), then the payload.
        /// </summary>
        public static byte[] BootImg(string moduleId, uint startAddress, byte[] payload, uint options = 0x5A)
        {
            var image = new List<byte>(Encoding.ASCII.GetBytes("BOOTIMG")) { 0x11 };
            image.AddRange(RENDANOR.masp1.Shared.BigEndianBitConverter.GetBytes(options));
            image.AddRange(RENDANOR.masp1.Shared.BigEndianBitConverter.GetBytes(startAddress));
            image.AddRange(Encoding.ASCII.GetBytes(moduleId));
            image.AddRange(RENDANOR.masp1.Shared.BigEndianBitConverter.GetBytes(RENDANOR.masp1.Shared.Checksum.CalculateCrc32(payload)));
            image.AddRange(payload);
            return image.ToArray();
        }

        /// <summary>
        /// A PWAD: header, lump data, then the directory.
        /// </summary>
        public static byte[] Wad(params (string Name, byte[] Data)[] lumps)
        {
            var data = new List<byte>(new byte[12]);
            var directory = new List<byte>();
            foreach (var lump in lumps)
            {
                directory.AddRange(BitConverter.GetBytes(data.Count));
                directory.AddRange(BitConverter.GetBytes(lump.Data.Length));
                directory.AddRange(Encoding.ASCII.GetBytes(lump.Name.PadRight(8, '\0')));
                data.AddRange(lump.Data);
            }
            var header = new List<byte>(Encoding.ASCII.GetBytes("PWAD"));
            header.AddRange(BitConverter.GetBytes(lumps.Length));
            header.AddRange(BitConverter.GetBytes(data.Count));
            data.RemoveRange(0, 12);
            data.InsertRange(0, header);
            data.AddRange(directory);
            return data.ToArray();
        }
    }
}
