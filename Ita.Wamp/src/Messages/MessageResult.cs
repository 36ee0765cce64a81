/*
 * Builds the WAMP RESULT that answers a call: request id, details, then optional positional and
 * keyword arguments. It is built from the MessageCall, and Session sends it when a call handler
 * returns it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageResult : MessageOut
    {
        public Dictionary<string, JToken> Details { get; set; }
        public List<object> Arguments { get; set; }
        public Dictionary<string, JToken> ArgumentsKw { get; set; }

        /// <summary>
        /// Takes only the message type from the parsed message and reads no fields, so RequestId
        /// stays 0.
        /// </summary>
        public MessageResult(WampMessage<JToken> wampMessage) : base(wampMessage.MessageType)
        {
        }

        /// <summary>
        /// Copies the call's request id so the client can match this result to its call.
        /// </summary>
        public MessageResult(MessageCall call) : base(WampMessageType.Result)
        {
            RequestId = call.RequestId;
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            var args = new List<Object>() { RequestId };

            if (Details != null)
                args.Add(Details);
            else
                args.Add(new JObject());

            // Positional arguments are written whenever keyword arguments follow, keeping the WAMP
            // field positions intact; an empty list stands in for a null Arguments.
            if ((Arguments != null && Arguments.Count > 0) || (ArgumentsKw != null && ArgumentsKw.Count > 0))
                args.Add(Arguments ?? new List<object>());

            // ArgumentsKw is written only when non-empty, after a positional list that becomes []
            // if Arguments is null.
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
