namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Log data structure
    /// </summary>
    public class Log
    {
        /// <summary>
        ///     Time stamp indicating log
        /// </summary>
        public uint TimeStamp;

        /// <summary>
        ///     Bit in error/status register that triggered the log
        /// </summary>
        public byte Bit;

        /// <summary>
        ///     Status
        /// </summary>
        public string StatusText;

        /// <summary>
        /// TimeStamp and Bit stay 0 and StatusText stays null.
        /// </summary>
        public Log()
        {
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="timeStamp">Time stamp indicating log</param>
        /// <param name="bit">Bit in error/status register that triggered the log</param>
        /// <param name="statusText">Status</param>
        public Log(uint timeStamp, byte bit, string statusText)
        {
            TimeStamp = timeStamp;
            Bit = bit;
            StatusText = statusText;
        }
    }
}
