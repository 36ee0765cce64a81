/*
 * Exception that carries a BiometricDataManager.MatchStatus along with its message, so whoever
 * catches it can read the status.
 */
using System;

namespace ProviderManager
{
    internal class AssertionTimeoutException : Exception
    {
        public BiometricDataManager.MatchStatus MatchStatus;

        public AssertionTimeoutException(string message, BiometricDataManager.MatchStatus status) : base(message)
        {
            MatchStatus = status;
        }
    }
}
