/*
 * Exception that carries only a caller-supplied message, which it passes straight to Exception.
 */
using System;

namespace Ita.Wamp.Exceptions
{
    public class HandlerAlreadyRegisteredException : Exception
    {
        public HandlerAlreadyRegisteredException(string message) : base(message)
        { }
    }
}
