using System.Collections.Generic;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     CAN message counter
    /// </summary>
    public class CanMessageCounter
    {
        #region CAN counter members

        /// <summary>
        ///     Index of the object
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        ///     CAN controller
        /// </summary>
        public CanController Controller;

        /// <summary>
        ///     CAN identifier size (extended / standard)
        /// </summary>
        public bool IsExtendedId;

        /// <summary>
        ///     CAN identifier
        /// </summary>
        public uint Id;

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves ObjectIndex and Id at 0, IsExtendedId false and Controller at its enum default.
        /// </summary>
        public CanMessageCounter()
        {
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="objectIndex">Index of the object</param>
        /// <param name="canController">CAN controller</param>
        /// <param name="isExtendedId">CAN identifier size (extended / standard)</param>
        /// <param name="id">CAN identifier</param>
        public CanMessageCounter(byte objectIndex, CanController canController, bool isExtendedId, uint id)
        {
            ObjectIndex = objectIndex;
            Controller = canController;
            IsExtendedId = isExtendedId;
            Id = id;
        }

        #endregion

        #region Public methods

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="counterObject">Message counter object to serialize</param>
        /// <returns>Serialized array</returns>
        public static byte[] Serialize(CanMessageCounter counterObject)
        {
            #region Local variables

            // internal variables
            List<byte> serializedBytes = new List<byte>();
            byte settings = 0x00;

            #endregion

            #region Serialize object

            // get settings flags
            if (counterObject.IsExtendedId)
                settings |= 0x80;

            // Any controller other than Can2Onboard leaves bit 0x10 clear.
            if (counterObject.Controller == CanController.Can2Onboard)
                settings |= 0x10;

            // Always 6 bytes: index, settings, then the ID in 4 big-endian bytes. The ID is not
            // masked to 29 bits and the index is not range-checked.
            serializedBytes.Add(counterObject.ObjectIndex);
            serializedBytes.Add(settings);
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(counterObject.Id));

            return serializedBytes.ToArray();

            #endregion
        }

        #endregion
    }
}
