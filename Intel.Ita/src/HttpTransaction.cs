/*
 * Base for handling one HTTP request: a subclass implements ProcessHttpRequest and reports its
 * reply through OnSendHttpResponse, which raises SendHttpResponse only when a handler is attached.
 */
namespace Intel.Ita
{
    public abstract class HttpTransaction<TRequestEncoding> : IHttpTransaction
    {

        public delegate void HttpResponseHandler(HttpResponse response);
        public event HttpResponseHandler SendHttpResponse;

        public abstract void ProcessHttpRequest(HttpRequest<TRequestEncoding> request);
        protected void OnSendHttpResponse(HttpResponse response)
        {
            if (SendHttpResponse != null)
                SendHttpResponse(response);
        }

    }
}
