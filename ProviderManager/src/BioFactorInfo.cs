/*
 * Holds one biometric factor's description: its type stored as an int, plus supported, enabled and
 * OS-enrolled flags that are false unless given.
 */
using Biometrics;

namespace ProviderManager
{
    public class BioFactorInfo
    {
        public BioFactorInfo(Biometrics.BioFactorTypes type, bool supported = false, bool enabled = false, bool enrolled = false)
        {
                // The enum is stored by its numeric value.
                this.factorType = (int)type;
                this.isSupported = supported;
                this.isEnabled = enabled;
                this.isOSEnrolled = enrolled;
        }

        public int factorType { get; set; }
        public bool isSupported { get; set; }
        public bool isEnabled { get; set; }
        public bool isOSEnrolled { get; set; }
    }
}
