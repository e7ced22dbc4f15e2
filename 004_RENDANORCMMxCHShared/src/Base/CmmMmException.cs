using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    /// <summary>
    /// Класс исключения, вызываемого системами управления измерениями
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
        /// <param name="message">Текст исключения</param>
        public CmmMmException(string message) : base(message) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="CmmMmException"/> class.
        /// </summary>
        /// <param name="text">Текст исключения</param>
        /// <param name="arguments">Аргументы для формирования текста сообщения</param>
        public CmmMmException(string text, params object [] arguments) : base(string.Format(text, arguments)) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="CmmMmException"/> class.
        /// </summary>
        /// <param name="message">Текст исключения</param>
        /// <param name="inner">Вложенное исключение</param>
        public CmmMmException(string message, Exception inner) : base(message, inner) { }
    }
}
