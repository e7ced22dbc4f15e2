/*
 * Validates MSBoot reply frames. Each reply must have an exact length and status 0xA0 in byte 0;
 * identify replies are 5 bytes and all others 1 byte. A failure throws BootloaderException with
 * the node ID and, for a bad status, a text from ExplainStatusCode. List handlers stop at the
 * first failing frame.
 */
using System.Collections.Generic;

namespace BelriRel
{
    internal class MsBootResponses
    {
        /// <summary>
        /// The versions come from bytes 1 and 2, and bytes 3 and 4 are not read. Every node gets
        /// the fixed flash offset 0x08004000, and the last NodeInfo argument is always true.
        /// </summary>
        public NodeInfo Identify(FdCanMessage responseFromNode)
        {
            CheckLengthAndStatus(5, responseFromNode);

            return new NodeInfo(responseFromNode.IsExtendedId, responseFromNode.Id, majorVersionNumber: responseFromNode.Data[1],
                                minorVersionNumber: responseFromNode.Data[2], flashOffset: 0x08004000, true);
        }

        /// <summary>
        /// Uses the same 1-byte status check as the other list handlers; an empty list passes.
        /// </summary>
        public void SetOptions(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(1, responseFromNode);
            }
        }

        public void ClearEeprom(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(1, responseFromNode);
            }
        }

        public void PrepareWrite(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(1, responseFromNode);
            }
        }

        public void WriteData(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(1, responseFromNode);
            }
        }

        public void Jump(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(1, responseFromNode);
            }
        }

        /// <summary>
        /// Length is checked before status, so a frame with the wrong length is reported as a
        /// length error even if its status byte is also bad.
        /// </summary>
        void CheckLengthAndStatus(int expectedLength, FdCanMessage message)
        {
            if (message.Data.Length != expectedLength)
            {
                throw new BootloaderException($"Invalid response length (received {message.Data.Length} bytes, expected {expectedLength} bytes) (node 0x{message.Id:X8}).");
            }

            byte status = message.Data[0];

            if (status != 0xA0)
            {
                throw new BootloaderException($"Node 0x{message.Id:X8} reported error 0x{status:X2} ({ExplainStatusCode(status)}).");
            }
        }

        /// <summary>
        /// Maps 0xE0 through 0xEE to fixed texts; any other byte gives 'Undefined error code'.
        /// </summary>
        string ExplainStatusCode(byte status)
        {
            switch (status)
            {
                case 0xE0:  return "No command received";
                case 0xE1:  return "Reception already running";
                case 0xE2:  return "Length of RX frame invalid";
                case 0xE3:  return "Application start address invalid";
                case 0xE4:  return "Stack address invalid";
                case 0xE5:  return "Clear EEPROM failed";
                case 0xE6:  return "Write buffer overflow detected";
                case 0xE7:  return "RX timeout detected";
                case 0xE8:  return "Alignment invalid";
                case 0xE9:  return "Write EEPROM failed";
                case 0xEA:  return "Unknown command received";
                case 0xEB:  return "Verify EEPROM failed";
                case 0xEC:  return "CRC error detected";
                case 0xED:  return "Decryption failed";
                case 0xEE:  return "Parameter out of range";
                default:
                    return "Undefined error code";
            }
        }
    }
}
