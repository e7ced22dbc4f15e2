/*
 * Checks the shared helper routines on fixed inputs: parsing of key=value settings text and
 * numbers, big-endian byte conversion, CRC and MD5 checksums, reading lumps from a packed file,
 * and XML serialization. None of the tests needs a device. Tests that write files use a temporary
 * file and delete it in a finally block, so a failed assertion leaves nothing behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RENDANOR.masp1.Shared;
using Xunit;

namespace RENDANOR.Tests
{
    public class Masp1Tests
    {
        [Fact]
        public void KeyParserReadsPresentKeysAndRefusesMissingOnes()
        {
            // Keys are separated by "; " and each value follows "="; a value may itself contain
            // commas or dots.
            const string text = "ip=127.0.0.1; controllerIndex=0,1; clock=80000000; fd=True; brs=1; off=0; bad=yes";

            // For a present key, ToString returns the raw value text unchanged.
            Assert.True(KeyParser.ToString(text, "controllerIndex", out string indices));
            Assert.Equal("0,1", indices);
            Assert.True(KeyParser.ToInt(text, "clock", out int clock));
            Assert.Equal(80000000, clock);
            // ToBool accepts True as well as 1 and 0, and refuses other words such as yes.
            Assert.True(KeyParser.ToBool(text, "fd", out bool fd) && fd);
            Assert.True(KeyParser.ToBool(text, "brs", out bool brs) && brs);
            Assert.True(KeyParser.ToBool(text, "off", out bool off) && !off);
            Assert.False(KeyParser.ToBool(text, "bad", out _));
            // ToInt fails on a value that is not an integer, here an address.
            Assert.False(KeyParser.ToInt(text, "ip", out _));

            // A missing key makes the parser return false and sets the out value to an empty
            // string.
            Assert.False(KeyParser.ToString(text, "target", out string missing));
            Assert.Equal(string.Empty, missing);
            Assert.False(KeyParser.ToInt(text, "handle", out _));
        }

        [Fact]
        public void TextParserReadsHexAndDecimalAndRefusesOtherText()
        {
            // ToUint reads a 0x prefix as hexadecimal and anything else as decimal, trimming
            // spaces; bad hex digits, a minus sign and empty text all fail.
            Assert.True(TextParser.ToUint("0x1C3", out uint hex));
            Assert.Equal(0x1C3u, hex);
            Assert.True(TextParser.ToUint(" 451 ", out uint dec));
            Assert.Equal(451u, dec);
            Assert.False(TextParser.ToUint("0xZZ", out _));
            Assert.False(TextParser.ToUint("-1", out _));
            Assert.False(TextParser.ToUint("", out _));
            Assert.True(TextParser.ToDouble("0.5", out double half));
            Assert.Equal(0.5, half);
            Assert.False(TextParser.ToDouble("half", out _));
        }

        [Fact]
        public void BigEndianBitConverterPutsTheMostSignificantByteFirst()
        {
            Assert.Equal(new byte[] { 0x12, 0x34 }, BigEndianBitConverter.GetBytes((ushort)0x1234));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, BigEndianBitConverter.GetBytes(0x12345678u));
            // Negative numbers are written in two's complement, so -2 becomes FF FF FF FE.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, BigEndianBitConverter.GetBytes(-2));

            var data = new byte[] { 0x00, 0xAB, 0xCD, 0xEF, 0x01 };
            // Reading starts at the given offset: from index 1, the bytes AB CD give 0xABCD.
            Assert.Equal(0xABCD, BigEndianBitConverter.ToUInt16(data, 1));
            Assert.Equal(0xABCDEF01u, BigEndianBitConverter.ToUInt32(data, 1));
            Assert.Equal(-2, BigEndianBitConverter.ToInt32(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, 0));
            // Four bytes from index 2 would need index 5, which is past the end of the five-byte
            // array, so the call throws.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => BigEndianBitConverter.ToUInt32(data, 2));
        }

        [Fact]
        public void ChecksumsMatchTheirCheckValues()
        {
            // The nine ASCII digits are the usual check input for CRC algorithms.
            var check = Encoding.ASCII.GetBytes("123456789");

            // InitCrc8 runs before CalculateCrc8. A second call with an extra leading byte and
            // offset 1 gives the same value, showing that offset and length select the bytes.
            Checksum.InitCrc8(0x31);
            Assert.Equal(0xA2, Checksum.CalculateCrc8(check, 0, check.Length));
            var shifted = new byte[] { 0xEE }.Concat(check).ToArray();
            Assert.Equal(0xA2, Checksum.CalculateCrc8(shifted, 1, check.Length));

            // This is the well-known CRC-32 check value for this input.
            Assert.Equal(0xCBF43926u, Checksum.CalculateCrc32(check));
        }

        [Fact]
        public void Md5IsUpperCaseHex()
        {
            // The standard MD5 digest of "abc", written as upper-case hex with no separators.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Hash.CalculateMd5(Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void WadGivesLumpNamesAndBytes()
        {
            var file = Path.GetTempFileName();
            try
            {
                // TestData.Wad builds a file holding the named lumps in order; the names come back
                // in that order, and each lump's bytes can be extracted by name.
                File.WriteAllBytes(file, TestData.Wad(("FIRMWARE", new byte[] { 1, 2, 3 }), ("BOOT", new byte[] { 9 })));

                Assert.Equal(new List<string> { "FIRMWARE", "BOOT" }, Wad.GetLumpNames(file));
                Assert.Equal(new byte[] { 1, 2, 3 }, Wad.ExtractLump(file, "FIRMWARE"));
                Assert.Equal(new byte[] { 9 }, Wad.ExtractLump(file, "BOOT"));
                // Asking for a lump name that is not in the file throws KeyNotFoundException.
                Assert.Throws<KeyNotFoundException>(() => Wad.ExtractLump(file, "OTHER"));

                // Plain text that is not in the lump file's format makes GetLumpNames throw
                // InvalidDataException.
                File.WriteAllBytes(file, Encoding.ASCII.GetBytes("TINYIMG and more text"));
                Assert.Throws<InvalidDataException>(() => Wad.GetLumpNames(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        public class Sample
        {
            public string Name { get; set; }
            public int Value { get; set; }
        }

        [Fact]
        public void XmlSerializerRoundTripsThroughAFile()
        {
            var file = Path.GetTempFileName();
            try
            {
                // Writes an object to the file and reads it back; both properties must survive the
                // round trip.
                XmlSerializer<Sample>.SerializeToFile(new Sample { Name = "CmmMm", Value = 11 }, file);
                var read = XmlSerializer<Sample>.DeserializeFromFile(file);

                Assert.Equal("CmmMm", read.Name);
                Assert.Equal(11, read.Value);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
