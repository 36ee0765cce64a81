/*
 * Links the payment applet wrapper to the default trans-auth provider for one verification.
 * InitiateAuthVerification initializes the applet, opens a session, fetches a nonce and starts the
 * provider's verify-and-attest. The provider answers later through a result or error callback. On
 * a result, the open applet session is asked for an assertion and OnBiometricDataAvailable is
 * raised. The applet session handle is shared by the result, error and cancel paths, and each path
 * closes it if it is still open. The result and error handlers are attached only in the
 * constructor and detached after the first callback or a cancel, so each instance serves a single
 * verification.
 */
using BCAXInterface;
using log4net;
using System;
using System.Linq;
using System.Text;

namespace ProviderManager
{
    internal class BiometricAuthMediator : IDisposable
    {
        /// <summary>
        /// Static: the first instance creates it, and all later instances share it; each instance
        /// still takes its own default provider from it.
        /// </summary>
        static FactorManager m_FactorManager;
        private TransAuthProvider m_AuthProvider;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(BiometricAuthMediator));
        /// <summary>
        /// Zero means no session is open; each closing path checks this before closing.
        /// </summary>
        private IntPtr m_AppletSessionHandle = IntPtr.Zero;
        readonly IntPtr INVALID_SESSION = IntPtr.Zero;
        public event BiometricDataHandler OnBiometricDataAvailable;
        /// <summary>
        /// Recorded only after InitVerifyAndAttest returns, and passed back to listeners from the
        /// result and error handlers.
        /// </summary>
        private UInt32 m_SessionId;

        public BiometricAuthMediator()
        {
            if (m_FactorManager == null)
            {
                m_FactorManager = new FactorManager();
                m_Log.Debug("BCA Factor Manager Created");
            }
            // The handlers are attached here, not per verification, so after one callback or a
            // cancel detaches them, this instance hears no further provider results.
            m_AuthProvider = m_FactorManager.GetDefaultTransAuthProvider();
            m_AuthProvider.OnAuthResult += AuthProvider_OnAuthResult;
            m_AuthProvider.OnAuthResultError += AuthProvider_OnAuthResultError;
        }

        /// <summary>
        /// Read in AuthProvider_OnAuthResult when requesting the assertion, so these must be set
        /// before the result arrives; a null ProviderChallenge makes the ASCII encoding throw,
        /// which is logged, and no event is raised.
        /// </summary>
        public byte[] ProviderCert
        {
            get; set;
        }

        public string ProviderChallenge
        {
            get; set;
        }

        public byte[] AppletSealedData
        {
            get; set;
        }

        /// <summary>
        /// Each failed step (init returning false, zero handle, null nonce, exceptions) is only
        /// logged and returns without raising an event; a session opened before a failed nonce
        /// stays open until a later callback or CancelIVA closes it.
        /// </summary>
        public void InitiateAuthVerification(UInt32 sessionId, UInt32 providerId, Byte[] providerAuthData)
        {
            try
            {
                if (!PaymentAppletWrapper.PaymentAppletInit())
                {
                    m_Log.Warn("Applet init has FAILED");
                    return;
                }

                m_Log.DebugFormat("Open a session for sessionID: {0}", sessionId);
                m_AppletSessionHandle = PaymentAppletWrapper.PaymentAppletOpenSession();
                if (m_AppletSessionHandle == INVALID_SESSION)
                {
                    m_Log.Warn("Could not get the Applet Session Handle - Can't Proceed with IVA ");
                    return;
                }

                m_Log.Debug("Payment Applet Session Handle successful. Now try get the Nonce");
                byte[] nonce = PaymentAppletWrapper.GetNonce(m_AppletSessionHandle);
                if (nonce != null)
                {
                    m_Log.DebugFormat("Got the Nonce - Begin InitVerifyAndAttest: SessionID: {0}", sessionId);
                    // The nonce from this applet session is passed to the provider along with the
                    // caller's auth data and ids.
                    m_AuthProvider.InitVerifyAndAttest(providerAuthData, nonce, sessionId, providerId);
                    // Set after the call, so if InitVerifyAndAttest throws, m_SessionId keeps its
                    // previous value.
                    m_SessionId = sessionId;
                }
                else
                {
                    m_Log.Warn("Get Nonce failed- Can't Initiate IVA");
                }
            }
            catch (PabeWrapperException ex)
            {
                m_Log.Error("IVA failure with Exception", ex);
            }
            catch (Exception ex)
            {
                m_Log.Error("Unexpected Exception: ", ex);
            }
        }

