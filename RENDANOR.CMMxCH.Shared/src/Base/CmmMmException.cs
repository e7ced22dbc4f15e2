using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    /// <summary>
    /// Exception raised by the CMM-MM gateway and module commands.
    /// </summary>
    public class CmmMmException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CmmMmException"/> class.
        /// </summary>
        public CmmMmException() : base() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="CmmMmException"/> class.
        /// </summary>
        /// <param name="message">Exception text</param>
        public CmmMmException(string message) : base(message) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="CmmMmException"/> class.
        /// </summary>
        /// <param name="text">Exception text</param>
        /// <param name="arguments">Arguments used to format the text</param>
        public CmmMmException(string text, params object [] arguments) : base(string.Format(text, arguments)) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="CmmMmException"/> class.
        /// </summary>
        /// <param name="message">Exception text</param>
        /// <param name="inner">Inner exception</param>
        public CmmMmException(string message, Exception inner) : base(message, inner) { }
    }
}
