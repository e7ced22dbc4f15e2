/*
 * Implements IComm on the PCAN-Basic CAN FD API for one channel. Init reads the connection string,
 * requires a 40 MHz clock and opens the channel with an FD init string built from both bit
 * timings. WriteMessage splits each message through BootloaderCommon.SegmentMessage according to
 * the fd flag, and ReadMessage returns only data frames. Each filter change empties the receive
 * queue afterwards.
 */
using System;
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    internal partial class PcanComm : IComm
    {
        /// <summary>
        /// Channel handle from the 'handle' key, used by every PCAN-Basic call after Init.
        /// </summary>
        private ushort Handle;
        /// <summary>
        /// The fd and brs flags stay false unless their keys are present in the connection string.
        /// </summary>
        private bool Fd;
        private bool Brs;

        public void Init(string connection, BitTiming nominalTiming, BitTiming dataTiming)
        {
            if (!KeyParser.ToInt(connection, "handle", out int channelIndex))
            {
                throw new ArgumentException("Key 'handle' not found in connection string.");
            }

            if (!KeyParser.ToInt(connection, "clock", out int clockInHz))
            {
                throw new ArgumentException("Key 'clock' not found in connection string.");
            }

            // The int is cast to ushort, so only its low 16 bits become the handle.
            Handle = (ushort)channelIndex;

            if (KeyParser.ToBool(connection, "fd", out bool isFd))
            {
                Fd = isFd;
            }

            if (KeyParser.ToBool(connection, "brs", out bool brs))
            {
                Brs = brs;
            }

            if (Brs && !Fd)
            {
                throw new ArgumentException("FD mode must be activated in order to enable BRS.");
            }

            if (clockInHz != 40000000)
            {
                throw new ArgumentException("Kernel clock of 40 MHz is required.");
            }

            // Example: 40000000 Hz gives 'f_clock_mhz=40, ', followed by the nominal and then the
            // data prescaler, segments and jump width.
            string conString = $"f_clock_mhz={clockInHz / 1000000}, ";
            conString += $"nom_brp={nominalTiming.Prescaler}, nom_tseg1={nominalTiming.TimeSegment1}, nom_tseg2={nominalTiming.TimeSegment2}, nom_sjw={nominalTiming.SynchronizationJumpWidth}, ";
            conString += $"data_brp={dataTiming.Prescaler}, data_tseg1={dataTiming.TimeSegment1}, data_tseg2={dataTiming.TimeSegment2}, data_sjw={dataTiming.SynchronizationJumpWidth}";

            PcanTools.Check(PCANBasicCS.PCANBasic.InitializeFD(Handle, conString));
        }

        public void ConfigureFilter(bool enableAll)
        {
            // Enables/disables the reception status of all CAN IDs for a PCAN-Channel
            uint value = (uint)(enableAll ? PCANBasicCS.PCANBasic.PCAN_FILTER_OPEN : PCANBasicCS.PCANBasic.PCAN_FILTER_CLOSE);
            PcanTools.Check(PCANBasicCS.PCANBasic.SetValue(Handle, PCANBasicCS.TPCANParameter.PCAN_MESSAGE_FILTER, ref value, sizeof(uint)));

            // Drops frames already queued under the previous filter setting.
            ClearRxBuffer();
        }

        public void ConfigureFilter(bool isExtendedId, uint rangeMin, uint rangeMax)
        {
            // Configures the reception filter. To disable all messages use rangeMin > rangeMax
            PcanTools.Check(PCANBasicCS.PCANBasic.FilterMessages(Handle, rangeMin, rangeMax, isExtendedId ? PCANBasicCS.TPCANMode.PCAN_MODE_EXTENDED : PCANBasicCS.TPCANMode.PCAN_MODE_STANDARD));

            ClearRxBuffer();
        }

        public void WriteMessage(FdCanMessage message)
        {
            // The DLC is a CAN FD length code from 0 to 15, not a byte count.
            if (message.Dlc > 15)
            {
                throw new ArgumentOutOfRangeException("DLC must be between 0 and 15.");
            }

            // The fd flag decides how SegmentMessage splits the message. Each resulting frame is
            // written and checked in turn.
            var segmentedMessages = BootloaderCommon.SegmentMessage(Fd, message);

            foreach (var segmentedMessage in segmentedMessages)
            {
                PCANBasicCS.TPCANMsgFD rawMessage = ConvertMessage(segmentedMessage);
                
                PcanTools.Check(PCANBasicCS.PCANBasic.WriteFD(Handle, ref rawMessage));
            }
        }

        public bool ReadMessage(out FdCanMessage message)
        {
            // The out parameter holds a default message whenever false is returned.
            message = new FdCanMessage();

            // The receive timestamp is discarded.
            PCANBasicCS.TPCANStatus status = PCANBasicCS.PCANBasic.ReadFD(Handle, out PCANBasicCS.TPCANMsgFD rawMessage, out ulong _);

            if (status == PCANBasicCS.TPCANStatus.PCAN_ERROR_QRCVEMPTY)
            {
                // No message available
                return false;
            }

            PcanTools.Check(status);

            bool extendedIdFlagSet =       (rawMessage.MSGTYPE & PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_EXTENDED) > 0;
            bool remoteRequestFlagSet =    (rawMessage.MSGTYPE & PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_RTR)      > 0;
            bool statusMessageFlagSet =    (rawMessage.MSGTYPE & PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_STATUS)   > 0;
            bool errorMessageFlagSet =     (rawMessage.MSGTYPE & PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_ERRFRAME) > 0;

            // Remote, status and error frames are consumed but reported as false, so a false
            // return does not always mean the queue is empty.
            if (!remoteRequestFlagSet && !statusMessageFlagSet && !errorMessageFlagSet)
            {
                message.IsExtendedId = extendedIdFlagSet;
                message.Id = rawMessage.ID;
                message.Dlc = rawMessage.DLC;
                
                // The payload size comes from the DLC lookup table; under the CAN FD coding, DLC
                // 15 means 64 bytes.
                message.Data = new byte[BootloaderCommon.DlcToBytes[message.Dlc]];
                
                for (int i = 0; i < message.Data.Length; i++)
                {
                    message.Data[i] = rawMessage.DATA[i];
                }

                return true;
            }

            return false;
        }

        public void Close()
        {
            PCANBasicCS.PCANBasic.Uninitialize(Handle);
        }

        /// <summary>
        /// Reads until the queue reports empty; any other error status throws.
        /// </summary>
        private void ClearRxBuffer()
        {
            PCANBasicCS.TPCANStatus status;

            do
            {
                status = PCANBasicCS.PCANBasic.ReadFD(Handle, out _, out _);

                if (status != PCANBasicCS.TPCANStatus.PCAN_ERROR_QRCVEMPTY)
                {
                    PcanTools.Check(status);
                }
            } while (status != PCANBasicCS.TPCANStatus.PCAN_ERROR_QRCVEMPTY);
        }
    }
}
