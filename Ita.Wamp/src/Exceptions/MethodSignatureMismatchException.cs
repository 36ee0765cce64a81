/*
 * Exception whose only content is the message it passes to the base Exception.
 */
using System;

namespace Ita.Wamp.Exceptions
{
    public class MethodSignatureMismatchException : Exception
    {
        public MethodSignatureMismatchException(string message) : base(message)
        { }
    }
}
