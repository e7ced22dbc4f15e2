namespace BelriRel
{
    internal partial class PcanComm
    {
        /// <summary>
        /// Builds the PCAN-Basic frame: extended flag from the message, FD and BRS from the
        /// channel settings, and the data copied into the 64-byte buffer.
        /// </summary>
        private PCANBasicCS.TPCANMsgFD ConvertMessage(FdCanMessage message)
        {
            var type = message.IsExtendedId ? PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_EXTENDED : PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_STANDARD;

            if (Fd)
            {
                type |= PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_FD;
            }

            if (Brs)
            {
                type |= PCANBasicCS.TPCANMessageType.PCAN_MESSAGE_BRS;
            }

            var rawMessage = new PCANBasicCS.TPCANMsgFD
            {
                ID = message.Id,
                MSGTYPE = type,
                DLC = (byte)message.Dlc,
                DATA = new byte[64]
            };

            message.Data.CopyTo(rawMessage.DATA, 0);

            return rawMessage;
        }
    }
}
