using System;
using System.Text;

namespace RENDANOR.masp1.Shared.Base
{
    /// <summary>
    /// The identification datagram that devices send by UDP: "RNID", module ID (4 ASCII), MAC (6),
    /// IPv4 address (4), subnet mask (4), firmware major and minor, hardware major and minor,
    /// serial number (16 ASCII) and product (32 ASCII), text padded with zeros.
    /// </summary>
    public class IdentificationMessage
    {
        public const int Size = 74;
        private const string Magic = "RNID";

        public string ModuleId { get; set; }
        public string Mac { get; set; }
        public string Ipv4 { get; set; }
        public string SubnetMask { get; set; }
        public byte FirmwareVersionMajor { get; set; }
        public byte FirmwareVersionMinor { get; set; }
        public byte HardwareVersionMajor { get; set; }
        public byte HardwareVersionMinor { get; set; }
        public string SerialNumber { get; set; }
        public string Product { get; set; }

        /// <summary>
        /// Returns null for a datagram of another length or magic.
        /// </summary>
        public static IdentificationMessage Parse(byte[] data)
        {
            if (data.Length != Size || Encoding.ASCII.GetString(data, 0, 4) != Magic)
                return null;

            return new IdentificationMessage
            {
                ModuleId = Text(data, 4, 4),
                Mac = BitConverter.ToString(data, 8, 6).Replace('-', ':'),
                Ipv4 = string.Join(".", data[14], data[15], data[16], data[17]),
                SubnetMask = string.Join(".", data[18], data[19], data[20], data[21]),
                FirmwareVersionMajor = data[22],
                FirmwareVersionMinor = data[23],
                HardwareVersionMajor = data[24],
                HardwareVersionMinor = data[25],
                SerialNumber = Text(data, 26, 16),
                Product = Text(data, 42, 32),
            };
        }

        private static string Text(byte[] data, int index, int count)
        {
            return Encoding.ASCII.GetString(data, index, count).TrimEnd('\0');
        }
    }
}
