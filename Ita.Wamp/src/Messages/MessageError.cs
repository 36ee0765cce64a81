/*
 * Models a WAMP ERROR in both directions. One constructor parses an incoming error by the enum's
 * positions, the other starts an empty error for the session to fill in, and CreateWampMessage
 * lays the fields out in wire order for sending. Error must be set before sending.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    public class MessageError : MessageOut
    {
        public WampMessageType ErrorType { get; set; }
        public Dictionary<string, JToken> Details { get; set; }
        public string Error { get; set; }
        public List<JToken> Arguments { get; internal set; }
        public Dictionary<string, JToken> ArgumentsKw { get; internal set; }

        public MessageError() : base(WampMessageType.Error)
        {
        }

        public MessageError(WampMessage<JToken> wampMessage) : base(WampMessageType.Error)
        {
            // An undefined request type code is not cast directly; ErrorType becomes the fixed
            // value -404 instead, so parsing carries on.
            if(Enum.IsDefined(typeof(WampMessageType), (int)wampMessage.Arguments[(int)ArgumentIndex.MessageType]))
                ErrorType = (WampMessageType)(int)wampMessage.Arguments[(int)ArgumentIndex.MessageType];
            else
                ErrorType = unchecked((WampMessageType)(-404));

            RequestId = (ulong)wampMessage.Arguments[(int)ArgumentIndex.RequestId];

            Details = ToDictionary(wampMessage.Arguments[(int)ArgumentIndex.Details]);

            Error = wampMessage.Arguments[(int)ArgumentIndex.Error].ToString();

            if (wampMessage.Arguments.Length > (int)ArgumentIndex.Arguments)
                Arguments = ToList(wampMessage.Arguments[(int)ArgumentIndex.Arguments]);

            if(wampMessage.Arguments.Length > (int)ArgumentIndex.ArgumentsKw)
                ArgumentsKw = ToDictionary(wampMessage.Arguments[(int)ArgumentIndex.ArgumentsKw]);
        }

        internal override WampMessage<object> CreateWampMessage()
        {
            if (string.IsNullOrEmpty(Error))
                throw new InvalidMessageException("Error must contain a value.");

            // Wire order is request type code, request id, details, error name, then the optional
            // argument list and keyword map.
            var args = new List<Object>() { (int)ErrorType, RequestId};

            // Details occupies a required position, so a null value is written as an empty JSON
            // object.
            if (Details != null)
                args.Add(Details);
            else
                args.Add(new JObject());

            args.Add(Error);

            // WAMP requires positional arguments whenever keyword arguments are sent. So an empty
            // list stands in for a null Arguments if only keyword arguments exist.
            if ((Arguments != null && Arguments.Count > 0) || (ArgumentsKw != null && ArgumentsKw.Count > 0))
                args.Add(Arguments ?? new List<JToken>());

            // Keyword arguments go last and only when non-empty. For example, Arguments [5] with
            // empty ArgumentsKw yields [type, id, {}, error, [5]], while ArgumentsKw {x:1} alone
            // yields [type, id, {}, error, [], {x:1}].
            if (ArgumentsKw != null && ArgumentsKw.Count > 0)
                args.Add(ArgumentsKw);

            return new WampMessage<object>
            {
                MessageType = base.MessageType,
                Arguments = args.ToArray()
            };
        }

        private enum ArgumentIndex
        {
            MessageType = 0,
            RequestId = 1,
            Details = 2,
            Error = 3,
            Arguments = 4,
            ArgumentsKw = 5
        }
    }
}
