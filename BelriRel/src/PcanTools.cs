/*
 * Helpers around PCAN-Basic: listing attached channels that are free, formatting a channel for
 * display, and turning error statuses into BootloaderException.
 */
using System.Collections.Generic;
using PCANBasicCS;

namespace BelriRel
{
    public class PcanTools
    {
        public static List<TPCANChannelInformation> GetAvailablePlugAndPlayDevices()
        {
            // Uses two queries: the attached channel count sizes the array that the second call
            // fills.
            Check(PCANBasic.GetValue(PCANBasic.PCAN_NONEBUS, TPCANParameter.PCAN_ATTACHED_CHANNELS_COUNT, out uint channelCount, sizeof(uint)));
            TPCANChannelInformation[] channels = new TPCANChannelInformation[channelCount];
            Check(PCANBasic.GetValue(PCANBasic.PCAN_NONEBUS, TPCANParameter.PCAN_ATTACHED_CHANNELS, channels));

            var list = new List<TPCANChannelInformation>();

            foreach (var info in channels)
            {
                // A channel is kept only when it is available and not occupied.
                bool available = (info.channel_condition & PCANBasic.PCAN_CHANNEL_AVAILABLE) == PCANBasic.PCAN_CHANNEL_AVAILABLE;
                bool occupied = (info.channel_condition & PCANBasic.PCAN_CHANNEL_OCCUPIED) == PCANBasic.PCAN_CHANNEL_OCCUPIED;

                if (available && (!occupied))
                {
                    list.Add(info);
                }
            }

            return list;
        }

        public static string FormatChannelName(TPCANChannelInformation channelInfo)
        {
            TPCANDevice deviceType;
            byte channelNumber;

            // Handles below 0x100 carry the device type in the high nibble and the channel in the
            // low nibble, so 0x51 gives device 5, channel 1. Larger handles use the high byte and
            // the low byte, so 0x511 gives device 5, channel 17.
            if (channelInfo.channel_handle < 0x100)
            {
                deviceType = (TPCANDevice)((byte)(channelInfo.channel_handle >> 4));
                channelNumber = (byte)(channelInfo.channel_handle & 0x0F);
            }
            else
            {
                deviceType = (TPCANDevice)(byte)(channelInfo.channel_handle >> 8);
                channelNumber = (byte)channelInfo.channel_handle;
            }

            // Adds ':FD' only when the device reports the FD-capable feature bit.
            string isFdCapable = ((channelInfo.device_features & PCANBasic.FEATURE_FD_CAPABLE) == PCANBasic.FEATURE_FD_CAPABLE) ? ":FD" : string.Empty;

            return $"{deviceType}{isFdCapable} --> channel={channelNumber}, handle=0x{channelInfo.channel_handle:X2} (dec {channelInfo.channel_handle})";
        }

        public static void Check(TPCANStatus status)
        {
            // Every status other than OK becomes an exception that carries the status name.
            if (status != TPCANStatus.PCAN_ERROR_OK)
            {
                throw new BootloaderException($"PCAN error: {status}");
            }
        }
    }
}
