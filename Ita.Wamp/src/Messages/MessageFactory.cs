using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary> The message factory returns the appropriate strongly-typed message object using the message type. </summary>
    public static class MessageFactory
    {
        /// <summary>
        /// Only inbound types the session routes are mapped. Any other type returns null, so
        /// callers must handle null.
        /// </summary>
        public static Message CreateMessage(WampMessage<JToken> wampMessage)
        {
            var messageType = wampMessage.MessageType;

            switch (messageType)
            {
                // Session Messages
                case WampMessageType.Goodbye:
                    return new MessageGoodbye(wampMessage);
                // Publish & Subscribe Messages
                case WampMessageType.Subscribe:
                    return new MessageSubscribe(wampMessage);
                case WampMessageType.Unsubscribe:
                    return new MessageUnsubscribe(wampMessage);
                // RPC (Call) Messages
                case WampMessageType.Call:
                    return new MessageCall(wampMessage);
                // An inbound ERROR is parsed here too, which lets a client report failures back to
                // the server.
                case WampMessageType.Error:
                    return new MessageError(wampMessage);
                default:
                    return null;
            };
        }
    }
}
