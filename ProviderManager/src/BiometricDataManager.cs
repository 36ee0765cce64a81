/*
 * Drives one biometric payment authorization. RequestMatch creates a BiometricAuthMediator, starts
 * its verification under a random session id, and launches a fingerprint identify on a background
 * task. The two halves update Status independently. The mediator callback sets Success, Cancel,
 * Error or Timeout and stores AssertionData. The identify task sets TryAgain, Failure or Timeout,
 * and leaves Status unchanged on success, no match or cancel. Status starts as Waiting, so callers
 * poll it. Cancel stops both halves. GetBioInfo and IsBioFactorSupported share the cached list of
 * fingerprint units.
 */
using Biometrics;
using BCAXInterface;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ProviderManager
{
    internal class BiometricDataManager : IDisposable
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(BiometricDataManager));
        /// <summary>
        /// Waiting is the constructor's value; the others come from the mediator callback or the
        /// identify task.
        /// </summary>
        public enum MatchStatus
        {
            Success,
            Failure,
            Timeout,
            Error,
            Waiting,
            TryAgain,
            Cancel
        }

        public BiometricAuthMediator BioData
        {
            get; set;
        }

        public uint SessionId
        {
            get; private set;
        }

        public byte[] AssertionData
        {
            get; private set;
        }

        public MatchStatus Status
        {
            get; private set;
        }

        /// <summary>
        /// Local clock time when this manager was constructed.
        /// </summary>
        public DateTime StartedAt
        {
            get; private set;
        }

        /// <summary>
        /// Written by the identify task and read by CancelWBFMatch, which can run on another
        /// thread.
        /// </summary>
        private IdentifyFinger m_IdFinger;
        public event EventHandler RaiseSgxProvisioning;
        /// <summary>
        /// GetBioInfo always reloads it; IsBioFactorSupported loads it only while it is still null.
        /// </summary>
        private List<Biometrics.CBiometricUnit> m_BiometricUnits;

        public BiometricDataManager()
        {
            Status = MatchStatus.Waiting;
            StartedAt = DateTime.Now;
            FactorType = Biometrics.BioFactorTypes.UNKNOWN;
        }

        /// <summary>
        /// Retrieves Biometric Auth Data using WBF SDK for generating assertion.
        /// </summary>
        public string RequestMatch(UInt32 providerId, byte[] providerAuthData, byte[] providerCert, byte[] appletSealedData, string providerChallenge)
        {
            try
            {
                m_Log.Debug("Start a new  BiometricDataInitiator instance.");
                // A fresh mediator per request, so each request gets its own provider handlers and
                // applet session state.
                BioData = new BiometricAuthMediator();
                BioData.ProviderCert = providerCert;
                BioData.AppletSealedData = appletSealedData;
                BioData.ProviderChallenge = providerChallenge;
                // The handler detaches itself after its first call, so each request gets at most
                // one notice.
                BioData.OnBiometricDataAvailable += bioData_OnBiometricDataAvailable;

                /* Experimental to make a unique session ID in seconds */
                SessionId = Convert.ToUInt32(NextSecureInt(DateTime.Now.Second, int.MaxValue));

                m_Log.Debug("Initiate Biometric auth verification flow");
                // SessionId is set before this call and before the identify task starts, so both
                // use the same id.
                BioData.InitiateAuthVerification(SessionId, providerId, providerAuthData);
                
                // Runs in the background so the id is returned at once; failures inside
                // InitiateAuthVerification were only logged there and stop neither this task nor
                // the return.
                Task.Factory.StartNew(() => { GetWBFMatch(SessionId); });

                return SessionId.ToString();
            }
            catch (PabeWrapperException ex)
            {
                // On failure BioData is cleared and null is returned in place of a session id.
                m_Log.Error("BCA Initialization failure Exception:", ex);
                BioData = null;
                return null;
            }
            catch (Exception ex)
            {
                m_Log.Error("RequestMatch: Unexpected error: ", ex);
                BioData = null;
                return null;
            }
        }

        /// <summary>
        /// Returns a value in [minValue, maxValue) from four random bytes taken modulo the range.
        /// Example: minValue 30 gives range 2147483617; bytes reading as 4294967295 leave 61, so
        /// the result is 91. With minValue from the current second (0 to 59), the result is never
        /// negative, so Convert.ToUInt32 succeeds.
        /// </summary>
        private static int NextSecureInt(int minValue, int maxValue)
        {
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            uint range = (uint)(maxValue - minValue);
            return minValue + (int)(BitConverter.ToUInt32(buffer, 0) % range);
        }

        /// <summary>
        /// A one-byte array is the cancel notice from BiometricAuthMediator.CancelIVA. Longer data
        /// is the assertion. Null with the token flag triggers reprovisioning. Any other null stops
        /// the finger match and reports Timeout.
        /// </summary>
        private void bioData_OnBiometricDataAvailable(uint sessionId, byte[] assertionData, bool isTokenException)
        {
            if (assertionData != null)
            {
                if (assertionData.Length == 1)
                {
                    Status = MatchStatus.Cancel;
                    AssertionData = assertionData;
                }
                else
                {
                    m_Log.Debug("Got the Assertion from PaymentApplet: SessionID:" + sessionId);
                    AssertionData = assertionData;
                    Status = MatchStatus.Success;
                }
            }
            else if (isTokenException)
            {
                m_Log.Error("Invalid BCA-SgxBlob Token or Enclave: Initiating reprovisioning.");
                if (RaiseSgxProvisioning != null)
                {
                    // Raised with null event args; Status becomes Error only after the listeners
                    // return.
                    RaiseSgxProvisioning(this, null);
                }
                Status = MatchStatus.Error;
            }
            else
            {
                m_Log.Warn("Applet getAssertion failed");
                CancelWBFMatch();
                Status = MatchStatus.Timeout;
            }

            BioData.OnBiometricDataAvailable -= bioData_OnBiometricDataAvailable;
        }

        /// <summary>
        /// Runs the finger identification for the given session and updates the match status.
        /// </summary>
        private void GetWBFMatch(uint sessionID)
        {
            try
            {
                // Kept in a field so CancelWBFMatch on another thread can stop this Identify call,
                // which returns only with its final status.
                m_IdFinger = new IdentifyFinger();
                IdentifyStatus identifyStatus = IdentifyStatus.FAILED;
                m_Log.Debug("Calling Identify Finger");
                identifyStatus = m_IdFinger.Identify();
                // CANCELED, NO_MATCH and SUCCESS leave Status as it is, so a finger match alone
                // never sets Success; only the assertion callback does.
                switch (identifyStatus)
                {
                    case IdentifyStatus.CANCELED:
                        m_Log.Debug(string.Format("Biometric Match Canceled for sessionID : {0}", sessionID));
                        break;
                    case IdentifyStatus.NO_MATCH:
                        m_Log.Debug(string.Format("Biometric Match Failure (UNKNOWN_ID) for sessionID : {0}", sessionID));
                        break;
                    case IdentifyStatus.MORE_DATA:
                        m_Log.Warn(string.Format("Biometric Match More Data needed Try Again for sessionID : {0}", sessionID));
                        Status = MatchStatus.TryAgain;
                        break;
                    case IdentifyStatus.NO_DATA:
                        m_Log.Warn(string.Format("Biometric Match Failed (Internal Error) for sessionID : {0}", sessionID));
                        Status = MatchStatus.Failure;
                        break;
                    case IdentifyStatus.TIMEOUT:
                        m_Log.Warn(string.Format("Biometric Match Timeout for sessionID : {0}", sessionID));
                        Status = MatchStatus.Timeout;
                        break;
                    case IdentifyStatus.SUCCESS:
                        m_Log.DebugFormat("Biometric Match Success for sessionID : {0}",sessionID);
                        break;
                    default:
                        m_Log.Warn(string.Format("Biometric Match Failure for sessionID : {0}", sessionID));
                        Status = MatchStatus.Failure;
                        break;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("GetWBFMatch: Unexpected Error: ", ex);
            }
            finally
            {
                // Cleared so a later CancelWBFMatch finds nothing to cancel.
                if (m_IdFinger != null)
                {
                    m_IdFinger = null;
                }
            }
        }

        /// <summary>
        /// To cancel IVA and UI Factor match (finger) in parallel.
        /// </summary>
        public void Cancel(bool isUserInitiated = true, bool tryAgain = false)
        {
            // IVA is canceled first, so its cancel notice can set Status to Cancel before the
            // finger identify is stopped.
            CancelIVA(isUserInitiated, tryAgain);
            CancelWBFMatch();
        }

        /// <summary>
        /// To cancel IVA service.
        /// </summary>
        public void CancelIVA(bool isUserInitiated = true, bool tryAgain = false)
        {
            // Requires RequestMatch to have set BioData; SessionId is the id generated there.
            m_Log.DebugFormat("Canceling: SessionId {0}", SessionId);
            // With tryAgain set, no cancel notice fires, so Status stays unchanged for a retry.
            BioData.CancelIVA(SessionId, isUserInitiated, tryAgain);
        }

        /// <summary>
        /// To cancel WBF Factor match.
        /// </summary>
        private void CancelWBFMatch()
        {
            // Read once: the worker thread sets the field to null when the identify ends.
            IdentifyFinger idFinger = m_IdFinger;
            if (idFinger != null)
            {
                idFinger.Cancel();
            }

        }

        /// <summary>
        /// To get Biometric Units (Finger print) Info..
        /// </summary>
        public List<BioFactorInfo> GetBioInfo()
        {
            // Returned even after an exception, holding whatever entries were added before it.
            List<BioFactorInfo> bioFactorInfo = new List<BioFactorInfo>();
            try
            {
                WinBioBridge winBioBridge = new Biometrics.WinBioBridge();
                m_BiometricUnits = winBioBridge.GetFingerPrintUnits();
                if (m_BiometricUnits != null && m_BiometricUnits.Capacity > 0)
                {
                    foreach (Biometrics.CBiometricUnit unit in m_BiometricUnits)
                    {
                        // For each unit, isSecure becomes the supported flag, and isEnrolled fills
                        // both the enabled and the enrolled flags.
                        bioFactorInfo.Add(new BioFactorInfo(unit.getFactorType(), unit.isSecure(), unit.isEnrolled(), unit.isEnrolled()));
                    }
                }
                else
                {
                    //default
                    bioFactorInfo.Add(new BioFactorInfo(Biometrics.BioFactorTypes.FINGERPRINT));
                }
                // The facial, voice and vascular entries are always appended with every flag
                // false.
                bioFactorInfo.Add(new BioFactorInfo(Biometrics.BioFactorTypes.FACIAL));
                bioFactorInfo.Add(new BioFactorInfo(Biometrics.BioFactorTypes.VOICE));
                bioFactorInfo.Add(new BioFactorInfo(Biometrics.BioFactorTypes.VASCULAR_SCAN));
            }
            catch (Exception ex)
            {
                m_Log.Error("Exception in WinBioBridge : ", ex);
            }        
            return bioFactorInfo;
        }

        /// <summary>
        /// To verify if the factor type is supported.
        /// </summary>
        public bool IsBioFactorSupported(BioFactorTypes factorType)
        {
            m_Log.Debug("BioData FactorType is " + factorType);
            // Only FINGERPRINT can yield true; every other type returns false without loading any
            // units.
            if (factorType == BioFactorTypes.FINGERPRINT)
            {
                // Units are loaded only if GetBioInfo has not already cached them; if loading
                // throws, the method returns false.
                if (m_BiometricUnits == null)
                {
                    try
                    {
                        WinBioBridge winBioBridge = new Biometrics.WinBioBridge();
                        m_BiometricUnits = winBioBridge.GetFingerPrintUnits();
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Exception in WinBioBridge : ", ex);
                        return false;
                    }
                }
                
                if (m_BiometricUnits.Capacity == 0)
                    return false;
                // True as soon as any unit of the requested type reports isSecure.
                foreach (Biometrics.CBiometricUnit unit in m_BiometricUnits)
                {
                    if (unit.getFactorType() == factorType && unit.isSecure())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public BioFactorTypes FactorType
        {
            get; set;
        }

        /// <summary>
        /// To verify Assertion blob has the given type.
        /// When Payment app has multiple types of biometrics, need to verify webpage has called requestMatch for the same type.
        /// </summary>
        public bool IsValidAssertionBlob()
        {
            // Example: a FactorType whose numeric value is 3 gives the text factorType=3, which is
            // searched for as a substring of the ASCII-decoded blob. Requires AssertionData from a
            // successful callback and a FactorType set by the caller, since it starts as UNKNOWN.
            string expectedFactorType = "factorType=" + Convert.ToByte(FactorType);
            string assertionBlobData = Encoding.ASCII.GetString(AssertionData);
            return assertionBlobData.Contains(expectedFactorType);
        }

        #region IDisposable Support

        public void Dispose()
        {
            m_Log.Debug("BioData is being disposed.");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the mediator also disposes its provider.
                if (BioData != null)
                {
                    this.BioData.Dispose();
                    this.BioData = null;
                    m_Log.Debug("BioData has been disposed.");
                }
            }
        }
        #endregion
    }
}
