using System;
using System.Collections.Generic;
using System.Net;
using Biometrics;
using log4net;
using Intel.Ita;
using System.Threading.Tasks;

namespace ProviderManager.BelriRixCS
{
    class CancelTransaction :
        BelriRixHttpTransaction
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(CancelTransaction));


        /*
         * CancelTransaction
         *
         * This function processes the cancel transaction request. If a previous match is in-progress, the match
         * will be cancelled. It the match was already completed, even with a different transaction the match will not
         * be canceled.
         *
         * The transaction CANCELS matching only when it matches the sessionID for an awaiting request match (waiting for a Assertion.)
         * 
         * Success return: 200 OK
         *
         */
        public override void
        ProcessBelriRixHttpRequest(
            HttpRequest<string> request)
        {
            m_Log.Debug($"Received Cancel Request");

            UInt32 sessionId = 0;

            if (BelriRixHttpTransaction.m_RequestMatchInProgress &&
                BelriRixHttpTransaction.m_TransactionTask != null &&
                BelriRixHttpTransaction.m_TransactionTask.IsCompleted == false)
            {
                m_Log.Warn("Conflict: Transaction Task has NOT Completed!");
                BelriRixHttpTransaction.m_TransactionTask.Wait(500);
                m_Log.Debug("Transaction Task has Completed");
            }

            if (request.Content != null && request.Content.Length > BelriRixServicer.GETASSERTION_EP.Length)
            {
                string query = request.Content.Substring(request.Content.IndexOf('?') + 1);
                if (string.IsNullOrEmpty(query))
                {
                    SendErrorResponse(HttpStatusCode.BadRequest, "URI Missing session");
                    return;
                }

                if (!UInt32.TryParse(query, out sessionId))
                {
                    SendErrorResponse(HttpStatusCode.BadRequest, "URI has bad session ID");
                    return;
                }
            }
            else
            {
                m_Log.Debug("Cancel any Waiting session");
            }

            m_Log.DebugFormat("Cancel SessionId: {0}", sessionId);

            Mediator.GetInstance().NotifyCancelRequest(sessionId);

            // Update response when successful
            var response = new HttpResponse<string>();
            response.StatusCode = (ushort)(HttpStatusCode.OK);
            response.Headers.Add(new KeyValuePair<string, string>("Content-Type", "text/html"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));
            response.Content = "";

            OnSendHttpResponse(response);                        // Send the response

            m_Log.DebugFormat("Cancel complete SessionId: {0}", sessionId);
        }
    }
}
