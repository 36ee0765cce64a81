/*
 * Builds a fresh transaction of the given type, through its parameterless constructor, on every
 * GetAuthTransaction call.
 */
namespace Intel.Ita
{
    public class AuthTransactionFactory<TCustomAuthTransaction> : IAuthTransactionFactory where TCustomAuthTransaction : IAuthTransaction, new()
    {
        public IAuthTransaction GetAuthTransaction()
        {
            return new TCustomAuthTransaction();
        }
    }
}
