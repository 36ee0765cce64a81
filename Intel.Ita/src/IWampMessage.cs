namespace Intel.Ita
{
    /// <summary>
    /// One WAMP message in the encoding of its session.
    /// </summary>
    public interface IWampMessage
    {
    }
}
