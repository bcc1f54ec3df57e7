/*
 * Declares an exception type derived from Exception, with empty, message-only and
 * message-plus-inner-cause constructors.
 */
using System;

namespace SELSARIO.Exceptions
{
    public class MailSignatureException : Exception
    {
        public MailSignatureException()
        { }

        public MailSignatureException(string message) : base(message)
        { }

        /// <summary>
        /// Keeps the causing exception reachable through InnerException.
        /// </summary>
        public MailSignatureException(string message, Exception inner) : base(message, inner)
        { }
    }
}
