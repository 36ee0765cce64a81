/*
 * Connects the Mediator's events to BiometricDataManager sessions. Start creates the provisioner
 * and subscribes the four handlers before connecting to ITA; Stop disconnects, unsubscribes, and
 * cancels a match that is still waiting. RequestMatch checks the URL and factor, refuses while
 * another match is live, reads the provider blob and the applet's sealed data, and stores the
 * started manager. GetAssertion polls that manager until it stops waiting or 20 seconds pass, maps
 * its status to a result or an exception, and always removes and disposes it. Every access to
 * m_Sessions locks the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Web.Script.Serialization;
using Biometrics;
using log4net;
using ProviderManager.BelriRixCS;

namespace ProviderManager
{
    /// <summary>
    /// Runs the payment provider: provisions the payment applet, answers the Mediator's device
    /// info, request match, get assertion and cancel requests, and connects the Mediator to the
    /// host. One match may wait at a time; each is kept under its session id until its assertion
    /// is fetched.
    /// </summary>
    public class BelriRixOrchestrator
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(BelriRixOrchestrator));
        /// <summary>
        /// A match counts as waiting only within 20 seconds of its StartedAt; after that IsWaiting
        /// is false even if the manager still reports Waiting.
        /// </summary>
        private static readonly TimeSpan AssertionTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// GetAssertion rechecks every 100 ms, so it returns about one interval at most after the
        /// match leaves Waiting or the 20 seconds run out.
        /// </summary>
        private const int AssertionPollInterval = 100;     // in milliseconds

        private readonly string m_ProvisioningEndPoint;
        private AppletProvisioner m_AppletProvisioner;
        /// <summary>
        /// Keyed by each manager's uint SessionId; entries are removed only by GetAssertion, so a
        /// match whose assertion is never fetched stays here.
        /// </summary>
        private readonly Dictionary<uint, BiometricDataManager> m_Sessions = new Dictionary<uint, BiometricDataManager>();

        public BelriRixOrchestrator(string provisioningEndPoint)
        {
            m_ProvisioningEndPoint = provisioningEndPoint;
        }

        public static bool IsNetworkAlive()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public void Start()
        {
            m_AppletProvisioner = new AppletProvisioner(m_ProvisioningEndPoint);

            Mediator mediator = Mediator.GetInstance();
            mediator.OnGetDeviceInfoRequest += GetDeviceInfo;
            mediator.OnRequestMatchRequest += RequestMatch;
            mediator.OnGetAssertionRequest += GetAssertion;
            mediator.OnCancelRequest += Cancel;
            // Connecting after the handlers are attached means a request that arrives right after
            // the connection already finds them.
            mediator.ConnectWithITA();
        }

        public void Stop()
        {
            Mediator mediator = Mediator.GetInstance();
            mediator.DisconnectITA();
            mediator.OnGetDeviceInfoRequest -= GetDeviceInfo;
            mediator.OnRequestMatchRequest -= RequestMatch;
            mediator.OnGetAssertionRequest -= GetAssertion;
            mediator.OnCancelRequest -= Cancel;
            // 0 selects the first match that is still waiting, so a match in progress is cancelled
            // on shutdown; its entry stays in m_Sessions.
            Cancel(0);
        }

        private DeviceCapsData GetDeviceInfo()
        {
            // Null until the provisioner has a blob; the Mediator then gets no device info.
            AppletProvisioner.AppletProviderData blob = m_AppletProvisioner.AppletBlob;
            if (blob == null)
            {
                m_Log.Info("Device info requested while the applet is not provisioned");
                return null;
            }

            int securityLevel;
            // A missing or non-numeric SecurityInfo leaves securityLevel at 0: "high" gives 0,
            // while "3" gives 3.
            int.TryParse(blob.SecurityInfo, out securityLevel);
            // The BiometricDataManager created here serves only to read bio info; it is not kept
            // in m_Sessions.
            return new DeviceCapsData
            {
                bioInfos = new BiometricDataManager().GetBioInfo(),
                deviceInfo = blob.DeviceInfo,
                reserved = blob.ReservedInfo,
                securityLevel = securityLevel
            };
        }

        private RequestStatusCode RequestMatch(RequestMatchData data, out string sessionId)
        {
            // Assigned first because an out parameter needs a value on every return path,
            // including the early errors.
            sessionId = string.Empty;

            Uri webUrl;
            // Only absolute URLs pass: a relative path such as /pay gives InvalidWebOrigin.
            if (!Uri.TryCreate(data.WebUrl, UriKind.Absolute, out webUrl))
                return RequestStatusCode.InvalidWebOrigin;

            // The factor is checked before the lock is taken, so invalid requests never wait on
            // it.
            var manager = new BiometricDataManager { FactorType = data.factorType };
            if (!manager.IsBioFactorSupported(data.factorType))
                return RequestStatusCode.InvalidFactorType;

            lock (m_Sessions)
            {
                // Only live waits conflict: a manager past its 20-second limit, or one that has
                // finished but whose assertion is not yet fetched, doesn't block a new match.
                if (m_Sessions.Values.Any(IsWaiting))
                    return RequestStatusCode.Conflict;

                // Read inside the lock on every request, so a replaced provider blob file takes
                // effect on the next match.
                ProviderBlob provider = ReadProviderBlob();
                if (m_AppletProvisioner.AppletBlob == null || provider == null)
                {
                    m_Log.Error("Request match while the applet or the provider is not provisioned");
                    return RequestStatusCode.UnknownError;
                }

                // AuthData and Certificate are decoded as standard base64; a malformed value
                // throws FormatException out of this handler, and the lock is released as the
                // exception leaves it.
                string session = manager.RequestMatch(provider.ProviderId, Convert.FromBase64String(provider.AuthData),
                    Convert.FromBase64String(provider.Certificate), m_AppletProvisioner.SealedData, data.Challenge);
                if (string.IsNullOrEmpty(session))
                    return RequestStatusCode.UnknownError;

                // Keyed by manager.SessionId, the uint that GetAssertion and Cancel look up; the
                // string handed back to the caller is the one RequestMatch returned.
                m_Sessions[manager.SessionId] = manager;
                sessionId = session;
            }
            return RequestStatusCode.Success;
        }

        private byte[] GetAssertion(uint sessionId)
        {
            BiometricDataManager manager;
            lock (m_Sessions)
            {
                // An unknown id, including one whose assertion was already fetched, throws instead
                // of returning empty data.
                if (!m_Sessions.TryGetValue(sessionId, out manager))
                    throw new InvalidAssertionException("Unknown session " + sessionId);
            }

            try
            {
                // Polled outside the lock, so RequestMatch and Cancel aren't blocked while this
                // thread sleeps.
                while (IsWaiting(manager))
                    Thread.Sleep(AssertionPollInterval);

                // Status is read after the wait, so Waiting here means the 20 seconds ran out;
                // that match is cancelled and reported as Timeout.
                switch (manager.Status)
                {
                    case BiometricDataManager.MatchStatus.Success:
                        if (manager.IsValidAssertionBlob())
                            return manager.AssertionData;
                        throw new InvalidAssertionException("Assertion does not name the requested factor");
                    case BiometricDataManager.MatchStatus.Cancel:
                        // A cancelled match still returns whatever AssertionData the manager
                        // holds.
                        return manager.AssertionData;
                    case BiometricDataManager.MatchStatus.TryAgain:
                        // A one-byte array holding the ProviderStatus.TryAgain value, in place of
                        // an assertion.
                        return new byte[] { (byte)ProviderStatus.TryAgain };
                    case BiometricDataManager.MatchStatus.Waiting:
                        manager.Cancel(false);
                        throw new AssertionTimeoutException("No assertion in time", BiometricDataManager.MatchStatus.Timeout);
                    default:
                        // Any other status surfaces as an AssertionTimeoutException that carries
                        // that status.
                        throw new AssertionTimeoutException("No assertion", manager.Status);
                }
            }
            finally
            {
                // Every outcome, returned or thrown, drops the session and disposes its manager,
                // so an assertion can be fetched only once.
                lock (m_Sessions)
                    m_Sessions.Remove(sessionId);
                manager.Dispose();
            }
        }

        private void Cancel(uint sessionId)
        {
            BiometricDataManager manager;
            lock (m_Sessions)
            {
                // 0 names no particular session: the first match still waiting is chosen, and with
                // none waiting nothing happens.
                if (sessionId == 0)
                    manager = m_Sessions.Values.FirstOrDefault(IsWaiting);
                else
                    m_Sessions.TryGetValue(sessionId, out manager);
            }

            // Rechecked outside the lock; with an explicit id, a match past its 20 seconds that
            // still reports Waiting is cancelled too.
            if (manager != null && manager.Status == BiometricDataManager.MatchStatus.Waiting)
                manager.Cancel();
        }

        private static bool IsWaiting(BiometricDataManager manager)
        {
            // A match started 25 seconds ago that still reports Waiting gives false, since 25
            // seconds is not below the 20-second limit.
            return manager.Status == BiometricDataManager.MatchStatus.Waiting && DateTime.Now - manager.StartedAt < AssertionTimeout;
        }

        private static ProviderBlob ReadProviderBlob()
        {
            try
            {
                // The directory and file name are joined without a separator, so BlobDirectory
                // must end with one.
                string path = ModuleConstants.BlobDirectory + ModuleConstants.SgxBlobFileName;
                // A missing file gives null without logging; an unreadable or malformed one is
                // logged and also gives null, which RequestMatch reports as UnknownError.
                return File.Exists(path) ? new JavaScriptSerializer().Deserialize<ProviderBlob>(File.ReadAllText(path)) : null;
            }
            catch (Exception ex)
            {
                m_Log.Error("Provider blob is unreadable", ex);
                return null;
            }
        }

        /// <summary>
        /// The provider blob: the provider's id, its auth data and certificate in base64.
        /// </summary>
        private class ProviderBlob
        {
            public uint ProviderId { get; set; }
            public string AuthData { get; set; }
            public string Certificate { get; set; }
        }
    }
}
