namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Datastructure to store system information
    /// </summary>
    public class SystemInformation
    {
        /// <summary>
        ///     SysTick counter (since last system reset in milliseconds)
        /// </summary>
        public uint SysTickCounter;

        /// <summary>
        ///     interface status
        /// </summary>
        public uint Status;

        /// <summary>
        ///     Firmware major version
        /// </summary>
        public byte FirmwareMajor;

        /// <summary>
        ///     Firmware minor version
        /// </summary>
        public byte FirmwareMinor;

        /// <summary>
        ///     Compatibility version
        /// </summary>
        public byte Compatibility;

        /// <summary>
        ///     Hardware revision information (HIGHByte = major, LOWByte = minor)
        ///     <para>Deprecated, use HardwareRevision & VariantText instead</para>
        /// </summary>
        public byte UnmodifiedHardwareRevision;

        /// <summary>
        ///     Variant information
        /// </summary>
        public byte UnmodifiedVariant;

        /// <summary>
        ///     Variant information as text
        /// </summary>
        public string VariantText;

        /// <summary>
        ///     Hardware revision information (HIGHByte = major, LOWByte = minor)
        /// </summary>
        public byte HardwareRevision;

        /// <summary>
        ///     System information constructor (only for serializing)
        /// </summary>
        public SystemInformation()
        {
        }

        /// <summary>
        ///     System information constructor
        /// </summary>
        /// <param name="sysTickCounter">SysTick counter (since last system reset in milliseconds)</param>
        /// <param name="status">interface status</param>
        /// <param name="firmwareMajor">Firmware major version</param>
        /// <param name="firmwareMinor">Firmware minor version</param>
        /// <param name="compatibility">Compatibility version</param>
        /// <param name="hardwareRevision">Hardware revision information (HIGHByte = major, LOWByte = minor)</param>
        public SystemInformation(uint sysTickCounter, uint status, byte firmwareMajor, byte firmwareMinor, byte compatibility, byte hardwareRevision)
        {
            SysTickCounter = sysTickCounter;
            Status = status;
            FirmwareMajor = firmwareMajor;
            FirmwareMinor = firmwareMinor;
            Compatibility = compatibility;
            HardwareRevision = hardwareRevision;
        }

        /// <summary>
        ///     System information constructor
        /// </summary>
        /// <param name="sysTickCounter">SysTick counter (since last system reset in milliseconds)</param>
        /// <param name="status">interface status</param>
        /// <param name="firmwareMajor">Firmware major version</param>
        /// <param name="firmwareMinor">Firmware minor version</param>
        /// <param name="compatibility">Compatibility version</param>
        /// <param name="unmodifiedHardwareRevision">Unmodified hardware revision information</param>
        /// <param name="unmodifiedVariant">Unmodified variant</param>
        /// <param name="variantText">Variant as text</param>
        /// <param name="hardwareRevisionMajor">Hardware revision information (major)</param>
        /// <param name="hardwareRevisionMinor">Hardware revision information (minor)</param>
        public SystemInformation(uint sysTickCounter, uint status, byte firmwareMajor, byte firmwareMinor, byte compatibility, byte unmodifiedHardwareRevision, byte unmodifiedVariant,
            string variantText, byte hardwareRevisionMajor, byte hardwareRevisionMinor)
        {
            SysTickCounter = sysTickCounter;
            Status = status;
            FirmwareMajor = firmwareMajor;
            FirmwareMinor = firmwareMinor;
            Compatibility = compatibility;
            UnmodifiedHardwareRevision = unmodifiedHardwareRevision;
            UnmodifiedVariant = unmodifiedVariant;
            VariantText = variantText;
            // Major and minor are packed as nibbles, so each must be at most 15; larger values
            // overlap bits. Example: major 2, minor 3 gives 0x23. The constructor with a single
            // hardwareRevision byte leaves VariantText null, which makes the formatting below fall
            // back to raw hex.
            HardwareRevision = (byte) ((hardwareRevisionMajor << 4) | hardwareRevisionMinor);
        }

        /// <summary>
        ///     Convert hardware information to readable text
        /// </summary>
        /// <param name="variantText">variant description</param>
        /// <param name="hardwareRevision">hardware revision byte</param>
        public static string ConvertHardwareRevision(string variantText, byte hardwareRevision)
        {
            // Without variant text the byte is shown as raw hex instead of being split into
            // nibbles, e.g. 0x23 prints as "0x23".
            if (string.IsNullOrWhiteSpace(variantText))
            {
                return string.Format("0x{0:X2}", hardwareRevision);
            }

            // Example: 0x23 with variant text "A" prints as "A / V2.3".
            var hardwareRevisionMajor = hardwareRevision >> 4;
            var hardwareRevisionMinor = hardwareRevision & 0x0F;

            return string.Format("{0} / V{1}.{2}", variantText, hardwareRevisionMajor, hardwareRevisionMinor);
        }

        /// <summary>ToString override</summary>
        public override string ToString()
        {
            // The same VariantText test chooses the format here, so whitespace-only text counts as
            // missing and only the hex revision is printed.
            if (string.IsNullOrWhiteSpace(VariantText))
            {
                return string.Format("Firmware=V{0}.{1} Status=0x{2:X8} HardwareRevision=0x{3:X2} Compatibility={4} SysTickCounter={5:n0}", FirmwareMajor, FirmwareMinor, Status,
                    HardwareRevision, Compatibility, SysTickCounter);
            }

            var hardwareRevisionMajor = HardwareRevision >> 4;
            var hardwareRevisionMinor = HardwareRevision & 0x0F;

            // This branch shows the raw UnmodifiedHardwareRevision and UnmodifiedVariant bytes
            // together with the nibble-split HardwareRevision, so both values appear side by side.
            return string.Format("Firmware=V{0}.{1} Status=0x{2:X8} HardwareRevisionGpio=0x{3:X2} HardwareRevision=V{4}.{5} Variant=0x{6:X2} VariantText='{7}' Compatibility={8} SysTickCounter={9:n0}", FirmwareMajor, FirmwareMinor, Status, UnmodifiedHardwareRevision, hardwareRevisionMajor, hardwareRevisionMinor, UnmodifiedVariant, VariantText, Compatibility, SysTickCounter);
        }
    }
}
