using System;

namespace Ita.Wamp.Messages
{
    /// <summary> Exception indicating that a message being sent is invalid. </summary>
    public class InvalidMessageException : SystemException
    {
        /// <summary>
        /// Raised when an outgoing message lacks a required field, before it is formatted.
        /// </summary>
        public InvalidMessageException(string message) : base(message)
        { }
    }
}
