namespace RENDANOR.DiscoveryTool.Shared.Base
{
    /// <summary>
    /// Represents available Canny devices.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// MAC address
        /// </summary>
        public string Mac
        {
            get;
            set;
        }

        /// <summary>
        /// IP address
        /// </summary>
        public string Ipv4
        {
            get;
            set;
        }

        /// <summary>
        /// Module ID
        /// </summary>
        public string ModuleId
        {
            get;
            set;
        }

        /// <summary>
        /// Firmware version
        /// </summary>
        public string Firmware
        {
            get;
            set;
        }

        /// <summary>
        /// Serial number
        /// </summary>
        public string SerialNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Product type
        /// </summary>
        public string Product
        {
            get;
            set;
        }

        /// <summary>
        /// Hardware version
        /// </summary>
        public string Hardware
        {
            get;
            set;
        }

        /// <summary>
        /// IPv4 subnet mask
        /// </summary>
        public string SubnetMask
        {
            get;
            set;
        }

        /// <summary>
        /// Device descriptor constructor
        /// </summary>
        public DeviceInfo()
        {
        }

        /// <summary>
        /// Device descriptor constructor
        /// </summary>
        public DeviceInfo(masp1.Shared.Base.IdentificationMessage message, string hardware)
        {
            Mac = message.Mac;
            Ipv4 = message.Ipv4;
            ModuleId = message.ModuleId;
            // Firmware keeps the "V" prefix that CheckForUpdate removes before parsing; changing
            // this format breaks that comparison.
            Firmware = string.Format("V{0}.{1}", message.FirmwareVersionMajor, message.FirmwareVersionMinor);
            SerialNumber = message.SerialNumber;
            Product = message.Product;

            // A hardware string supplied by the caller takes precedence over the version reported
            // in the message.
            if (string.IsNullOrEmpty(hardware))
            {
                // Only the low four bits of the major hardware version are shown, so a major byte
                // of 0x12 prints as V2.x.
                Hardware = string.Format("V{0}.{1}", (message.HardwareVersionMajor & 0x0F), message.HardwareVersionMinor);
            }
            else
            {
                Hardware = hardware;
            }

            SubnetMask = message.SubnetMask;
        }
    }
}
