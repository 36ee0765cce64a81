/*
 * Returns the exported private key blob of a persisted CNG ECDSA P-256 key with a fixed name,
 * creating the key on the first call and reopening it on later calls; on any exception it logs and
 * returns null.
 */
using System;
using System.Security.Cryptography;
using log4net;
using Microsoft.Win32;

namespace FidoManager.Asm
{
    class AsmToken
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AsmOrchestrator));

        public static byte[] GetToken()
        {
            byte[] hostKeyInfo = null;

            try
            {
                string keyName = "Intel FIDO AsmToken";
                CngKey keyPair;
                CngKeyCreationParameters keyCreationParams = new CngKeyCreationParameters
                {
                    ExportPolicy = CngExportPolicies.AllowPlaintextExport,
                };

                // Reopening the existing key returns the same key pair on every call. The creation
                // parameters apply only when the key is first made.
                if (CngKey.Exists(keyName))
                {
                    keyPair = CngKey.Open(keyName);
                }
                else
                {
                    keyPair = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, keyCreationParams);
                }

                m_Log.DebugFormat("Key UniqueName = {0}", keyPair.UniqueName);

                // The export relies on the AllowPlaintextExport policy set at creation; if the
                // export throws, the catches below log it and the method returns null.
                hostKeyInfo = keyPair.Export(CngKeyBlobFormat.EccPrivateBlob);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                m_Log.Error("Exception Getting Token", ex);
            }
            catch (System.Exception ex)
            {
                m_Log.Error("Exception Getting Token", ex);
            }

            return hostKeyInfo;
        }
    }
}
