/*
 * Builds a fresh transaction of the given type, through its parameterless constructor, on every
 * GetHttpTransaction call.
 */
namespace Intel.Ita
{
    public class HttpTransactionFactory<TCustomHttpTransaction> : IHttpTransactionFactory where TCustomHttpTransaction : IHttpTransaction, new()
    {
        public IHttpTransaction GetHttpTransaction()
        {
            return new TCustomHttpTransaction();
        }
    }
}
