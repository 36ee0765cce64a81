/*
 * Parses an incoming WAMP CALL into request id, options, procedure name, and optional positional
 * and keyword arguments, reading each field at the index the private enum fixes. Session routes on
 * Procedure and hands the whole object to the matching call handler.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary>
    /// A message representing a call request from a client.
    /// </summary>
    public class MessageCall : Message
    {
        public Dictionary<string, JToken> Options { get; internal set; }
        public string Procedure { get; internal set; }
        public List<JToken> Arguments { get; internal set; }
        public Dictionary<string, JToken> ArgumentsKw { get; internal set; }

        public MessageCall(WampMessage<JToken> wampMessage) : base(wampMessage.MessageType)
        {
            RequestId = (ulong)wampMessage.Arguments[(int)ArgumentIndex.RequestId];

            Options = ToDictionary(wampMessage.Arguments[(int)ArgumentIndex.Options]);

            Procedure = wampMessage.Arguments[(int)ArgumentIndex.Procedure].ToString();

            // The trailing fields are optional. A four-element array fills Arguments but leaves
            // ArgumentsKw null, and a three-element array leaves both null.
            if (wampMessage.Arguments.Length > (int)ArgumentIndex.Arguments)
                Arguments = ToList(wampMessage.Arguments[(int)ArgumentIndex.Arguments]);

            if (wampMessage.Arguments.Length > (int)ArgumentIndex.ArgumentsKw)
                ArgumentsKw = ToDictionary(wampMessage.Arguments[(int)ArgumentIndex.ArgumentsKw]);
        }

        private enum ArgumentIndex
        {
            RequestId = 0,
            Options = 1,
            Procedure = 2,
            Arguments = 3,
            ArgumentsKw = 4
        }
    }
}
