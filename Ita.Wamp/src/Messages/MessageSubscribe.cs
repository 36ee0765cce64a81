using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageSubscribe : Message
    {
        public Dictionary<string, JToken> Options { get; internal set; }
        public string Topic { get; internal set; }

        public MessageSubscribe(WampMessage<JToken> wampMessage) : base(WampMessageType.Subscribe)
        {
            RequestId = (ulong)wampMessage.Arguments[(int)ArgumentIndex.RequestId];

            Options = ToDictionary(wampMessage.Arguments[(int)ArgumentIndex.Options]);

            // The topic is kept in its original case. The session lowercases it for the handler
            // lookup and the duplicate check.
            Topic = wampMessage.Arguments[(int)ArgumentIndex.Topic].ToString();
        }

        private enum ArgumentIndex
        {
            RequestId = 0,
            Options = 1,
            Topic = 2
        }
    }
}
