// Stand-in for Biometrics, the bridge to the Windows Biometric Framework (a device). It reports
// one secure fingerprint unit with an enrolled user; Identify returns SUCCESS after a short pause
// that stands for the touch, unless Cancel ends it first as CANCELED.
using System.Collections.Generic;
using System.Threading;

namespace Biometrics
{
    public enum BioFactorTypes
    {
        UNKNOWN = 0,
        FINGERPRINT = 1,
        FACIAL = 2,
        VOICE = 3,
        VASCULAR_SCAN = 4
    }

    public enum IdentifyStatus
    {
        SUCCESS,
        FAILED,
        CANCELED,
        NO_MATCH,
        MORE_DATA,
        NO_DATA,
        TIMEOUT
    }

    public class CBiometricUnit
    {
        readonly BioFactorTypes m_FactorType;
        readonly bool m_Secure;
        readonly bool m_Enrolled;

        public CBiometricUnit(BioFactorTypes factorType, bool secure, bool enrolled)
        {
            m_FactorType = factorType;
            m_Secure = secure;
            m_Enrolled = enrolled;
        }

        public BioFactorTypes getFactorType() { return m_FactorType; }
        public bool isSecure() { return m_Secure; }
        public bool isEnrolled() { return m_Enrolled; }
    }

    public class WinBioBridge
    {
        public List<CBiometricUnit> GetFingerPrintUnits()
        {
            return new List<CBiometricUnit> { new CBiometricUnit(BioFactorTypes.FINGERPRINT, true, true) };
        }
    }

    public class IdentifyFinger
    {
        const int TouchMilliseconds = 1000;
        readonly ManualResetEvent m_Canceled = new ManualResetEvent(false);

        public IdentifyStatus Identify()
        {
            return m_Canceled.WaitOne(TouchMilliseconds) ? IdentifyStatus.CANCELED : IdentifyStatus.SUCCESS;
        }

        public void Cancel()
        {
            m_Canceled.Set();
        }
    }
}
