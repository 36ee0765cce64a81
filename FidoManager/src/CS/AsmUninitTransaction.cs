/*
 * Answers every HTTP request it gets with a 400 status, a fixed text body and headers for HTML
 * content and cross-origin access, then hands that response to OnSendHttpResponse without reading
 * the request.
 */
using System;
using System.Collections.Generic;
using Intel.Ita;

namespace FidoManager.CS
{
    class AsmUninitTransaction: HttpTransaction<String>
    {
        public override void ProcessHttpRequest(HttpRequest<String> request)
        {
            HttpResponse<String> httpResponse = new HttpResponse<String>()
            {
                StatusCode = (int)System.Net.HttpStatusCode.BadRequest,
                Content = "Not Implemnted"
            };
            httpResponse.Headers.Add(new KeyValuePair<String, String>("Content-Type", "text/html"));
            // The wildcard origin and the allowed x-jwstoken and Content-Type headers let browser
            // pages from any origin read this reply.
            httpResponse.Headers.Add(new KeyValuePair<String, String>("Access-Control-Allow-Origin", "*"));
            httpResponse.Headers.Add(new KeyValuePair<String, String>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));

            OnSendHttpResponse(httpResponse);
        }
    }//AsmUninitTransaction
}
