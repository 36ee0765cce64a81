/*
 * Parses an incoming UNSUBSCRIBE into its request id and subscription id, at positions 0 and 1;
 * Session looks the subscription id up in its topic map.
 */
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageUnsubscribe : Message
    {
        public ulong SubscriptionId { get; internal set; }
        public MessageUnsubscribe(WampMessage<JToken> wampMessage) : base(WampMessageType.Unsubscribe)
        {
            RequestId = (ulong)wampMessage.Arguments[(int)ArgumentIndex.RequestId];

            SubscriptionId = (ulong)wampMessage.Arguments[(int)ArgumentIndex.SubscriptionId];
        }

        private enum ArgumentIndex
        {
            RequestId = 0,
            SubscriptionId = 1
        }
    }
}
