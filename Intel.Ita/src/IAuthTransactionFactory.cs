/*
 * Supplies a transaction object each time an authentication request must be handled.
 */
namespace Intel.Ita
{
    public interface IAuthTransactionFactory
    {
        IAuthTransaction GetAuthTransaction();
    }
}
