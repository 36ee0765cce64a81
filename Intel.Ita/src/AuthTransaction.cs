/*
 * Base for handling one authentication request: a subclass implements ProcessAuthRequest and
 * reports its reply through OnSendAuthResponse, which raises SendAuthResponse only when a handler
 * is attached.
 */
namespace Intel.Ita
{
    public abstract class AuthTransaction<TRequestEncoding> : IAuthTransaction
    {

        public delegate void AuthResponseHandler(AuthResponse response);
        public event AuthResponseHandler SendAuthResponse;

        public abstract void ProcessAuthRequest(AuthRequest<TRequestEncoding> request);
        protected void OnSendAuthResponse(AuthResponse response)
        {
            if (SendAuthResponse != null)
                SendAuthResponse(response);
        }

    }
}
