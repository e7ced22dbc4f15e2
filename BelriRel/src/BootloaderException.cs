/*
 * Bootloader error type; the params constructor passes its text through string.Format, so the
 * braces must match the arguments or FormatException is thrown.
 */
using System;

namespace BelriRel
{
    internal class BootloaderException : Exception
    {
        public BootloaderException()
        {
        }

        public BootloaderException(string message)
            : base(message)
        {
        }

        public BootloaderException(string text, params object[] arguments)
            : base(string.Format(text, arguments))
        {
        }

        public BootloaderException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
