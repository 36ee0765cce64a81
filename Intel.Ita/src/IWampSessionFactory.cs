/*
 * Creates a WAMP session for a given message encoding when a connection opens.
 */
namespace Intel.Ita
{
    public interface IWampSessionFactory
    {
        WampSession GetWampSession(WampEncoding encoding);
    }
}
