/*
 * Returns the biometric assertion for a session created by RequestMatchTransaction.
 * ProcessBelriRixHttpRequest parses a numeric session ID from the query part of the URI. It
 * refuses with 409 while the shared transaction task is still running; otherwise it starts
 * ProcessGetAssertion in that task slot. The background method asks the Mediator for the assertion
 * bytes. It maps exceptions, empty results and single-byte status codes to HTTP errors, and sends
 * a Base64 JSON body only for multi-byte results.
 */
using System;
using System.Net;
using Biometrics;
using log4net;
using Intel.Ita;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace ProviderManager.BelriRixCS
{
    /// <summary>
    /// Serialized as an assertion JSON field holding the Base64 text for the success response.
    /// </summary>
    class AssertionData
    {
        public string assertion { get; set; }
    }

    class GetAssertionTransaction :
        BelriRixHttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(GetAssertionTransaction));
        /*
         * ProcessGetAssertion
         *
         * This function processes the assertion request that was created in the RequestMatchTransaction.
         * 
         * Success return: 200 OK, with assertion in Assertion class of data (base64 encoded)
         * 
         * No Capture yet, try again: 449 Retry With
         *
         * Error return: 499 Client Closed Request
         *
         * Invalid assertion or unexpected failure: 500 - Internal Server Error
         * 
         * No Capture, No action (timeout): 503 Service unavailable
         * 
         */

        public override void
        ProcessBelriRixHttpRequest(
            HttpRequest<string> request)
        {
            m_Log.Debug("Received GetAssertion Request");

            if (String.IsNullOrEmpty(request.Uri))
            {
                SendErrorResponse(HttpStatusCode.BadRequest, "malformed URI");
                return;
            }

            // Takes everything after the first '?', so "/x?42" yields "42". With no '?', IndexOf
            // gives -1, the whole URI is used, and the parse below fails with "bad session ID".
            string query = request.Uri.Substring(request.Uri.IndexOf('?') + 1);
            if (string.IsNullOrEmpty(query))
            {
                SendErrorResponse(HttpStatusCode.BadRequest, "URI Missing session");
                return;
            }

            UInt32 sessionId = 0;
            if (!UInt32.TryParse(query, out sessionId))
            {
                SendErrorResponse(HttpStatusCode.BadRequest, "URI has bad session ID");
                return;
            }

            // Only one match or assertion task may run at a time across all transaction instances.
            if (BelriRixHttpTransaction.m_TransactionTask != null &&
                BelriRixHttpTransaction.m_TransactionTask.IsCompleted == false)
            {
                m_Log.Error("Conflict: Transaction Task NOT Completed!");
                SendErrorResponse(HttpStatusCode.Conflict, "Transaction pending");
                return;
            }
            // The response is sent later from the task, not from this method.
            BelriRixHttpTransaction.m_TransactionTask = Task.Factory.StartNew(() => { ProcessGetAssertion(sessionId); });
        }

        private void ProcessGetAssertion(UInt32 sessionId)
        {
            byte[] response = null;
            m_Log.DebugFormat("SessionId: {0}", sessionId);
            try
            {
                // Runs on the background task; the exceptions below become 500 for an invalid
                // assertion, 503 for a timeout and 500 for anything else.
                response = Mediator.GetInstance().NotifyGetAssertionRequest(sessionId);
            }
            catch (InvalidAssertionException ex)
            {
                m_Log.ErrorFormat("InvalidAssertionException: SessionId: {0}", sessionId);
                m_Log.Debug("InvalidAssertionException: " + ex.Message);
                SendErrorResponse(HttpStatusCode.InternalServerError, ex.Message);
                return;
            }
            catch (AssertionTimeoutException ex)
            {
                m_Log.ErrorFormat("AssertionTimeoutException SessionId: {0}", sessionId);
                m_Log.Debug("GetAssertion: AssertionTimeoutException: " + ex.Message + "  Reason: " + ex.MatchStatus);
                SendErrorResponse(HttpStatusCode.ServiceUnavailable, ex.Message);
                return;
            }
            catch (Exception ex)
            {
                m_Log.Error("GetAssertion: Unexpected error ", ex);
                SendErrorResponse(HttpStatusCode.InternalServerError, "Unknown Assertion Status");
                return;
            }



            // A result longer than one byte is taken as the assertion, exactly one byte is a
            // status code, and null or empty is reported as an unknown status.
            if (response != null && response.Length > 1)
            {
                var assertionData = new AssertionData
                {
                    // Base64 encode the binary assertion
                    assertion = Convert.ToBase64String(response)
                };

                string jsonString = JsonConvert.SerializeObject(assertionData);
                SendJsonResponse(jsonString);
            }
            else if (response == null || response.Length == 0)
            {
                m_Log.Error("No assertion status for SessionId: " + sessionId);
                SendErrorResponse(HttpStatusCode.InternalServerError, "Unkown Assertion Status");
            }
            else
            { // Error status
                // The single byte is cast to ProviderStatus. Both cancels become the non-standard
                // 499 and TryAgain the non-standard 449, matching the codes listed above.
                switch ((ProviderStatus)response[0])
                {
                    case ProviderStatus.UserCancel:
                        //Client closed request
                        SendErrorResponse((HttpStatusCode)499, "User Cancel");
                        break;

                    case ProviderStatus.SystemCancel:
                        SendErrorResponse((HttpStatusCode)499, "System Cancel");
                        break;

                    case ProviderStatus.TryAgain:
                        SendErrorResponse((HttpStatusCode)449, "Bad Capture Try Again");
                        break;

                    default:
                        m_Log.Error("Unknown Assertion status: " + response[0]);
                        SendErrorResponse(HttpStatusCode.InternalServerError, "Unkown Assertion Status");
                        break;
                }
            }

        }
    }
}
