/*
 * Base class for the BelriRix HTTP transactions. ProcessHttpRequest answers CORS preflight OPTIONS
 * requests itself and hands every other verb to the subclass's ProcessBelriRixHttpRequest. It also
 * supplies the three response builders the subclasses use; each adds permissive CORS headers
 * before calling OnSendHttpResponse. Two static fields are shared by all transaction instances:
 * the single background task slot that GetAssertion and RequestMatch check to avoid overlap, and
 * the in-progress flag that RequestMatch sets and Cancel reads.
 */
using Intel.Ita;
using log4net;
using System;
using System.Net;
using System.Threading.Tasks;

namespace ProviderManager.BelriRixCS
{
    /// <summary>
    /// RequestMatchTransaction serializes this as a sessionuri JSON field, and the client passes
    /// that URI back to the GetAssertion endpoint.
    /// </summary>
    class SessionData
    {
        public string sessionuri { get; set; }
    }

    abstract class BelriRixHttpTransaction :
        HttpTransaction<string>
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(BelriRixHttpTransaction));
        /// <summary>
        /// Set true just before a RequestMatch task starts and false when it finishes; because it
        /// is static, every transaction instance sees the same value.
        /// </summary>
        protected static bool m_RequestMatchInProgress = false;
        /// <summary>
        /// Holds the most recent match or assertion task; new ones are refused with 409 while it
        /// has not completed.
        /// </summary>
        protected static Task m_TransactionTask = null;

        public abstract void
            ProcessBelriRixHttpRequest(
                HttpRequest<string> request);

        public override void
        ProcessHttpRequest(
            HttpRequest<string> request)
        {
            if (request.Verb == "OPTIONS")
            {
                m_Log.Debug($"Received OPTIONS Request");
                SendOptionsResponse();
            }
            else
            {
                ProcessBelriRixHttpRequest(request);
            }
        }

        /// <summary>
        /// Content-Length is taken from the message's character count, so msg has to be non-null
        /// here.
        /// </summary>
        public void SendErrorResponse(HttpStatusCode statusCode, string msg)
        {
            var res = new HttpResponse<string>();
            res.StatusCode = (ushort)(statusCode);
            res.Content = msg;
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Content-Type", "text/html"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Content-Length", res.Content.Length.ToString()));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));
            OnSendHttpResponse(res);
        }

        /// <summary>
        /// Preflight answer with an empty body, which browsers may cache for 100 seconds per
        /// Access-Control-Max-Age.
        /// </summary>
        public void SendOptionsResponse()
        {
            var res = new HttpResponse<string>();
            res.StatusCode = (ushort)(HttpStatusCode.OK);
            res.Content = "";
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Methods", "POST, GET, OPTIONS"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Headers", "X-PINGOTHER"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Max-Age", "100"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Content-Type", "text/plain"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Content-Length", "0"));
            OnSendHttpResponse(res);
        }

        /// <summary>
        /// Always 200; error paths use SendErrorResponse instead. The preflight cache age sent here
        /// is 600 seconds.
        /// </summary>
        protected void SendJsonResponse(string content)
        {
            var res = new HttpResponse<string>();

            res.Content = content;
            res.StatusCode = (ushort)(HttpStatusCode.OK);
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Content-Type", "application/json"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Max-Age", "600"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));
            res.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Content-Length", res.Content.Length.ToString()));

            OnSendHttpResponse(res);                        // Send the response 
        }
    }
}
