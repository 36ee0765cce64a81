/*
 * Exception that carries only a message and adds no fields or behavior.
 */
using System;

namespace ProviderManager
{
    internal class InvalidAssertionException : Exception
    {
        public InvalidAssertionException(string message) : base(message)
        {
        }
    }
}
