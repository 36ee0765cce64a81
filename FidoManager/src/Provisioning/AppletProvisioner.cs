/*
 * Makes sure the FIDO applet has sealed data that the applet itself accepts, and publishes it in
 * the static BlobData. StartAsync clears BlobData and tries the blob file first; it provisions
 * afresh only when the file is missing, unreadable or empty, or when VerifySealedData rejects it.
 * Provisioning uses one applet session for the whole exchange: S1 is posted for S2, S2 becomes M3,
 * M3 is posted for M4, and M4 becomes the sealed data. The backend session id returned by the
 * first post is carried in the same SigmaInfo into the second post.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FidoManager.Uaf;
using log4net;
using Newtonsoft.Json;

namespace FidoManager.Provisioning
{
    /// <summary>
    /// Provisions the FIDO applet with the backend, the FIDO counterpart of ProviderManager's
    /// AppletProvisioner: a kept blob that the applet verifies is used as it is, otherwise the
    /// SIGMA exchange (S1, S2, M3, M4) is run and the applet's sealed data is written to the blob
    /// file. BlobData is set only from sealed data that the applet accepts.
    /// </summary>
    public class AppletProvisioner
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AppletProvisioner));
        public static readonly string BlobFileName = "FidoProvision.blob";
        private readonly string m_RestEndPoint;

        /// <summary>
        /// Static, so all instances share one value; each StartAsync run clears it first, so
        /// readers see null while a run is in progress or after a failed one.
        /// </summary>
        public static FidoBlob BlobData { get; private set; }

        public event ProvisioningCompleteHandler OnProvisioningComplete;

        public AppletProvisioner(string endpoint)
        {
            m_RestEndPoint = endpoint;
        }

        /// <summary>
        /// Runs in the background; the task's result and the event tell whether BlobData is set.
        /// </summary>
        public Task<bool> StartAsync()
        {
            return Task.Run(async () =>
            {
                bool isSuccess = false;
                BlobData = null;
                try
                {
                    // The || short-circuits, so ProvisionAsync runs only when the kept blob is
                    // missing or refused; an exception from either path ends the run with false.
                    isSuccess = ReadProvisionBlob() || await ProvisionAsync();
                }
                catch (Exception ex)
                {
                    m_Log.Error("Exception caught by AppletProvisioner", ex);
                }

                // Raised on the worker thread for success and failure alike, after any exception
                // has been logged.
                if (OnProvisioningComplete != null)
                    OnProvisioningComplete(isSuccess);
                return isSuccess;
            });
        }

        private static string BlobPath
        {
            // ProgramDataDirectory ends with a backslash, so plain concatenation gives the full
            // file path.
            get { return Constants.ProgramDataDirectory + BlobFileName; }
        }

        private bool ReadProvisionBlob()
        {
            if (!File.Exists(BlobPath))
            {
                m_Log.Info("FIDO applet blob is not available");
                return false;
            }

            FidoBlob blob;
            try
            {
                // A malformed file throws here and leads to provisioning again rather than failing
                // the run.
                blob = JsonConvert.DeserializeObject<FidoBlob>(File.ReadAllText(BlobPath));
            }
            catch (Exception ex)
            {
                m_Log.Error("FIDO applet blob could not be read, provisioning again", ex);
                return false;
            }

            // The checks are ordered so that FromBase64UrlString never sees a null or empty
            // string; a file containing just the JSON null deserializes to a null blob and also
            // falls through.
            if (blob == null || string.IsNullOrEmpty(blob.SealedData) || !IsSealedDataValid(blob.SealedData.FromBase64UrlString()))
            {
                m_Log.Warn("FIDO applet refused the kept blob, provisioning again");
                return false;
            }

            BlobData = blob;
            m_Log.Debug("FIDO applet blob verified");
            return true;
        }

        private static bool IsSealedDataValid(byte[] sealedData)
        {
            // Init runs before every session open; a failed init or a zero session handle counts
            // as a refusal, not as an exception.
            if (!FidoAppletWrapper.FidoAppletInit())
            {
                m_Log.Error("Applet init has FAILED");
                return false;
            }

            IntPtr session = FidoAppletWrapper.FidoAppletOpenSession();
            if (session == IntPtr.Zero)
                return false;
            try
            {
                // A status of 0 means the applet accepts the data; the session is closed whatever
                // the result.
                return FidoAppletWrapper.VerifySealedData(session, sealedData) == 0;
            }
            finally
            {
                FidoAppletWrapper.FidoAppletCloseSession(session);
            }
        }

        private async Task<bool> ProvisionAsync()
        {
            // EPID provisioning must return 0 before a SIGMA session is opened.
            if (!FidoAppletWrapper.FidoAppletInit() || FidoAppletWrapper.ProvisionEpid() != 0)
            {
                m_Log.Error("Applet init or Provision Epid FAILED - Can't Proceed.");
                return false;
            }

            IntPtr session = FidoAppletWrapper.FidoAppletOpenSession();
            if (session == IntPtr.Zero)
            {
                m_Log.Error("Session Handle for FIDO Applet FAILED");
                return false;
            }

            try
            {
                byte[] s1 = FidoAppletWrapper.GetS1(session);
                // sessionstate 1 marks the S1 step; sessionid is still null here, and the
                // backend's reply fills it in for the M3 post.
                var sigma = new SigmaInfo { sessionstate = 1, data = s1 == null ? null : Convert.ToBase64String(s1) };
                // A null S1 skips the post, and the resulting null S2 still goes to
                // ProcessS2GetM3; only a null M3 stops the exchange.
                byte[] s2 = s1 == null ? null : await PostDataToBackEnd(sigma);
                byte[] m3 = FidoAppletWrapper.ProcessS2GetM3(session, s2);
                if (m3 == null)
                {
                    m_Log.Error("FIDO provisioning FAILED before M3");
                    return false;
                }

                // The same SigmaInfo is reused so the sessionid from the S1 reply travels with M3;
                // state 3 marks that step.
                sigma.sessionstate = 3;
                sigma.data = Convert.ToBase64String(m3);
                // A failed post passes null to ProcessM4ReturnSealedData; whatever comes back is
                // still verified in the open session before it is kept.
                byte[] sealedData = FidoAppletWrapper.ProcessM4ReturnSealedData(session, await PostDataToBackEnd(sigma));
                if (sealedData == null || FidoAppletWrapper.VerifySealedData(session, sealedData) != 0)
                {
                    m_Log.Error("FIDO provisioning FAILED to get good Sealed Data");
                    return false;
                }

                var blob = new FidoBlob { SealedData = sealedData.ToBase64UrlString() };
                // Creates the folder if it is missing; WriteAllText replaces any earlier blob
                // file.
                Directory.CreateDirectory(Constants.ProgramDataDirectory);
                File.WriteAllText(BlobPath, JsonConvert.SerializeObject(blob));
                // Set only after the file is written, so a write failure throws into StartAsync's
                // catch and leaves BlobData null.
                BlobData = blob;
                m_Log.Info("FIDO applet provisioning is complete");
                return true;
            }
            finally
            {
                // Once the open succeeds, the session is closed on every exit path, including
                // early returns and exceptions.
                FidoAppletWrapper.FidoAppletCloseSession(session);
            }
        }

        /// <summary>
        /// Posts one SIGMA step and returns the backend's data, or null on any failure; the
        /// backend's session id is kept in sigma for the next step.
        /// </summary>
        private async Task<byte[]> PostDataToBackEnd(SigmaInfo sigma)
        {
            try
            {
                // A new client for each SIGMA step, disposed when the step ends.
                using (var client = new HttpClient())
                {
                    var content = new StringContent(JsonConvert.SerializeObject(sigma), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(new Uri(m_RestEndPoint), content);
                    if (!response.IsSuccessStatusCode)
                    {
                        m_Log.Info("The Http Call did not succeed " + response.StatusCode);
                        return null;
                    }

                    // The reply's data is decoded as standard base64, not the base64url of the
                    // blob file; a missing or malformed reply throws, and the catch turns that
                    // into null.
                    var reply = JsonConvert.DeserializeObject<SigmaInfo>(await response.Content.ReadAsStringAsync());
                    sigma.sessionid = reply.sessionid;
                    return Convert.FromBase64String(reply.data);
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Backend post failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Property names are lower case because they serve directly as the JSON field names sent
        /// to and read from the backend.
        /// </summary>
        private class SigmaInfo
        {
            public string sessionid { get; set; }
            public int sessionstate { get; set; }
            public string data { get; set; }
        }

        /// <summary>
        /// Serialized as the whole content of the blob file.
        /// </summary>
        public class FidoBlob
        {
            /// <summary>The applet's sealed data, base64url.</summary>
            public string SealedData { get; set; }
        }
    }
}
