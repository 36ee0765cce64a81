namespace Intel.Ita
{
    /// <summary>
    /// One auth-token request's handler, made by an IAuthTransactionFactory.
    /// </summary>
    public interface IAuthTransaction
    {
    }
}
