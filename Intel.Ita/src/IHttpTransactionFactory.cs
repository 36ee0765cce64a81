/*
 * Supplies a transaction object each time an HTTP request must be handled.
 */
namespace Intel.Ita
{
    public interface IHttpTransactionFactory
    {
        IHttpTransaction GetHttpTransaction();
    }
}
