/*
 * Carries the device capability data that GetBiometricCapsTransaction serializes to JSON; the
 * constructor creates bioInfos empty, so a new instance serializes an empty list rather than null.
 */
using log4net;
using System.Collections.Generic;
using Biometrics;

namespace ProviderManager.BelriRixCS
{
    public class DeviceCapsData
    {
        public DeviceCapsData()
        {
            bioInfos = new List<BioFactorInfo>();
        }

        public List<BioFactorInfo> bioInfos { get; set;}
        public string deviceInfo { get; set; }
        public string reserved { get; set; }
        public int securityLevel { get; set; }
    }

}
