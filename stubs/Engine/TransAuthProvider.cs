// Stand-in for the platform engine's verify-and-attest provider (a device), behind
// BCAXInterface's FactorManager. InitVerifyAndAttest answers on a worker thread after a short
// pause that stands for the user's touch: an AuthResult whose matched result names the
// fingerprint factor ("factorType=<value>") with the nonce, signed with the provider's auth data
// (an HMAC stands for the signature), or PabeWrapperException 28681 when there is no auth data.
// Module1.amd, the engine's shutdown, drops every pending answer.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BCAXInterface
{
    public class AuthResult
    {
        public uint session;
        public byte[] matchedResult;
        public byte[] signatureData;
    }

    public class FactorManager
    {
        public TransAuthProvider GetDefaultTransAuthProvider()
        {
            return new TransAuthProvider();
        }
    }

    public class TransAuthProvider : IDisposable
    {
        public delegate void AuthResultHandler(AuthResult result);
        public delegate void AuthResultErrorHandler(PabeWrapperException ex);

        public event AuthResultHandler OnAuthResult;
        public event AuthResultErrorHandler OnAuthResultError;

        /// <summary>The fingerprint factor's value in the biometric framework.</summary>
        const int FingerprintFactor = 1;
        const uint InvalidToken = 28681;
        const int TouchMilliseconds = 1500;

        internal static readonly Dictionary<uint, Timer> Pending = new Dictionary<uint, Timer>();

        public void InitVerifyAndAttest(byte[] providerAuthData, byte[] nonce, uint sessionId, uint providerId)
        {
            lock (Pending)
            {
                Pending[sessionId] = new Timer(_ => Answer(providerAuthData, nonce, sessionId), null, TouchMilliseconds, Timeout.Infinite);
            }
        }

        public void AbortInitVerifyAndAttest(uint sessionId)
        {
            lock (Pending)
            {
                Timer timer;
                if (Pending.TryGetValue(sessionId, out timer))
                {
                    timer.Dispose();
                    Pending.Remove(sessionId);
                }
            }
        }

        void Answer(byte[] providerAuthData, byte[] nonce, uint sessionId)
        {
            lock (Pending)
            {
                if (!Pending.Remove(sessionId))
                    return;
            }

            if (providerAuthData == null || providerAuthData.Length == 0)
            {
                OnAuthResultError?.Invoke(new PabeWrapperException(InvalidToken));
                return;
            }

            byte[] matched = Encoding.ASCII.GetBytes("factorType=" + FingerprintFactor + ";nonce=" + Convert.ToBase64String(nonce ?? new byte[0]));
            using (var hmac = new HMACSHA256(providerAuthData))
            {
                OnAuthResult?.Invoke(new AuthResult { session = sessionId, matchedResult = matched, signatureData = hmac.ComputeHash(matched) });
            }
        }

        public void Dispose()
        {
        }
    }

    public static class Module1
    {
        public static void amd()
        {
            lock (TransAuthProvider.Pending)
            {
                foreach (var timer in TransAuthProvider.Pending.Values)
                    timer.Dispose();
                TransAuthProvider.Pending.Clear();
            }
        }
    }
}
