namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Interrupt link CAN message counting
    /// </summary>
    public class InterruptLineCanMessages
    {
        /// <summary>
        ///     CAN controller
        /// </summary>
        public CanController Controller;

        /// <summary>
        ///     Enable / disable for this structure/object
        /// </summary>
        public bool IsEnabled;

        /// <summary>
        ///     CAN identifier size (extended / standard)
        /// </summary>
        public bool IsExtendedId;

        /// <summary>
        ///     CAN identifier
        /// </summary>
        public uint Id;

        /// <summary>
        ///     Number of message that will trigger the interrupt link
        /// </summary>
        public ushort NumberMessages;

        /// <summary>
        /// Leaves the object disabled, with Id 0 and a message count of 0.
        /// </summary>
        public InterruptLineCanMessages()
        {
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="canController">CAN controller</param>
        /// <param name="isEnabled">Enable / disable for this structure/object</param>
        /// <param name="isExtendedId">CAN identifier size (extended / standard)</param>
        /// <param name="id">CAN identifier</param>
        /// <param name="numberMessages">Number of message that will trigger the interrupt link</param>
        public InterruptLineCanMessages(CanController canController, bool isEnabled, bool isExtendedId, uint id,
            ushort numberMessages)
        {
            // Values are stored without range checks on the ID or the count.
            Controller = canController;
            IsEnabled = isEnabled;
            IsExtendedId = isExtendedId;
            Id = id;
            NumberMessages = numberMessages;
        }
    }
}
