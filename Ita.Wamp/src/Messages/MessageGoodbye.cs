/*
 * Models a WAMP GOODBYE in both directions: the session parses a client's details and reason from
 * it, and builds one with CreateWampMessage to reply. A goodbye carries no request id, so
 * RequestId is neither read nor written.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// A message indicating that the sender wants to leave a realm.
    /// </summary>
    public class MessageGoodbye : MessageOut
    {
        public Dictionary<string, JToken> Details { get; set; }
        public string Reason { get; set; }

        public MessageGoodbye() : base(WampMessageType.Goodbye)
        {
        }

        public MessageGoodbye(WampMessage<JToken> wampMessage) : base(WampMessageType.Goodbye)
        {
            Details = ToDictionary(
                wampMessage.Arguments[(int)ArgumentIndex.Details]);

            Reason = wampMessage.Arguments[(int)ArgumentIndex.Reason].ToString();
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            var args = new List<Object>();

            if (Details != null)
                args.Add(Details);
            else
                args.Add(new JObject());

            // Only a null Reason takes the default. An empty string is sent as is, though
            // SayGoodbye already replaces an empty reason with the default.
            args.Add(Reason ?? "wamp.error.goodbye_and_out");

            return new WampMessage<object>
            {
                MessageType = base.MessageType,
                Arguments = args.ToArray()
            };
        }

        private enum ArgumentIndex
        {
            Details = 0,
            Reason = 1
        }
    }
}
