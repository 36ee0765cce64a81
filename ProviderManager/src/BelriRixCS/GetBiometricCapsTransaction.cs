/*
 * Answers a capabilities request by asking the Mediator for DeviceCapsData on a background task
 * and sending it as JSON, or 503 when it is not available.
 */
using System;
using System.Net;
using log4net;
using Intel.Ita;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ProviderManager.BelriRixCS
{
    class GetBiometricCapsTransaction :
        BelriRixHttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(GetBiometricCapsTransaction));
        /*
         * ProcessGetBiometricsCaps
         *
         * This function processes the GetBiometricsCaps message
         * 
         * Success return: 200 OK 
         *
         */
        public override void
        ProcessBelriRixHttpRequest(
            HttpRequest<string> request)
        {
            m_Log.Debug("Received GetBiomtricInfo Request");
            // This task is not stored in m_TransactionTask, so it can run alongside a match or
            // assertion and is never refused with 409.
            Task.Factory.StartNew(() => { ProcessGetBiometricsCaps(); });
        }

        private void ProcessGetBiometricsCaps()
        {
            INotifier mediator = Mediator.GetInstance();

            try {
                DeviceCapsData deviceCaps = mediator.NotifyGetDeviceInfoRequest();

                m_Log.Debug("Device Capabilities : " + deviceCaps);

                // A null result is treated as provisioning still running and answered with 503 so
                // the client can retry.
                if (deviceCaps != null)
                {
                    string jsonString = JsonConvert.SerializeObject(deviceCaps);
                    SendJsonResponse(jsonString);
                }
                else // Sigma provsioning is inprogress
                {
                    SendErrorResponse(HttpStatusCode.ServiceUnavailable, "Provisioning in process try again later");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the Mediator call or the serialization also gives 503 rather than
                // 500.
                m_Log.Error("Device Capabilities failed : ", ex);
                SendErrorResponse(HttpStatusCode.ServiceUnavailable, "Invalid Request Status: Unknown failure");
            }
        }
    }
}
