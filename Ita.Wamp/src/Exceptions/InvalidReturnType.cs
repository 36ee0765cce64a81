/*
 * Thrown by Session when a call handler returns neither MessageResult nor MessageError.
 */
using System;

namespace Ita.Wamp.Exceptions
{
    public class InvalidReturnType : Exception
    {
        public InvalidReturnType(string message) : base(message)
        { }
    }
}
