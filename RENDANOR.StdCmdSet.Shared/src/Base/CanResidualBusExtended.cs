using System.Collections.Generic;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Residual bus simulation object
    /// </summary>
    public class CanResidualBusExtended
    {
        /// <summary>
        ///     Index of the object
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        ///     Cycle time [ms/100] in the range 10 ms (100) and 65.535 s (655350)
        /// </summary>
        public uint CycleTime;

        /// <summary>
        ///     Offset for frame transmission in [us/100] in the range 0 ms (0) to 65.535 s (655350)
        /// </summary>
        public uint Offset;

        /// <summary>
        ///     CAN message to send
        /// </summary>
        public CanFdMessage Message;

        /// <summary>
        ///     TLV encoded parameters
        /// </summary>
        public List<byte> TlvEncodedParameters;

        /// <summary>
        ///     .ctor
        /// </summary>
        public CanResidualBusExtended()
        {
            // CycleTime 1000 in the documented [ms/100] unit. Offset 0 sends without delay.
            ObjectIndex = 0;
            CycleTime = 1000;
            Offset = 0;

            // Default message is on CAN 1 external with ID 0x123456 and a 64-byte zero payload.
            Message = new CanFdMessage(CanController.Can1External, true, true, true, 0x123456, new byte[64]);
            TlvEncodedParameters = new List<byte>();
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="objectIndex">Index of the object</param>
        /// <param name="cycleTime">Cycle time [ms/100] in the range 10 ms (100) and 65.535 s (655350)</param>
        /// <param name="offset">Offset for frame transmission in [us/100] in the range 0 ms (0) to 65.535 s (655350)</param>
        /// <param name="message">CAN message to send</param>
        /// <param name="optionalParameters">Optional TLV encoded parameters</param>
        public CanResidualBusExtended(byte objectIndex, uint cycleTime, uint offset, CanFdMessage message,
            CanResidualBusExtendedTlv optionalParameters)
        {
            ObjectIndex = objectIndex;
            CycleTime = cycleTime;
            Offset = offset;

            Message = message;
            // TLV bytes are produced once here. Later changes to optionalParameters are not
            // reflected.
            TlvEncodedParameters = CanResidualBusExtendedTlv.Serialize(optionalParameters);
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="objectIndex">Index of the object</param>
        /// <param name="cycleTime">Cycle time [ms/100] in the range 10 ms (100) and 65.535 s (655350)</param>
        /// <param name="offset">Offset for frame transmission in [us/100] in the range 0 ms (0) to 65.535 s (655350)</param>
        /// <param name="message">CAN message to send</param>
        public CanResidualBusExtended(byte objectIndex, uint cycleTime, uint offset, CanFdMessage message)
        {
            ObjectIndex = objectIndex;
            CycleTime = cycleTime;
            Offset = offset;

            Message = message;
            // No optional parameters, so nothing is appended after the message.
            TlvEncodedParameters = new List<byte>();
        }

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="simulationObject">CAN residual bus simulation object object</param>
        /// <returns>serialized object</returns>
        public static byte[] Serialize(CanResidualBusExtended simulationObject)
        {
            // Layout: index byte, cycle time and offset as 4 big-endian bytes each, then the
            // message.
            List<byte> serializedBytes = new List<byte> {simulationObject.ObjectIndex};
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(simulationObject.CycleTime));
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(simulationObject.Offset));

            serializedBytes.AddRange(CanFdMessage.Serialize(simulationObject.Message, true));
            // TLV bytes are appended raw, with no length prefix of their own.
            serializedBytes.AddRange(simulationObject.TlvEncodedParameters);

            return serializedBytes.ToArray();
        }
    }
}
