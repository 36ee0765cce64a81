/*
 * Builds the WAMP UNSUBSCRIBED reply, whose only field is the request id Session copies from the
 * UNSUBSCRIBE it has just handled.
 */
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageUnsubscribed : MessageOut
    {
        public MessageUnsubscribed() : base(WampMessageType.Unsubscribed)
        {
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            return new WampMessage<object>
            {
                MessageType = base.MessageType,
                Arguments = new object[] { RequestId }
            };
        }
    }
}
