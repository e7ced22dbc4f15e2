/*
 * Plain request, response and configuration classes for serial controllers. Each has a public
 * parameterless constructor, which XmlSerializer requires, and most defaults pick Serial1 with
 * table and message index 0. Byte arrays marked hexBinary are written by XmlSerializer as hex text
 * instead of base64. Several constructors preset arrays, lists and nested objects so they are not
 * null after default construction.
 */
using System.Collections.Generic;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    public class SerialReadMessageRequest
    {
        public SerialController SerialController;
        public bool ClearStoreUserRxFlag;
        public ushort NumberRequestedBytes;

        public SerialReadMessageRequest()
        {
            SerialController = SerialController.Serial1;
            // A default read asks for 16 bytes and leaves ClearStoreUserRxFlag false.
            NumberRequestedBytes = 16;
        }

        public SerialReadMessageRequest(SerialController serialController, bool clearStoreUserRxFlag, ushort numberRequestedBytes)
        {
            this.SerialController = serialController;
            this.ClearStoreUserRxFlag = clearStoreUserRxFlag;
            this.NumberRequestedBytes = numberRequestedBytes;
        }
    }

    public class SerialReadMessageResponse
    {
        public byte Overflow;
        public byte Lin;
        public int NumberRequestedBytesOut;
        public int NumberSerializedBytes;
        public int NumberRemainingBytes;
        /// <summary>
        /// hexBinary makes XmlSerializer write Data as a hex string, so {0x0A, 0xFF} becomes
        /// "0AFF".
        /// </summary>
        [System.Xml.Serialization.XmlElement(DataType = "hexBinary")]
        public byte[] Data;

        public SerialReadMessageResponse()
        {
        }
    }

    public class SerialReadSchedulerMessageRequest
    {
        public SerialController SerialController;
        public byte TableIndex;
        public byte MessageIndex;

        public SerialReadSchedulerMessageRequest()
        {
            SerialController = SerialController.Serial1;
        }
    }

    public class SerialReadSchedulerMessageResponse
    {
        public bool NewData;
        public byte[] Data;

        public SerialReadSchedulerMessageResponse()
        {
            // Data starts as an empty array instead of null, so a default response can be
            // serialized and read without a null check.
            Data = new byte[0];
        }
    }

    public class SerialSchedulerAndTableState
    {
        public SerialController SerialController;
        public byte TableIndex;
        public SerialSchedulerState State;

        public SerialSchedulerAndTableState()
        {
            SerialController = SerialController.Serial1;
            TableIndex = 0;
            // The default state is StartAfterCompleted, on table 0 of Serial1.
            State = SerialSchedulerState.StartAfterCompleted;
        }
    }

    public class SerialSchedulerModifyMessage
    {
        public SerialController SerialController;
        public byte TableIndex;
        public byte MessageIndex;
        public SerialSchedulerMessage Message;

        public SerialSchedulerModifyMessage()
        {
            SerialController = SerialController.Serial1;
            TableIndex = 0;
            MessageIndex = 0;
            // A fresh SerialSchedulerMessage, so Message is not null after default construction.
            Message = new SerialSchedulerMessage();
        }
    }

    public class SerialSchedulerTable
    {
        public SerialController SerialController;
        public byte TableIndex;
        public List<SerialSchedulerMessage> Messages;

        public SerialSchedulerTable()
        {
            SerialController = SerialController.Serial1;
            TableIndex = 0;
            // The list starts empty instead of null, so callers can add messages to it directly.
            Messages = new List<SerialSchedulerMessage>();
        }
    }

    public class SerialSendMessage
    {
        public SerialController SerialController;
        [System.Xml.Serialization.XmlElement(DataType = "hexBinary")]
        public byte[] Data;

        public SerialSendMessage()
        {
            SerialController = SerialController.Serial1;
            // Data starts as an empty array instead of null, so a default instance sends no bytes.
            Data = new byte[0];
        }

        /// <summary>
        /// The parameter named SerialController hides the field of the same name, so the field is
        /// reached through this and the right side is the argument.
        /// </summary>
        public SerialSendMessage(SerialController SerialController, byte[] data)
        {
            this.SerialController = SerialController;
            this.Data = data;
        }
    }

    public class SerialTransceiver
    {
        public SerialController SerialController;
        public bool Enable;

        public SerialTransceiver()
        {
            SerialController = SerialController.Serial1;
            // The transceiver is enabled by default.
            Enable = true;
        }

        public SerialTransceiver(SerialController serialController, bool enable)
        {
            this.SerialController = serialController;
            this.Enable = enable;
        }
    }

}
