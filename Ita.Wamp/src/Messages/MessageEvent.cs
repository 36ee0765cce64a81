/*
 * Builds an outgoing WAMP EVENT: subscription id and publication id first, then details and
 * optional arguments. The session passes its SendMessage to subscribe handlers as
 * SubscriptionInfo.SendEvent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageEvent : MessageOut
    {
        public UInt64 SubscriptionId { get; set; }
        public UInt64 PublicationId { get; set; }
        public Dictionary<string, JToken> Details { get; set; }
        public List<object> Arguments { get; set; }
        public Dictionary<string, JToken> ArgumentsKw { get; set; }

        public MessageEvent() : base(WampMessageType.Event)
        {
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            // Neither id is checked here; if left unset, both go out as 0.
            var args = new List<object>() { SubscriptionId, PublicationId };

            if (Details != null)
                args.Add(Details);
            else
                args.Add(new JObject());

            // As with errors, positional arguments are written whenever keyword arguments follow,
            // even if they are empty; an empty list stands in for a null Arguments.
            if ((Arguments != null && Arguments.Count > 0) || (ArgumentsKw != null && ArgumentsKw.Count > 0))
                args.Add(Arguments ?? new List<object>());

            // For example, Arguments null with ArgumentsKw {a:1} gives [subId, pubId, {}, [],
            // {a:1}], and both empty gives just [subId, pubId, {}].
            if (ArgumentsKw != null && ArgumentsKw.Count > 0)
                args.Add(ArgumentsKw);

            return new WampMessage<object>
            {
                MessageType = base.MessageType,
                Arguments = args.ToArray()
            };
        }
    }
}
