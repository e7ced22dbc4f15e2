/*
 * Holds four fixed values describing a MessagePacker and formats them as four report lines.
 * GatewayInformation appends this text at the end of its own report.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    /*
     * class MessagePackerInformation describes the static configuration of a MessagePacker.
     */

    public class MessagePackerInformation
    {
        public int ExtensionIdentifier;
        public int SupportedNumberBoards;
        public int SupportedNumberChannels;
        public int ScratchpadSize;

        public MessagePackerInformation(int extensionIdentifier, int supportedNumberBoards, int supportedNumberChannels, int scratchpadSize)
        {
            this.ExtensionIdentifier = extensionIdentifier;
            this.SupportedNumberBoards = supportedNumberBoards;
            this.SupportedNumberChannels = supportedNumberChannels;
            this.ScratchpadSize = scratchpadSize;
        }

        /// <summary>
        /// The last line has no trailing newline, so the gateway report also ends without one.
        /// </summary>
        public override string ToString()
        {
            string text = string.Empty;
            // X2 gives at least two hex digits. For example, 10 prints as "0x0A", and values above
            // 0xFF print with more digits.
            text += string.Format("MessagePacker extension identifier: 0x{0:X2}{1}", this.ExtensionIdentifier, Environment.NewLine);
            text += string.Format("Number of supported boards: {0}{1}", this.SupportedNumberBoards, Environment.NewLine);
            text += string.Format("Number of supported channels: {0}{1}", this.SupportedNumberChannels, Environment.NewLine);
            // n0 groups digits by culture. For example, 4096 prints as "4,096 bytes" in an English
            // culture.
            text += string.Format("Scratchpad size: {0:n0} bytes", this.ScratchpadSize);
            return text;
        }
    }
}
