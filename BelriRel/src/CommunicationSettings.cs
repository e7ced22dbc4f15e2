/*
 * Holds serializable connection settings: programming device, bootloader type, address or handle,
 * CAN FD and BRS flags, and two timing table indexes. The shorter constructor picks default
 * indexes from the bootloader type. Both constructors reduce a combined 'first|second' address
 * string to the part that fits the device.
 */
using System.Xml.Serialization;

namespace BelriRel
{
    public class CommunicationSettings
    {
        public ProgrammingDevice Device;
        public BootloaderType Type;
        public string IpOrHandle;
        public bool Fd;
        public bool Brs;
        public int IndexNominal;
        public int IndexData;

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create instances.
        /// </summary>
        public CommunicationSettings()
        {
        }

        public CommunicationSettings(ProgrammingDevice device, BootloaderType bootloaderType, string ipOrHandle, bool fd, bool brs)
        {
            Device          = device;
            Type            = bootloaderType;
            Fd              = fd;
            Brs             = brs;
            IpOrHandle      = GetIpOrHandle(device, ipOrHandle);

            // MSBoot gets nominal index 5 and data index 0; every other bootloader type gets 7 and
            // 4.
            if (bootloaderType == BootloaderType.MSBoot)
            {
                IndexNominal = 5;
                IndexData    = 0;
            }
            else
            {
                IndexNominal = 7;
                IndexData    = 4;
            }
        }

        public CommunicationSettings(ProgrammingDevice device, BootloaderType bootloaderType, string ipOrHandle, bool fd, bool brs, int indexNominal, int indexData)
        {
            Device          = device;
            Type            = bootloaderType;
            IpOrHandle      = GetIpOrHandle(device, ipOrHandle);
            Fd              = fd;
            Brs             = brs;
            IndexNominal    = indexNominal;
            IndexData       = indexData;
        }

        // ecbIpOrHandle = "192.168.222.1|81"
        private string GetIpOrHandle(ProgrammingDevice device, string ipOrHandle)
        {
            // Example: 'A|81' yields '81' for PCAN and 'A' for any other device; text without '|'
            // is returned as is, and parts after the second are ignored.
            string[] split = ipOrHandle.Split('|');

            if (split.Length == 1)
            {
                return ipOrHandle;
            }

            return (device != ProgrammingDevice.PCAN) ? split[0] : split[1];
        }
    }
}
