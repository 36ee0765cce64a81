/*
 * Disposal for a factor provider that wraps an ex instance: Dispose(true) closes the session
 * first, then disposes the wrapped instance.
 */
using System;
using System.Runtime.ExceptionServices;
using Intel.Pabe.Factor;

namespace BCAXInterface
{
    public partial class FidoProvider: IFactorProvider, IDisposable
    {
        private readonly ex m_FidoProvider;
        private bool m_Disposed;

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    OnCloseSession();
                }
                finally
                {
                    // Runs in finally so the wrapped instance is released even when OnCloseSession
                    // throws.
                    m_FidoProvider.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Skips the finalizer, since explicit disposal already did the cleanup.
            GC.SuppressFinalize(this);
        }
    }
}
