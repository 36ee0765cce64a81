/*
 * Starts a biometric match: the request body is deserialized into RequestMatchData, validated, and
 * handed to the Mediator on the shared background task. Validation failures and JSON errors give
 * 400 at once, and an unfinished earlier match or assertion task gives 409. The background method
 * turns the Mediator's status into a JSON sessionuri or a 400, 409 or 500 error; the sessionuri
 * points at the GetAssertion endpoint with the session ID as its query. The in-progress flag read
 * by CancelTransaction stays true from just before the task starts until the background method
 * returns.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using log4net;
using Intel.Ita;
using Biometrics;
using Newtonsoft.Json;

namespace ProviderManager.BelriRixCS
{
    /// <summary>
    /// Filled from the JSON body by Json.NET, which by default matches property names without
    /// regard to case.
    /// </summary>
    public class RequestMatchData
    {
        public string Challenge { get; set; }
        public BioFactorTypes factorType { get; set; }

        public string WebUrl { get; set; }
    }

    class RequestMatchTransaction :
        BelriRixHttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(RequestMatchTransaction));
        /*
         * ProcessRequestMatchRequest
         *
         * This function processes the request match. No BioRegister
         * 
         * Success return: 200 OK with SessionURI for assertion processing 
         *
         */
        public override void
        ProcessBelriRixHttpRequest(
            HttpRequest<string> request)
        {
            m_Log.Debug("Received RequestMatch Request");

            try
            {
                // Extract the Web Url, Challenge and factor from the Json 
                RequestMatchData data = JsonConvert.DeserializeObject<RequestMatchData>(request.Content);
                // Checked in the order webUrl, Challenge, factorType, and only the first missing
                // one is reported. A body that is the literal null gives null data and falls into
                // the general catch with 400.
                if (String.IsNullOrEmpty(data.WebUrl))
                {
                    m_Log.Error("AssertionRequest: webUrl is missing");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Missing webUrl");
                    return;
                }
                else if (String.IsNullOrEmpty(data.Challenge))
                {
                    m_Log.Error("AssertionRequest: Request Challenge is missing");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Missing Challenge");
                    return;
                }
                else if (data.factorType == BioFactorTypes.UNKNOWN)
                {
                    m_Log.Error("AssertionRequest: factorType is missing or Invalid");
                    SendErrorResponse(HttpStatusCode.BadRequest, "factorType is Missing or Invalid");
                    return;
                }
                // Checked only after validation, so a malformed request still gets 400 while a
                // task is running.
                if (BelriRixHttpTransaction.m_TransactionTask != null &&
                    BelriRixHttpTransaction.m_TransactionTask.IsCompleted == false)
                {
                    m_Log.Error("Conflict: Transaction Task Not Completed!");
                    SendErrorResponse(HttpStatusCode.Conflict, "Transaction pending");
                    return;
                }

                // Set RequestMatch Status For cancel transactions
                BelriRixHttpTransaction.m_RequestMatchInProgress = true;
                // ProcessRequestMatchRequest catches its own exceptions, so the flag reset after
                // it runs on every exit path.
                BelriRixHttpTransaction.m_TransactionTask = Task.Factory.StartNew(() => { ProcessRequestMatchRequest(data); BelriRixHttpTransaction.m_RequestMatchInProgress = false; });
            }
            catch (JsonSerializationException ex)
            {
                m_Log.Error("Request Match Json Failure: ", ex);
                SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web Url, Challenge or Factor");
            }
            catch (Exception ex)
            {
                m_Log.Error("Request Match Transaction Failure: ", ex);
                SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web Url, Challenge or Factor");
            }
        }

        private void ProcessRequestMatchRequest(RequestMatchData data)
        {
            try
            {
                string sessionId = string.Empty;
                // sessionId is filled through the out parameter and used only on Success.
                RequestStatusCode status = Mediator.GetInstance().NotifyRequestMatchRequest(data, out sessionId);
                m_Log.DebugFormat("NotifyRequestMatchRequest returned status = {0}  SessionId = {1}", status, sessionId);

                if (status == RequestStatusCode.Success)
                {
                    // Success without a session ID cannot produce a usable URI, so it is answered
                    // like invalid input.
                    if (String.IsNullOrEmpty(sessionId))
                    {
                        m_Log.Error("Invalid Web Url, Challenge or Factor");
                        SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web Url, Challenge or Factor");
                        return;
                    }

                    // With a session ID of "42" the URI is GETASSERTION_EP followed by "?42",
                    // which GetAssertionTransaction parses back from the text after the '?'.
                    var sessionData = new SessionData
                    {
                        sessionuri = BelriRixServicer.GETASSERTION_EP + "?" + sessionId
                    };

                    string jsonString = JsonConvert.SerializeObject(sessionData);
                    SendJsonResponse(jsonString);
                }
                else if (status == RequestStatusCode.Conflict)
                {
                    m_Log.Warn("Conflict: transaction in process!");
                    SendErrorResponse(HttpStatusCode.Conflict, "Assertion is pending");
                }
                else if ((status == RequestStatusCode.InvalidFactorType) ||
                         (status == RequestStatusCode.InvalidWebOrigin))
                {
                    // InvalidFactorType, InvalidWebOrigin and every other status apart from
                    // Success and Conflict all give the same 400 text.
                    m_Log.Error($" Invalid Web Url, Challenge or Factor");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web Url, Challenge or Factor");
                }
                else
                {
                    m_Log.Error("AssertionRequest: Invalid Web Url, Challenge or Factor");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web Url, Challenge or Factor");
                }
            }
            catch (Exception ex)
            {
                // Unexpected Mediator or serialization failures give 500, unlike the 400 from the
                // catch on the request thread.
                m_Log.Error("Request Match: unexpected exception ", ex);
                SendErrorResponse(HttpStatusCode.InternalServerError, "Request Match failed");
                return;
            }
        }
    }
}
