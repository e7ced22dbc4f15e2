using System.Collections.Generic;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Object run state
    /// </summary>
    public class CanObjectRunState
    {
        /// <summary>
        ///     Access involved CAN <see cref="CanController" />
        /// </summary>
        public CanController Controller;

        /// <summary>
        ///     Index in the range 1 to 64
        /// </summary>
        public byte Index;

        /// <summary>
        ///     Reset all runtime values to default
        /// </summary>
        public bool ResetValues;

        /// <summary>
        ///     Enable/disable this structure/object
        ///     Must be done once all mandatory parameters have been set
        /// </summary>
        public bool Enable;

        /// <summary>
        ///     .ctor
        /// </summary>
        public CanObjectRunState()
        {
            // Index stays 0 here, which is outside the documented range 1 to 64 until it is set.
            Controller = CanController.Can1External;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="controller">Access involved CAN <see cref="CanController" /></param>
        /// <param name="index">Index in the range 1 to 64</param>
        /// <param name="resetValues">Reset all runtime values to default</param>
        /// <param name="enable">Enable/disable this object</param>
        public CanObjectRunState(CanController controller, byte index, bool resetValues, bool enable)
        {
            Controller = controller;
            Index = index;
            ResetValues = resetValues;
            Enable = enable;
        }

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="state">object to serialize</param>
        /// <returns>serialized object</returns>
        public static byte[] Serialize(CanObjectRunState state)
        {
            // Bits: 0x40 resets runtime values, 0x20 enables, 0x10 selects the on-board
            // controller.
            byte settings = 0x00;

            if (state.ResetValues)
                settings |= 0x40;

            if (state.Enable)
                settings |= 0x20;

            if (state.Controller == CanController.Can2Onboard)
                settings |= 0x10;

            // Always 2 bytes with the index first. The index is sent without a range check.
            List<byte> serializedBytes = new List<byte>
            {
                state.Index,
                settings
            };

            return serializedBytes.ToArray();
        }
    }
}
