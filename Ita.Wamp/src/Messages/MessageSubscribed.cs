/*
 * Builds the WAMP SUBSCRIBED reply: the subscribe request's id, followed by the subscription id
 * Session drew and recorded for the topic.
 */
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageSubscribed : MessageOut
    {
        public ulong SubscriptionId { get; internal set; }

        public MessageSubscribed() : base(WampMessageType.Subscribed)
        {
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            return new WampMessage<object>
            {
                MessageType = base.MessageType,
                Arguments = new object[] { RequestId, SubscriptionId }
            };
        }
    }
}
