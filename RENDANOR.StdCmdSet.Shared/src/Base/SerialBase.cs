using System;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Base class for serial (UART) tool
    /// </summary>
    public class SerialBase
    {
        #region Public methods

        /// <summary>
        ///     Get index of UART controller to use
        /// </summary>
        /// <param name="controller">controller set</param>
        /// <returns>index</returns>
        public static byte GetControllerIndex(SerialController controller)
        {
            byte index;

            // Only Serial1 to Serial5 map to an index; any other value throws.
            switch (controller)
            {
                case SerialController.Serial1:
                    index = 1;
                    break;

                case SerialController.Serial2:
                    index = 2;
                    break;

                case SerialController.Serial3:
                    index = 3;
                    break;

                case SerialController.Serial4:
                    index = 4;
                    break;

                case SerialController.Serial5:
                    index = 5;
                    break;

                default:
                    throw new ArgumentException("Serial controller index out of range.");
            }

            // The index goes into the high nibble. Example: Serial3 gives 0x30.
            return (byte) (index << 4);
        }

        /// <summary>
        ///     Get index of UART controller and table index to use
        /// </summary>
        /// <param name="controller">controller set</param>
        /// <param name="tableIndex">index of serial table to use</param>
        /// <returns>index</returns>
        public static byte GetControllerAndTableIndex(SerialController controller, byte tableIndex)
        {
            #region Local variables

            int maximumTableIndex = 3;

            #endregion

            #region Check parameters for validity

            // The table index goes into the low nibble and must stay within 0 to 3.
            if (tableIndex > maximumTableIndex)
                throw new ArgumentException(string.Format("Table index is limited to {0}.", maximumTableIndex));

            #endregion

            // Example: Serial2 with table index 1 gives 0x21.
            return (byte) (GetControllerIndex(controller) | tableIndex);
        }

        #endregion
    }
}
