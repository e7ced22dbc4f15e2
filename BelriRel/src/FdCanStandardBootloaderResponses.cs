/*
 * Checks the replies that nodes send to FD-CAN standard bootloader commands. Every handler passes
 * each frame through CheckLengthAndStatus, which demands a 6-byte payload with status 0xA0 in byte
 * 1 and returns bytes 2 to 5 as a big-endian 32-bit word. Most handlers only validate, while the
 * erase-status and reset handlers read that word further. The first bad frame in a list raises
 * BootloaderException, so later frames in the list are not inspected.
 */
using System;
using System.Collections.Generic;
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    internal class FdCanStandardBootloaderResponses
    {
        public void ClearEeprom(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(responseFromNode);
            }
        }

        public NodeInfo QueryEraseStatus(FdCanMessage responseFromNode)
        {
            // Example: the word 0x01021003 gives major 1, minor 2 and flash offset 0x10, and bit 1
            // of the low byte 0x03 sets the test request flag.
            uint status = CheckLengthAndStatus(responseFromNode);

            // Extract flash memory offset (address where first memory page begins)
            int majorVersionNumber = (int)((status & 0xFF000000) >> 24);
            int minorVersionNumber = (int)((status & 0x00FF0000) >> 16);
            uint flashOffset = (status & 0x0000FF00) >> 8;

            bool testRequestFlagSet = (status & 0x02) != 0;

            return new NodeInfo(responseFromNode.IsExtendedId, responseFromNode.Id, majorVersionNumber,
                                minorVersionNumber, flashOffset, testRequestFlagSet);
        }

        /// <summary>
        /// Bit 0 of the status word marks a finished erase. The scan stops at the first node
        /// without that bit, and an empty list counts as finished.
        /// </summary>
        public bool QueryEraseStatus(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                uint status = CheckLengthAndStatus(responseFromNode);

                if ((status & 0x01) != 0x01)
                {
                    // One node has not completed the erase operation yet
                    return false;
                }
            }

            return true;
        }

        public void WriteAndVerify(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(responseFromNode);
            }
        }

        public int ResetMicrocontroller(List<FdCanMessage> responseFromNodes)
        {
            // This is a floor of 100 ms, so a node reporting a smaller delay, or no node at all,
            // still yields 100.
            int delayTimeInMs = 100;

            // Loop through all nodes (but there is normally only one node)
            foreach (var responseFromNode in responseFromNodes)
            {
                // The status word is the delay the node asks for, in ms. The largest value across
                // nodes wins, and it is clamped to the int range before the cast.
                UInt32 delayTime = CheckLengthAndStatus(responseFromNode);

                if (delayTime > delayTimeInMs)
                {
                    // Wait for the firmware to do its initialization before
                    // sending a new command
                    delayTimeInMs = (int)Math.Min(delayTime, int.MaxValue);
                }
            }

            // Limit waiting time for application initialization
            if (delayTimeInMs > 20000)
            {
                // Example: a reported 0xFFFFFFFF becomes int.MaxValue above and then 20000 here.
                delayTimeInMs = 20000;
            }

            return delayTimeInMs;
        }

        public void StartCustomBootloader(List<FdCanMessage> responseFromNodes)
        {
            foreach (var responseFromNode in responseFromNodes)
            {
                CheckLengthAndStatus(responseFromNode);
            }
        }

        UInt32 CheckLengthAndStatus(FdCanMessage message)
        {
            const byte expectedLengthInBytes = 6;

            if (message.Data.Length != expectedLengthInBytes)
            {
                throw new BootloaderException($"Invalid response length (received {message.Data.Length} bytes, expected {expectedLengthInBytes} bytes) (node 0x{message.Id:X8}).");
            }

            byte status = message.Data[1];

            if (status != 0xA0)
            {
                throw new BootloaderException($"Microcontroller reported error 0x{status:X2}.");
            }

            return BigEndianBitConverter.ToUInt32(message.Data, 2);
        }
    }
}
