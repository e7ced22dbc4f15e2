using System.Collections.Generic;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Serial object run state
    /// </summary>
    public class SerialObjectRunState
    {
        #region Serial controller state members

        /// <summary>
        ///     Controller
        /// </summary>
        public SerialController SerialController;

        /// <summary>
        ///     Index in the range of 1 to 8
        ///     <para>
        ///         SerialTable parameter 'ObjectCount' defines number of supported serial objects (1 up to 2 objects - depending
        ///         on configuration)
        ///     </para>
        /// </summary>
        public byte Index;

        /// <summary>
        ///     Enable/disable this structure/object
        /// </summary>
        public bool Enable;

        #endregion

        /// <summary>
        ///     .ctor
        /// </summary>
        public SerialObjectRunState()
        {
            // Index stays 0 here, which is outside the documented range 1 to 8 until it is set.
            SerialController = SerialController.Serial1;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="serialController">Controller</param>
        /// <param name="index">Index in the range of 1 to 8</param>
        /// <param name="enable">Enable/disable this object</param>
        public SerialObjectRunState(SerialController serialController, byte index, bool enable)
        {
            SerialController = serialController;
            Index = index;
            Enable = enable;
        }

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="state">object to serialize</param>
        /// <returns>serialized object</returns>
        public static byte[] Serialize(SerialObjectRunState state)
        {
            byte controller = SerialBase.GetControllerIndex(state.SerialController);

            // Enable goes in bit 0 of the low nibble, beside the controller index in the high
            // nibble. Example: Serial2 enabled gives 0x21.
            if (state.Enable)
                controller |= 1;

            // Always 2 bytes with the index first. The index is sent without a range check.
            List<byte> serializedBytes = new List<byte>
            {
                state.Index,
                controller
            };

            return serializedBytes.ToArray();
        }
    }
}