        private void AuthProvider_OnAuthResult(AuthResult result)
        {
            try
            {
                m_Log.Debug(string.Format("SgxProvider Called us back with AuthResult with SessionId {0}", result.session));
                byte[] assertionData = null;
                // When matched result or signature is missing, listeners still get notified, with
                // null assertion data.
                if (result != null && result.matchedResult != null && result.signatureData != null)
                {
                    m_Log.Debug("Let's go & get the Assertion from PaymentApplet");
                    assertionData = PaymentAppletWrapper.GetAssertion(m_AppletSessionHandle, result.matchedResult, result.signatureData, ProviderCert, Encoding.ASCII.GetBytes(ProviderChallenge), AppletSealedData);
                }
                else
                {
                    m_Log.Warn("Did not get the expected AuthResult!");
                }

                if (OnBiometricDataAvailable != null)
                {
                    // The token flag is false here; only the error handler can set it.
                    OnBiometricDataAvailable(m_SessionId, assertionData, false);
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Exception occured! ", ex);
            }
            finally
            {
                // The handle is reset once closed, so a later CancelIVA on this instance does not
                // close it again.
                if (m_AppletSessionHandle != INVALID_SESSION)
                {
                    PaymentAppletWrapper.PaymentAppletCloseSession(m_AppletSessionHandle);
                    m_AppletSessionHandle = INVALID_SESSION;
                }

                m_AuthProvider.OnAuthResult -= AuthProvider_OnAuthResult;
                m_AuthProvider.OnAuthResultError -= AuthProvider_OnAuthResultError;
            }
        }

        /// <summary>
        /// Reports failure to listeners as null assertion data, using the flag to separate a token
        /// problem from other errors.
        /// </summary>
        private void AuthProvider_OnAuthResultError(PabeWrapperException error)
        {
            try
            {
                m_Log.Warn("AuthResult exception: " + error.ToString());

                if (OnBiometricDataAvailable != null)
                {
                    // Only provider error code 28681 sets the flag; BiometricDataManager then asks
                    // for reprovisioning instead of reporting Timeout.
                    bool isTokenException = error.GetError() == 28681u;
                    OnBiometricDataAvailable(m_SessionId, null, isTokenException);
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Fault handling Auth Error", ex);
            }
            finally
            {
                if (m_AppletSessionHandle != INVALID_SESSION)
                {
                    PaymentAppletWrapper.PaymentAppletCloseSession(m_AppletSessionHandle);
                    m_AppletSessionHandle = INVALID_SESSION;
                }

                m_AuthProvider.OnAuthResult -= AuthProvider_OnAuthResult;
                m_AuthProvider.OnAuthResultError -= AuthProvider_OnAuthResultError;
            }
        }

        /// <summary>
        /// The handlers are detached first so a late provider result cannot also notify listeners;
        /// then the provider's verification for this id is aborted.
        /// </summary>
        public void CancelIVA(UInt32 sessionId, bool isUserInitiated = true, bool tryAgain = false)
        {
            try
            {
                m_AuthProvider.OnAuthResult -= AuthProvider_OnAuthResult;
                m_AuthProvider.OnAuthResultError -= AuthProvider_OnAuthResultError;

                m_Log.DebugFormat("Iniatiating AbortIVA for sessionID: {0}", sessionId);
                m_AuthProvider.AbortInitVerifyAndAttest(sessionId);

                // With tryAgain set, no notice is raised. Otherwise listeners get a one-byte array
                // holding 1 for user-initiated or 2 otherwise, which BiometricDataManager
                // recognizes by its length.
                if (OnBiometricDataAvailable != null && !tryAgain)
                {
                    byte[] cancelData = new byte[1];
                    if (isUserInitiated)
                    {
                        cancelData[0] = 1;
                    }
                    else
                    {
                        cancelData[0] = 2;
                    }
                    OnBiometricDataAvailable(sessionId, cancelData, false);
                }
            }
            catch (Exception ex)
            {
                m_Log.DebugFormat("Exception Canceling sessionID: {0}", sessionId);
                m_Log.Error("Unexpected Exception: ", ex);
            }
            finally
            {
                // Runs even if the abort throws, so the applet session is still closed.
                if (m_AppletSessionHandle != INVALID_SESSION)
                {
                    PaymentAppletWrapper.PaymentAppletCloseSession(m_AppletSessionHandle);
                    m_AppletSessionHandle = INVALID_SESSION;
                }
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            m_Log.Debug("TAP is being disposed.");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes and clears the provider, so a second Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_AuthProvider != null)
                {
                    this.m_AuthProvider.Dispose();
                    this.m_AuthProvider = null;
                    m_Log.Debug("TAP has been disposed.");
                }
            }
        }
        #endregion
    }
}
