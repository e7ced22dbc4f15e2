/*
 * Collects what was learned about a gateway and formats it as a multi-line report. The constructor
 * stores every argument as given and starts StatusDescription empty. Callers may set that public
 * field later, and ToString then inserts it under the status word. The report ends with the text
 * of MessagePacker.ToString.
 */
using RENDANOR.StdCmdSet.Shared.Base;
using System;
using System.Collections.Generic;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public class GatewayInformation
    {
        public int NumberBoards;
        public SystemInformation SysInfo;
        public string StatusDescription;

        public string Product;
        public string SerialNumber;

        public List<uint> AllDeviceIds;
        public bool BrsActiveForAllMessages;

        public MessagePackerInformation MessagePacker;


        /// <summary>
        /// References are stored without copying or null checks. AllDeviceIds, SysInfo and
        /// MessagePacker must be non-null before ToString runs, because it dereferences them.
        /// </summary>
        public GatewayInformation(int numberBoards, SystemInformation sysInfo, string product, string serialNumber, List<uint> allDeviceIds, bool brsActiveForAllMessages, MessagePackerInformation messagePackerInformation)
        {
            this.NumberBoards = numberBoards;
            this.SysInfo = sysInfo;
            this.StatusDescription = string.Empty;

            this.Product = product;
            this.SerialNumber = serialNumber;

            this.AllDeviceIds = allDeviceIds;
            this.BrsActiveForAllMessages = brsActiveForAllMessages;

            this.MessagePacker = messagePackerInformation;
        }


        public override string ToString()
        {
            string text = string.Empty;
            // The device count line ends with two newlines, leaving a blank line before the tick
            // counter.
            text += string.Format("Number of detected boards: {0}{1}", this.NumberBoards, Environment.NewLine);
            text += string.Format("Number of detected devices: {0}{1}{1}", this.AllDeviceIds.Count, Environment.NewLine);
            // n0 adds culture-specific digit grouping. For example, 1234567 prints as "1,234,567"
            // in an English culture.
            text += string.Format("Tick counter: {0:n0}{1}", this.SysInfo.SysTickCounter, Environment.NewLine);
            // Firmware major 2 and minor 5 print as "V2.5", with no zero padding on the minor
            // number.
            text += string.Format("Firmware: V{0}.{1}{2}", this.SysInfo.FirmwareMajor, this.SysInfo.FirmwareMinor, Environment.NewLine);
            // A non-empty description also adds a blank line above the status, so the status and
            // its explanation stand as their own block.
            if (!string.IsNullOrEmpty(this.StatusDescription))
                text += Environment.NewLine;
            // X8 pads the status to eight hex digits. For example, 0x1F prints as "0x0000001F".
            text += string.Format("Status: 0x{0:X8}{1}", this.SysInfo.Status, Environment.NewLine);
            if (!string.IsNullOrEmpty(this.StatusDescription))
                text += this.StatusDescription + Environment.NewLine;
            text += Environment.NewLine;
            text += "Hardware: " + SystemInformation.ConvertHardwareRevision(this.SysInfo.VariantText, this.SysInfo.HardwareRevision) + Environment.NewLine;
            text += "Product: " + this.Product + Environment.NewLine;
            text += "Serial number: " + this.SerialNumber + Environment.NewLine + Environment.NewLine;
            text += this.MessagePacker.ToString();
            return text;
        }
    }
}
