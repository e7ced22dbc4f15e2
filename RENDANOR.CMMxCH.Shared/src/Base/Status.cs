/*
 * Version and health data that the native VersionUnpack fills by reference. ToString decodes it
 * into labeled lines. The hardware code becomes a name, the firmware word splits into major and
 * minor, and the compile timestamp is read as Unix seconds in UTC. The warning register is printed
 * in hex and, when nonzero, followed by the names of its set bits.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public struct Status
    {
        public Byte HardwareType;

        public UInt16 FirmwareRevision;

        public UInt32 CompileTimestamp;

        public UInt16 WarningRegister;

        public override string ToString()
        {
            String text = String.Empty;
            // CompileTimestamp counts seconds since the Unix epoch. For example, 0 becomes
            // 1970-01-01 00:00:00 UTC.
            DateTime compileTimestamp = DateTimeOffset.FromUnixTimeSeconds(CompileTimestamp).UtcDateTime;
            // The high byte is the major version and the low byte the minor. For example, 0x0203
            // gives V2.3.
            int firmwareMajor = FirmwareRevision >> 8;
            int firmwareMinor = FirmwareRevision & 0xff;
            text += String.Format("Hardware type: {0} ({1}){2}", HardwareType, ConvertHardwareType(HardwareType), System.Environment.NewLine);
            text += String.Format("Firmware: V{0}.{1}{2}", firmwareMajor, firmwareMinor, System.Environment.NewLine);
            text += String.Format("Compile timestamp: 0x{0:X8} ({1:yyyy-MM-dd HH:mm:ss} UTC){2}", CompileTimestamp, compileTimestamp, System.Environment.NewLine);
            text += String.Format("Warning register: 0x{0:X4}", WarningRegister);
            // A zero register gets no parenthesized list. A register with only bits above 0x10 set
            // appends " ()", because no name matches.
            if (WarningRegister != 0)
                text += " (" + ExplainWarnings(WarningRegister) + ")";
            return text;
        }


        /// <summary>
        /// Only codes 1 and 2 have names. Every other code gives "-unknown-".
        /// </summary>
        private string ConvertHardwareType(Byte hardwareType)
        {
            if (hardwareType == 1)
                return "CMM-MM-2CH";
            else if (hardwareType == 2)
                return "CMM-MM-3CH";
            else
                return "-unknown-";
        }


        /// <summary>
        /// Each of the low five bits adds its name followed by a space, in bit order. For example,
        /// 0x0C gives "CanBusOff InvalidCalibration" once Trim removes the trailing space.
        /// </summary>
        private string ExplainWarnings(UInt16 warningRegister)
        {
            String text = string.Empty;
            if ((warningRegister & 0x1) != 0)
                text += "CanRxFifoFull ";
            if ((warningRegister & 0x2) != 0)
                text += "CanTxFifoFull ";
            if ((warningRegister & 0x4) != 0)
                text += "CanBusOff ";
            if ((warningRegister & 0x8) != 0)
                text += "InvalidCalibration ";
            if ((warningRegister & 0x10) != 0)
                text += "DisabledCalibration ";
            return text.Trim();
        }
    }
}
