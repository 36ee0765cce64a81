/*
 * Holds a WAMP message as raw MessagePack bytes; ItaService's send paths do not forward this type.
 */
namespace Intel.Ita
{
    public class WampMessageMsgPack : IWampMessage
    {
        public byte[] MsgPack;
    }
}
