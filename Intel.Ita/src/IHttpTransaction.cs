namespace Intel.Ita
{
    /// <summary>
    /// One HTTP request's handler, made by an IHttpTransactionFactory.
    /// </summary>
    public interface IHttpTransaction
    {
    }
}
