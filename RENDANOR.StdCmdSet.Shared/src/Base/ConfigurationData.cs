/*
 * Packs a device configuration record into a fixed 185-byte image and reads one back. Serialize
 * writes an 8-byte ASCII signature and a marker byte, then three 4-byte hardware versions, four
 * 32-byte space-padded serial numbers, a 4-byte calibration date and a 32-byte user text.
 * Deserialize reads the same fields back at the same offsets. CheckLength and PadText hold every
 * field to its fixed size while writing, so the two methods agree only while field order and sizes
 * stay identical in both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Configuration data structure
    /// </summary>
    public class ConfigurationData
    {
        /// <summary>
        ///     BaseComm hardware version
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] BaseCommHwVersion;

        /// <summary>
        ///     Digital out hardware version
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] DigitalOutHwVersion;

        /// <summary>
        ///     Analog in hardware version
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] AnalogInHwVersion;

        /// <summary>
        ///     Following serial numbers (conf data structure) are for information only
        /// </summary>
        public string BaseCommSerialNumber;

        /// <summary>
        ///     Digital Out serial number
        /// </summary>
        public string DigitalOutSerialNumber;

        /// <summary>
        ///     Analog In serial number
        /// </summary>
        public string AnalogInSerialNumber;

        /// <summary>
        ///     Serial number of system configuration
        /// </summary>
        public string MesSySerialNumber;

        /// <summary>
        ///     Date of factory calibration as ASCII 'MMYY' (POSITION 1..2 = month, 3..4 = year)
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] CalibrationDate;

        /// <summary>
        ///     Free user text field
        /// </summary>
        public string UserText;

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="configuration">Configuration data structure</param>
        /// <returns>Serialized object</returns>
        public static byte[] Serialize(ConfigurationData configuration)
        {
            // The order of the fields below sets the offsets Deserialize reads: 9 + 3×4 + 4×32 + 4
            // + 32 = 185 bytes, the exact length Deserialize demands.
            List<byte> serializedBytes = new List<byte>();
            serializedBytes.AddRange(Encoding.ASCII.GetBytes("RENDANOR"));
            serializedBytes.Add(0x6F);

            // Byte fields must be exactly 4 bytes long; a shorter or longer array throws
            // FormatException instead of being padded or cut.
            serializedBytes.AddRange(CheckLength("BaseComm HW version", 4, configuration.BaseCommHwVersion));
            serializedBytes.AddRange(CheckLength("DigitalOut HW version", 4, configuration.DigitalOutHwVersion));
            serializedBytes.AddRange(CheckLength("AnalogIn HW version", 4, configuration.AnalogInHwVersion));

            // Text fields are padded with spaces to 32 characters, so "AB12" is followed by 28
            // spaces; text longer than 32 characters throws ArgumentException.
            serializedBytes.AddRange(PadText("BaseComm serial number", 32, configuration.BaseCommSerialNumber));
            serializedBytes.AddRange(PadText("DigitalOut serial number", 32, configuration.DigitalOutSerialNumber));
            serializedBytes.AddRange(PadText("AnalogIn serial number", 32, configuration.AnalogInSerialNumber));
            serializedBytes.AddRange(PadText("MesSy II serial number", 32, configuration.MesSySerialNumber));

            serializedBytes.AddRange(CheckLength("Calibration data", 4, configuration.CalibrationDate));

            serializedBytes.AddRange(PadText("User text", 32, configuration.UserText));

            return serializedBytes.ToArray();
        }

        /// <summary>
        ///     Deserialize configuration data structure
        /// </summary>
        /// <param name="data">data to examine</param>
        /// <returns>Configuration data structure</returns>
        public static ConfigurationData Deserialize(byte[] data)
        {
            // check for length
            if (data.Length != 185)
                throw new FormatException("Insufficient input data.");

            ConfigurationData configuration = new ConfigurationData();

            // The length check runs first, so the 8-byte signature read and every later fixed
            // offset stay inside the array; a wrong signature or marker byte is rejected before
            // any field is read.
            if (Encoding.ASCII.GetString(data, 0, 8) != "RENDANOR" || data[8] != 0x6F)
                throw new FormatException("Configuration data signature invalid.");

            // internal variables
            int pos = 9;

            // pos starts at 9, just past the signature and marker byte; each Skip/Take copies out
            // a new 4-byte array.
            configuration.BaseCommHwVersion = data.Skip(pos).Take(4).ToArray();
            pos += 4;

            configuration.DigitalOutHwVersion = data.Skip(pos).Take(4).ToArray();
            pos += 4;

            configuration.AnalogInHwVersion = data.Skip(pos).Take(4).ToArray();
            pos += 4;

            // Strings come back with their space padding intact, so a round trip of "AB12" yields
            // a 32-character string, not the original text.
            configuration.BaseCommSerialNumber = Encoding.ASCII.GetString(data, pos, 32);
            pos += 32;

            configuration.DigitalOutSerialNumber = Encoding.ASCII.GetString(data, pos, 32);
            pos += 32;

            configuration.AnalogInSerialNumber = Encoding.ASCII.GetString(data, pos, 32);
            pos += 32;

            configuration.MesSySerialNumber = Encoding.ASCII.GetString(data, pos, 32);
            pos += 32;

            configuration.CalibrationDate = data.Skip(pos).Take(4).ToArray();
            pos += 4;

            // pos is 153 here, so the user text fills bytes 153 to 184, the end of the image.
            configuration.UserText = Encoding.ASCII.GetString(data, pos, 32);

            return configuration;
        }

        private static byte[] CheckLength(string text, int expectedLength, byte[] data)
        {
            // A matching array is returned unchanged, so the caller's array goes straight into the
            // output.
            if (data.Length != expectedLength)
                throw new FormatException(string.Format("Data length for item '{0}' is limited to {1} bytes.", text, expectedLength));

            return data;
        }

        private static byte[] PadText(string text, int expectedLength, string data)
        {
            if (data.Length > expectedLength)
                throw new ArgumentException(string.Format("Data length for item '{0}' is limited to {1} bytes.", text,
                    expectedLength), text);

            // For ASCII input each character becomes one byte, so the result is exactly
            // expectedLength bytes long; characters outside ASCII are written as '?'.
            return Encoding.ASCII.GetBytes(data.PadRight(expectedLength, ' '));
        }
    }
}
