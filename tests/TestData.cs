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
