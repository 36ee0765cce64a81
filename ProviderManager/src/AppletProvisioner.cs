/*
 * Keeps a sealed applet blob provisioned and current. The constructor starts a one-shot timer,
 * then on a background task tries to load the saved JSON blob, and starts provisioning if none
 * loads. Each time the timer fires it asks ProvisioningNeeded, which checks in turn for a missing
 * blob, the sealed data's integrity, the applet cert expiry and the issuer cert inside the sealed
 * data. Provisioning runs on a task as a four-step exchange (applet S1, backend S2, applet M3,
 * backend M4); the applet turns M4 into sealed data, which is saved as the blob file. A file
 * watcher, enabled only once the timer finds nothing to do, drops the cached blob and restarts
 * provisioning when that file is changed, deleted or renamed away; the timer, the watcher and the
 * task share the busy flag, the counters and the cached blob through plain fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.IO;
using System.Timers;
using log4net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;

namespace ProviderManager
{
    internal class AppletProvisioner
    {
        #region Private member variables

        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AppletProvisioner));
        /// <summary>
        /// Thirty days expressed in seconds: 60 * 60 * 24 * 30 = 2,592,000. Methods 1 and 2 compare
        /// it with the gap between the expiry and now, both counted in whole seconds.
        /// </summary>
        private const long AppletCertExpirationThreshold = 60 * 60 * 24 * 30;
        /// <summary>
        /// Unlike the applet threshold, this one is counted in days and applied with AddDays to the
        /// local clock in method 3.
        /// </summary>
        private const int IssuerCertExpirationThreshold = 30;   // in days
        private readonly string m_RestEndPoint;
        /// <summary>
        /// Set by the provisioning task when it starts and cleared in its finally block. While it
        /// is true, the timer only re-arms and makes no check.
        /// </summary>
        private bool m_IsBusyProvisioning = false;
        /// <summary>
        /// AutoReset is false, so the timer fires once per Start. Every branch of the elapse
        /// handler must call Start again, or checks stop for good.
        /// </summary>
        private System.Timers.Timer m_AppletProvisioningTimer;
        /// <summary>
        /// The intervals are 15,000 ms, 600,000 ms and 3,600,000 ms. Aggressive is used while
        /// provisioning is needed, normal once nothing is needed, and dormant for a single interval
        /// after the retry limit is hit.
        /// </summary>
        private const int ProvisioningTimerIntervalAggressive = 1000 * 15;              //  every 15 seconds until provisioned
        private const int ProvisioningTimerIntervalNormal = 1000 * 60 * 10;              //  every 10 minutes
        private const int ProvisioningTimerIntervalDormant = 1000 * 60 * 60;            //  every 1hr (after 3 failures)
        /// <summary>
        /// Compared with m_ProvisioningRetryCounter, which only failed backend posts raise. With a
        /// limit of 3, three failed exchanges make the next needed check wait one hour instead of
        /// 15 seconds.
        /// </summary>
        private const int ProvisioningTimerRetryLimit = 3;
        private FileSystemWatcher m_AppletBlobFileWatcher;
        /// <summary>
        /// Set to true once method 1 runs without an exception. The shown code never sets it back
        /// to false, so every later check uses method 2 on the stored CertExpInfo.
        /// </summary>
        private bool m_BlobIntegrityVerified = false;
        /// <summary>
        /// Counts normal-interval elapses that found nothing to do. ProvisioningNeeded reads it
        /// before it is incremented, and checks the issuer cert when it equals 5, 11, 17 and so on.
        /// That is every sixth normal elapse, about once an hour at 10 minutes each.
        /// </summary>
        private int m_ProvisioningTimerNormalScheduleElapses = 0;
        /// <summary>
        /// Raised only when the backend returns no S2 or no M4. It is reset when a check finds
        /// nothing to do or when the dormant interval is chosen.
        /// </summary>
        private int m_ProvisioningRetryCounter = 0;

        #endregion

        #region public properties

        /// <summary>
        /// Raw sealed bytes, loaded from the blob file's Value or returned by the applet during
        /// provisioning. They are passed to applet calls and parsed by method 3. RemoveCachedBlob
        /// leaves them in place.
        /// </summary>
        public byte[] SealedData { get; private set; }
        /// <summary>
        /// A null value means there is no usable blob, and ProvisioningNeeded then returns true at
        /// once. It is set only after a successful read or write of the blob file.
        /// </summary>
        public AppletProviderData AppletBlob { get; private set; }

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// The timer is started before the background task runs, so the first check comes 15
        /// seconds later whether or not the blob has loaded by then. The endpoint is the URI that
        /// PostDataToBackEnd posts to.
        /// </summary>
        public AppletProvisioner(string endpoint)
        {
            m_RestEndPoint = endpoint;

            m_AppletProvisioningTimer = new System.Timers.Timer();
            m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;
            m_AppletProvisioningTimer.AutoReset = false;
            m_AppletProvisioningTimer.Elapsed += new ElapsedEventHandler(AppletProvisioningTimer_Elapsed);
            m_AppletProvisioningTimer.Start();

            // The watcher setup and the blob read run on the thread pool, so the constructor
            // returns without file I/O. Exceptions here are only logged.
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        m_AppletBlobFileWatcher = new FileSystemWatcher();

                        // FileSystemWatcher needs an existing directory for Path, so the directory
                        // is created even before any blob has been written.
                        Directory.CreateDirectory(ModuleConstants.BlobDirectory);

                        m_AppletBlobFileWatcher.Path = ModuleConstants.BlobDirectory;
                        m_AppletBlobFileWatcher.NotifyFilter = NotifyFilters.FileName |
                                                               NotifyFilters.Size |
                                                               NotifyFilters.LastWrite |
                                                               NotifyFilters.CreationTime;
                        // The filter lets in any *.blob file; both handlers then narrow it to
                        // ModuleConstants.AppletBlobFileName.
                        m_AppletBlobFileWatcher.Filter = "*.blob";
                        // Events stay off until a timer check finds nothing to do. A blob written
                        // by provisioning before that point raises no change event.
                        m_AppletBlobFileWatcher.EnableRaisingEvents = false;
                        // Changed and Deleted share one handler that tests e.Name; Renamed has its
                        // own handler that tests the old name.
                        m_AppletBlobFileWatcher.Changed += new FileSystemEventHandler(FileWatcher_OnChanged);
                        m_AppletBlobFileWatcher.Deleted += new FileSystemEventHandler(FileWatcher_OnChanged);
                        m_AppletBlobFileWatcher.Renamed += new RenamedEventHandler(FileWatcher_OnRenamed);


                        // ReadProvisionBlob returns false for a missing file and for any read,
                        // parse or decode failure. Provisioning then starts at once instead of
                        // waiting for the timer.
                        if (!ReadProvisionBlob())
                        {
                            m_Log.Info("Applet blob is not available");
                            StartProvisioningAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Exception caught by AppletProvisioner", ex);
                    }

                });
        }
        #endregion

        #region Callback events

        /// <summary>
        /// Chooses one of three paths. While busy it only re-arms. When nothing is needed it
        /// settles on the normal interval and turns the watcher on. When provisioning is needed it
        /// turns the watcher off and either goes dormant or retries every 15 s. Example: three
        /// failed backend exchanges bring the counter to 3, so the next needed check sets the
        /// one-hour interval and resets the counter, and the check after that hour is back on the
        /// aggressive path.
        /// </summary>
        private void AppletProvisioningTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The interval is left unchanged here, so a running exchange is polled at whatever
            // rate started it, and no second exchange is launched alongside it.
            if (m_IsBusyProvisioning)
            {
                m_AppletProvisioningTimer.Start();
                m_Log.Debug(string.Format("Check for applet provisioning progress in {0} seconds", m_AppletProvisioningTimer.Interval/1000));
            }
            else if (!ProvisioningNeeded())
            {
                m_ProvisioningRetryCounter = 0;
                m_Log.Debug("Applet provisioning/reprovisioning not needed");
                // The first quiet elapse after aggressive or dormant timing switches to normal and
                // zeroes the count. Later quiet elapses increment it and feed the every-sixth
                // issuer check.
                if (m_AppletProvisioningTimer.Interval == ProvisioningTimerIntervalNormal)
                {
                    m_ProvisioningTimerNormalScheduleElapses++;
                }
                else
                {
                    m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalNormal;
                    m_ProvisioningTimerNormalScheduleElapses = 0;
                }
                m_AppletProvisioningTimer.Start();
                if (!m_AppletBlobFileWatcher.EnableRaisingEvents)
                {
                    m_Log.Debug("Applet blob file watcher will be watching from now on..!");
                    m_AppletBlobFileWatcher.EnableRaisingEvents = true;
                }
            }
            else
            {
                // The watcher is off while provisioning is needed, so deleting and rewriting the
                // blob during the exchange does not restart provisioning through the handlers.
                m_AppletBlobFileWatcher.EnableRaisingEvents = false;

                // Reaching the limit skips this elapse's provisioning attempt. Resetting the
                // counter lets the next needed check, one hour later, try again.
                if (m_ProvisioningRetryCounter >= ProvisioningTimerRetryLimit)
                {
                    m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalDormant;
                    m_Log.DebugFormat("Retry limit hit. Reset timer for {0} seconds", m_AppletProvisioningTimer.Interval/1000);
                    m_ProvisioningRetryCounter = 0;
                }
                else
                {
                    m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;

                    // When the network check fails, nothing is started and the aggressive timer
                    // simply checks again in 15 seconds.
                    if (BelriRixOrchestrator.IsNetworkAlive())
                    {
                        m_Log.Debug("Start applet provisioning");
                        StartProvisioningAsync();       //async call
                    }
                    else
                    {
                        m_Log.Debug(string.Format("Check for provisioning/reprovisioning in {0} seconds", m_AppletProvisioningTimer.Interval / 1000));
                    }
                }
                m_ProvisioningTimerNormalScheduleElapses = 0;
                m_AppletProvisioningTimer.Start();
            }
        }

        //This event is triggered when the applet blob file is changed or deleted -- we will start provisioning again.
        private void FileWatcher_OnChanged(Object source, FileSystemEventArgs e)
        {
            // Events for other *.blob files, or of other change kinds, fall through without any
            // action.
            if (e.ChangeType == WatcherChangeTypes.Changed || e.ChangeType == WatcherChangeTypes.Deleted)
            {
                if (e.Name == ModuleConstants.AppletBlobFileName)
                {
                    m_Log.Warn("AppletBlob file has been changed");

                    //Remove the in-memory blob for safety
                    RemoveCachedBlob();

                    //Stop the Provisioning Timer and re-start provisioning
                    m_AppletProvisioningTimer.Stop();
                    // StartProvisioningAsync returns after applet init and hands the exchange to a
                    // task, so the timer restart below follows straight away. With AppletBlob now
                    // null, each check keeps reporting a need until a new blob is written.
                    StartProvisioningAsync();

                    //Set up the timer to provision quickly and more
                    m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;
                    m_AppletProvisioningTimer.Start();

                    //Stop the File Watcher
                    m_AppletBlobFileWatcher.EnableRaisingEvents = false;
                }
            }
        }

        private void FileWatcher_OnRenamed(Object source, RenamedEventArgs e)
        {
            // Only renaming the blob away is matched, since the test is on OldName. Renaming
            // another file to the blob's name is not handled here.
            if (e.ChangeType == WatcherChangeTypes.Renamed && e.OldName == ModuleConstants.AppletBlobFileName)
            {
                m_Log.Warn("AppletBlob file has been changed");

                //Remove the in-memory blob for safety
                RemoveCachedBlob();

                //Stop the Provisioning Timer and re-start provisioning
                m_AppletProvisioningTimer.Stop();
                StartProvisioningAsync();

                //Set up the timer to provision quickly and more
                m_AppletProvisioningTimer.Interval = ProvisioningTimerIntervalAggressive;
                m_AppletProvisioningTimer.Start();

                //Stop the File Watcher
                m_AppletBlobFileWatcher.EnableRaisingEvents = false;
            }
        }

        #endregion

        #region Private helper methods

        #region Certificate Related

        // Method 1: used when there is an existing applet blob whose integrity has not been verified yet.
        // Init the applet, open/close a session and read the applet cert expiration date from the sealed data;
        // if the sealed data is corrupt or the cert is expired or near expiring, return true to cause a reprovisioning
        private bool CheckBlobIntegrityAndAppletCertExpiration()
        {
            try
            {
                // A failed init returns false, which ProvisioningNeeded treats as no need.
                // m_BlobIntegrityVerified stays false, so the next elapse runs method 1 again.
                if (!PaymentAppletWrapper.PaymentAppletInit())
                {
                    m_Log.Error("Applet init has FAILED");
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Applet Initialization Exception", ex);
                return false;
            }

            // IntPtr.Zero marks "no session". The finally block closes the handle only when a real
            // one was opened.
            IntPtr INVALID_SESSION = IntPtr.Zero;
            IntPtr appletSessionHandle = INVALID_SESSION;
            bool provisioningNeeded = false;

            try
            {
                appletSessionHandle = PaymentAppletWrapper.PaymentAppletOpenSession();
                if (appletSessionHandle == INVALID_SESSION)
                {
                    m_Log.Error("Session Handle for Payment Applet FAILED");
                    return false;
                }

                // A null result from the applet is the only signal used for corrupt sealed data.
                byte[] bytCertExp = PaymentAppletWrapper.GetCertExpirationDate(appletSessionHandle, SealedData);
                if (bytCertExp != null)
                {
                    m_Log.Debug("Applet sealed data is intact, now checking if its certificate is near expiration.");

                    // cert exp date is stored as ascii without the century
                    string strCertExp = System.Text.Encoding.ASCII.GetString(bytCertExp);
                    // The applet returns a two-digit year, so prefixing "20" makes the 14 digits
                    // plus zone designator that "yyyyMMddHHmmssK" expects. AdjustToUniversal turns
                    // the result into UTC so it can be compared with UtcNow.
                    strCertExp = "20" + strCertExp;
                    DateTime dtIso8601 = DateTime.ParseExact(strCertExp, "yyyyMMddHHmmssK", null, DateTimeStyles.AdjustToUniversal);
                    // Ticks divided by TicksPerSecond gives whole seconds since DateTime.MinValue,
                    // the same unit as AppletCertExpirationThreshold.
                    long lngCertExp = dtIso8601.Ticks / TimeSpan.TicksPerSecond;
                    long lngCurrTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

                    // An expired cert also deletes the blob and cache, while a cert near expiry
                    // keeps them. Example: 20 days left is 1,728,000 s, which is ≤ 2,592,000 s, so
                    // it reprovisions; 40 days left is 3,456,000 s, so it does not.
                    if (lngCurrTime > lngCertExp)
                    {
                        m_Log.Warn(string.Format("Applet certificate expired, kicking off re-provisioning"));

                        provisioningNeeded = true;

                        // provisioning needed, remove blob & cache it; otherwise loaded blob may 
                        // overwrite this function caller's settings resulting in quick re-provisioning.
                        // The watcher is off first, so the delete does not start a second provisioning.
                        m_AppletBlobFileWatcher.EnableRaisingEvents = false;
                        System.IO.File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
                        RemoveCachedBlob();
                    }
                    else if (lngCertExp - lngCurrTime <= AppletCertExpirationThreshold)
                    {
                        m_Log.Warn(string.Format("Applet certificate expiring soon, kicking off re-provisioning"));

                        provisioningNeeded = true;
                    }
                    else
                    {
                        m_Log.Debug(string.Format("Applet certificate is not expiring anytime soon"));
                    }
                }
                else
                {
                    m_Log.Warn("Applet sealed data is corrupt, kicking off re-provisioning");

                    provisioningNeeded = true;

                    //In this case, we want to remove the blob for safety - encouraging the re-provisioning.
                    m_AppletBlobFileWatcher.EnableRaisingEvents = false;
                    System.IO.File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
                    RemoveCachedBlob();
                }

                // Reached only when nothing above threw. An exception, such as a format mismatch
                // in ParseExact, leaves the flag false and returns whatever provisioningNeeded
                // held at that point.
                m_BlobIntegrityVerified = true;
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
            }
            finally
            {
                if (appletSessionHandle != INVALID_SESSION)
                {
                    PaymentAppletWrapper.PaymentAppletCloseSession(appletSessionHandle);
                }
            }

            return provisioningNeeded;
        }

        // Method 2: get applet cert date directly from blob to save one applet call, used when we know blob integrity has been verified
        private bool CheckAppletCertificateExpiration()
        {
            bool provisioningNeeded = false;

            // CertExpInfo already carries the "20" century prefix added when the blob was written.
            // A blob written without a cert expiry is provisioned again, as method 1 does when the
            // applet gives none.
            if (AppletBlob.CertExpInfo == null)
            {
                m_Log.Warn("Applet blob has no certificate expiration, kicking off re-provisioning");
                return true;
            }
            // Parsed with the same format and UTC adjustment as method 1, but with no applet
            // session. It relies on the blob stored at provisioning time.
            DateTime dtIso8601 = DateTime.ParseExact(AppletBlob.CertExpInfo, "yyyyMMddHHmmssK", null, DateTimeStyles.AdjustToUniversal);
            long lngCertExp = dtIso8601.Ticks / TimeSpan.TicksPerSecond;
            long lngCurrTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

            // The same two thresholds as method 1: past expiry deletes the blob and cache, and
            // expiry within 2,592,000 s only asks for reprovisioning.
            if (lngCurrTime > lngCertExp)
            {
                m_Log.Warn(string.Format("Applet certificate expired at {0}, kicking off re-provisioning", AppletBlob.CertExpInfo));

                provisioningNeeded = true;

                // provisioning needed, remove blob & cache it; otherwise loaded blob may 
                // overwrite this function caller's settings resulting in quick re-provisioning.
                // The watcher is off first, so the delete does not start a second provisioning.
                m_AppletBlobFileWatcher.EnableRaisingEvents = false;
                System.IO.File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
                RemoveCachedBlob();
            }
            else if (lngCertExp - lngCurrTime <= AppletCertExpirationThreshold)
            {
                m_Log.Warn(string.Format("Applet certificate expiring soon at {0}, kicking off re-provisioning", AppletBlob.CertExpInfo));

                provisioningNeeded = true;
            }
            else
            {
                m_Log.Debug(string.Format("Applet certificate is not expiring anytime soon, cert expires at {0}", AppletBlob.CertExpInfo));
            }

            return provisioningNeeded;
        }

        // Method 3: check the issuer certificate stored in the sealed data; reprovisioning is spread
        // across the weekdays based on the device info to reduce the load on the backend
        private bool CheckIssuerCertificateExpiration()
        {
            bool provisioningNeeded = false;

            // The sealed data is read as a fixed 80-byte header followed by variable sections
            // whose lengths are Int32 fields inside that header.
            const int H = 80;       // header length

            // Int32 lengths are read at offsets 8 (header extension), 48 (key), 52 (raw cert) and
            // 56 (issuer cert), in the machine's byte order. Too short or malformed sealed data
            // makes these reads or the copy below throw.
            int headerExtLength = BitConverter.ToInt32(SealedData, 8);
            int keyLength = BitConverter.ToInt32(SealedData, 48);
            int rawCertLength = BitConverter.ToInt32(SealedData, 52);

            // starting offset of issuer raw cert
            int posOfIssuerCertRaw = H + headerExtLength + keyLength * 2 + rawCertLength;

            // The issuer cert starts after the header, the extension, two keys and the raw cert.
            // Example: extension 16, key 32 and raw cert 500 give 80 + 16 + 64 + 500 = 660.
            int issuerCertLength = BitConverter.ToInt32(SealedData, 56);

            Byte[] array = new Byte[issuerCertLength];
            Array.Copy(SealedData, posOfIssuerCertRaw, array, 0, issuerCertLength);

            // The copied bytes are loaded as an encoded certificate. Only its expiration date is
            // used before it is disposed.
            X509Certificate cert = new X509Certificate(array);

            string certExpirationString = cert.GetExpirationDateString();
            cert.Dispose();

            // GetExpirationDateString gives local time in the current culture's format, and
            // DateTime.Parse reads it back with the same culture. Comparing it with DateTime.Now
            // keeps both sides in local time.
            DateTime certExpiration = DateTime.Parse(certExpirationString);
            DateTime utcNow = DateTime.Now;

            // if utcNow.AddDays(30) > certExpiration, we need to call backend for new certificate to renew the applet
            if (utcNow.AddDays(IssuerCertExpirationThreshold) > certExpiration)
            {
                m_Log.Warn(string.Format("Server certificate expired or expiring at {0}", certExpirationString));

                // The first two DeviceInfo characters are read as hex and taken mod 7 to pick a
                // DayOfWeek value, where 0 is Sunday. For example, "A3" gives 163 % 7 = 2, which
                // is Tuesday, so devices spread their renewals over the week. A blob without
                // DeviceInfo converts null, which gives 0, Sunday.
                int reprovDay = System.Convert.ToInt32(AppletBlob.DeviceInfo?.Substring(0, 2), 16) % 7;
                m_Log.DebugFormat("This computer is scheduled to reprovision on this weekday: {0}", reprovDay);

                utcNow = DateTime.Now;

                // On any other weekday nothing is done, even for an already expired issuer cert; a
                // later check on the assigned day reprovisions.
                if ((int)utcNow.DayOfWeek == reprovDay)
                {
                    // check the file timestamp to reprovision at most once a day
                    if (File.GetLastWriteTime(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName).Date == DateTime.Today)
                    {
                        m_Log.Debug(string.Format("Applet has already been provisioned at least once today, so no more reprovisionings today"));
                    }
                    else
                    {
                        m_Log.Debug(string.Format("Applet has not been provisioned today, reprovisioning is allowed"));

                        provisioningNeeded = true;
                    }
                }
            }
            else
            {
                m_Log.Debug(string.Format("Server certificate is not expiring anytime soon, cert expires at {0}", certExpirationString));
            }

            return provisioningNeeded;
        }

        #endregion

        // Called by the provisioning timer to decide whether (re)provisioning is needed.
        private bool ProvisioningNeeded()
        {
            // The order matters. A missing blob wins. Method 1 runs until it has once completed,
            // and may itself delete the blob. After that, method 2 runs on every check and the
            // issuer cert is checked on every sixth normal elapse.
            if (AppletBlob == null)
            {
                m_Log.Info("Applet blob is missing");

                return true;
            }

            if (!m_BlobIntegrityVerified)
            {
                // method 1: check integrity & applet cert validity
                if (CheckBlobIntegrityAndAppletCertExpiration())
                {
                    return true;                // need provisionings
                }

                // method 3: check the issuer certificate once the blob has been verified; an applet
                // that failed to answer leaves the sealed data unverified, so it is not parsed
                return m_BlobIntegrityVerified && CheckIssuerCertificateExpiration();
            }
            else
            {
                // method 2:
                if (CheckAppletCertificateExpiration())
                {
                    return true;                // need provisioning
                }

                // Example: the count is 0 on the first normal elapse and 5 on the sixth, so the
                // issuer cert is checked then, and again when the count reaches 11.
                if (m_ProvisioningTimerNormalScheduleElapses % 6 == 5)
                {
                    //Every sixth normal schedule elapse we check the issuer cert expiration.
                    return CheckIssuerCertificateExpiration();
                }
            }

            return false;
        }

        /// <summary>
        /// Applet init runs on the caller's thread, and a failure ends the call without starting a
        /// task or touching the retry counter. The exchange itself runs on a task and this method
        /// returns at once.
        /// </summary>
        private void StartProvisioningAsync()
        {
            try
            {
                if (!PaymentAppletWrapper.PaymentAppletInit())
                {
                    m_Log.Error("Applet init has FAILED");
                    return;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Applet Initialization Exception", ex);
                return;
            }

            // Task.Factory.StartNew with an async lambda returns a task that completes at the
            // first await, and nothing here waits on it. All errors are caught and logged inside
            // the lambda.
            Task.Factory.StartNew(async () =>
                {
                    IntPtr INVALID_SESSION = IntPtr.Zero;
                    IntPtr appletSessionHandle = INVALID_SESSION;
                    try
                    {
                        // Set inside the task, and cleared in finally on every exit, including the
                        // early returns.
                        m_IsBusyProvisioning = true;

                        m_Log.Debug("Do Sigma EPID Init");
                        // ProvisionEpid signals success with 0; any other value stops the exchange
                        // before a session is opened.
                        if (0 != PaymentAppletWrapper.ProvisionEpid())
                        {
                            m_Log.Error("Provision Epid FAILED - Can't Proceed.");
                            return;
                        }

                        appletSessionHandle = PaymentAppletWrapper.PaymentAppletOpenSession();
                        if (appletSessionHandle == INVALID_SESSION)
                        {
                            m_Log.Error("Session Handle for Payment Applet FAILED");
                            return;
                        }
                        m_Log.Debug("Applet Initialization Succeeded - Now Let's go get S1");

                        //1. Get the S1 Data
                        byte[] s1Data = PaymentAppletWrapper.GetS1(appletSessionHandle);
                        if (s1Data == null)
                        {
                            m_Log.Error("PaymentAppletWrapper FAILED to get S1");
                            return;
                        }
                        m_Log.Debug(string.Format("We got the S1 from Applet with length: {0} - Now send S1 data to ISA Backend to get S2 ", s1Data.Length));

                        //2. Post the S1 data to the Backend
                        var sigma = new SigmaInfo() { sessionstate = 1, data = Convert.ToBase64String(s1Data)};
                        byte[] s2Data = await PostDataToBackEnd(sigma);
                        if (s2Data == null)
                        {
                            // Only backend failures count toward the retry limit. Applet failures
                            // leave the counter unchanged, so those keep the 15-second schedule.
                            m_ProvisioningRetryCounter++;
                            m_Log.Error("ISA Backend FAILED to return S2");
                            return;
                        }
                        m_Log.Debug(string.Format("We got the S2 from Backend with length : {0} - Send S2 data to Applet and getback m3Data", s2Data.Length));

                        //3. Send the S2 returned from backend to the Applet and get back m3Data
                        byte[] m3Data = PaymentAppletWrapper.ProcessS2GetM3(appletSessionHandle, s2Data);
                        if (m3Data == null)
                        {
                            m_Log.Error("PaymentAppletWrapper FAILED to get M3");
                            return;
                        }
                        m_Log.Debug(string.Format("We got the m3Data with length : {0} - Send this m3Data to ISA Backend to get M4", m3Data.Length));

                        //4. Send the m3Data returned from the Applet to the Backend and get back the m4Data
                        sigma.sessionstate = 3;
                        sigma.data = Convert.ToBase64String(m3Data);
                        byte[] m4Data = await PostDataToBackEnd(sigma);
                        if (m4Data == null)
                        {
                            m_ProvisioningRetryCounter++;
                            m_Log.Error("ISA Backend FAILED to return M4");
                            return;
                        }
                        m_Log.Debug(string.Format("We got the m4Data from Backend with length : {0} - Proicess this m4Data to get Sealed Provider Data", m4Data.Length));
                        
                        //5.Send the M4 data to the Applet and get the sealed provider data
                        SealedData = PaymentAppletWrapper.ProcessM4ReturnSealedData(appletSessionHandle, m4Data);
                        if (SealedData != null && SealedData.Length > 0)
                        {
                            m_Log.Debug("We got the SealedData. Woohoo!");
                            AppletProviderData applet = new AppletProviderData();
                            applet.Value = Convert.ToBase64String(SealedData);

                            //6.Get the DeviceInfo from Applet to store backup device info for ITA
                            byte[] deviceInfo = PaymentAppletWrapper.GetDeviceInfo(appletSessionHandle, SealedData);
                            byte[] securityLevel = PaymentAppletWrapper.GetSecurityLevel(appletSessionHandle, SealedData);
                            byte[] certExp = PaymentAppletWrapper.GetCertExpirationDate(appletSessionHandle, SealedData);


                            //7.Store the Aopplet Blob to ProgramData.  
                            if (deviceInfo != null)
                            {
                                // The device info string is split into two equal halves, the first
                                // stored as DeviceInfo and the second as ReservedInfo. Example: 32
                                // characters give two 16-character halves; with 33 characters both
                                // halves are 16 long and the last character is not stored. Method
                                // 3 reads the first two characters of DeviceInfo as hex.
                                string DeviceInfoString = Encoding.ASCII.GetString(deviceInfo);
                                int len = DeviceInfoString.Length / 2;
                                applet.DeviceInfo = DeviceInfoString.Substring(0, len);
                                applet.ReservedInfo = DeviceInfoString.Substring(len, len);
                                m_Log.Debug("device info = " + DeviceInfoString);
                            }
                            if (securityLevel != null)
                            {
                                applet.SecurityInfo = Encoding.ASCII.GetString(securityLevel);
                                m_Log.Debug("security level = " + applet.SecurityInfo);
                            }
                            if (certExp != null)
                            {
                                // The century is added before storing, so method 2 can parse
                                // CertExpInfo directly.
                                applet.CertExpInfo = "20" + Encoding.ASCII.GetString(certExp);
                                m_Log.Debug("cert expiration date = " + applet.CertExpInfo);
                            }

                            // If m_BlobIntegrityVerified is still false, the next check runs
                            // method 1 against this newly sealed data.
                            WriteProvisionBlob(applet);
                        }
                        else
                        {
                            m_Log.Error("PaymentAppletWrapper FAILED to get SealedData");
                        }

                        // Returning inside try still runs the finally block, which closes the
                        // session and clears the busy flag.
                        return;
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Oops..!", ex);
                    }
                    finally
                    {
                        if (appletSessionHandle != INVALID_SESSION)
                        {
                            PaymentAppletWrapper.PaymentAppletCloseSession(appletSessionHandle);
                        }
                        m_IsBusyProvisioning = false;
                    }
                });
        }

        /// <summary>
        /// Returns the Base64-decoded data field of the JSON reply, or null when the status is not
        /// success, the reply deserializes to null, or anything throws, including a missing or
        /// malformed data field. It also writes the reply's sessionid back into the caller's
        /// SigmaInfo. A new HttpClient is created for each call and disposed in finally.
        /// </summary>
        private async Task<byte[]> PostDataToBackEnd(SigmaInfo sigma)
        {
            var hClient = new HttpClient();
            try
            {
                byte[] backendData = null;

                // *** Setup the request headers ***
                hClient.DefaultRequestHeaders.Accept.Clear();
                // Accept-Language is taken from the current culture's name.
                hClient.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(CultureInfo.CurrentCulture.Name));
                // The header value is the word TOKEN followed by Base64ApiKey.
                hClient.DefaultRequestHeaders.Add("Authorization", "TOKEN " + Base64ApiKey);

                // RESTful/POST: Add an Accept header for JSON format.
                hClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                m_Log.Debug("Serialize the sigma data before posting");

                var js = new JavaScriptSerializer();
                // JavaScriptSerializer uses the property names as they are, so the body has the
                // fields sessionid, sessionstate and data.
                var dataSigma = js.Serialize(sigma);
                m_Log.DebugFormat("Posting Serialized sigma data", dataSigma);


                // *** POST to the backend Async ***
                var curUri = new Uri(m_RestEndPoint);
                HttpResponseMessage response = await hClient.PostAsync(curUri, new StringContent(dataSigma, Encoding.UTF8, "application/json"));

                // *** Process the client response ***
                if (response.IsSuccessStatusCode)
                {
                    //Data content IS PRESENT
                    var dataFromBackend = await response.Content.ReadAsStringAsync();
                    m_Log.DebugFormat("We got the Backend Response", dataFromBackend);

                    var resp = js.Deserialize<SigmaInfo>(dataFromBackend);
                    if(resp != null)
                    {
                        backendData = Convert.FromBase64String(resp.data);
                        // The session id from the S1 reply rides on the same object into the M3
                        // post.
                        sigma.sessionid = resp.sessionid;
                        //IF all went well - we return the Byte Sequence FROM BackEnd
                    }
                }
                else
                {
                    m_Log.Info("The Http Call did not succeed" + response.StatusCode);
                }

                return backendData;   //if something went wrong - return null
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
                return null;
            }
            finally
            {
                hClient.Dispose();
            }
        }

        /// <summary>
        /// Encodes a fixed ASCII string to Base64 on each read, for the Authorization header.
        /// </summary>
        private string Base64ApiKey
        {
            get
            {
                string apiKey = "abcd123";
                string base64 = System.Convert.ToBase64String(Encoding.ASCII.GetBytes(apiKey));
                return base64;
            }
        }

        /// <summary>
        /// AppletBlob is assigned only after the file write succeeds. Any failure is logged and
        /// leaves both the cached blob and the file as they were before the call.
        /// </summary>
        private void WriteProvisionBlob(AppletProviderData applet)
        {
            try
            {
                m_Log.Debug("Serialize the Applet blob data before saving");
                var js = new JavaScriptSerializer();
                var dataBlob = js.Serialize(applet);

                //Write it to disk
                Directory.CreateDirectory(ModuleConstants.BlobDirectory);
                File.WriteAllText(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName, dataBlob);
                AppletBlob = applet;
                m_Log.Debug("Applet-Blob data has been stored successfully.");
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
                return;
            }
        }

        /// <summary>
        /// Returns true only when the file exists, parses as AppletProviderData, and its Value
        /// decodes from Base64 into SealedData. A missing file returns false without logging.
        /// </summary>
        private bool ReadProvisionBlob()
        {
            try
            {
                if (!File.Exists(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName))
                {
                    return false;
                }

                var js = new JavaScriptSerializer();
                m_Log.Debug("Read the Applet blob and DeSerialize data");
                string blobstring = File.ReadAllText(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
                AppletBlob = js.Deserialize<AppletProviderData>(blobstring);
                SealedData = Convert.FromBase64String(AppletBlob.Value);

                m_Log.Debug("We have the needed Applet Blob");
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
                return false;
            }

        }

        /// <summary>
        /// Only the parsed blob is dropped; SealedData stays in memory. Any later check then sees
        /// AppletBlob as null and asks for provisioning.
        /// </summary>
        private void RemoveCachedBlob()
        {
            AppletBlob = null;
        }

        #endregion

        #region data structures

        /// <summary>
        /// JSON shape of each backend request and reply. The lowercase property names are the field
        /// names on the wire.
        /// </summary>
        private class SigmaInfo
        {
            public string sessionid { get; set; }
            public int sessionstate { get; set; }
            public string data { get; set; }
        }

        /// <summary>
        /// The blob file's JSON content. Value holds the Base64 sealed data; the other fields are
        /// the ASCII strings read from the applet after sealing. Any of them can be null when the
        /// applet returned nothing.
        /// </summary>
        public class AppletProviderData
        {
            private const string CUP_KEY_NAME = "CupSealedData";

            /// <summary>
            /// Every new instance starts with Key set to the constant. When deserializing,
            /// JavaScriptSerializer runs this constructor, and a Key field in the JSON then
            /// overwrites it.
            /// </summary>
            public AppletProviderData()
            {
                Key = CUP_KEY_NAME;
            }

            public string Key { get; set; }
            public string Value { get; set; }
            public string DeviceInfo { get; set; }
            public string ReservedInfo { get; set; }
            public string SecurityInfo { get; set; }
            public string CertExpInfo { get; set; }
        }

        #endregion
    }
}
