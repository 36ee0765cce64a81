// Stand-in for WampSharp (not served by NuGet): the message model that Ita.Wamp's Session and
// Message classes use, written from those callers. A WAMP message is an array whose first
// element is its code; MessageType holds the code and Arguments the elements after it.
namespace WampSharp.Core.Message
{
    public enum WampMessageType
    {
        Goodbye = 6,
        Error = 8,
        Subscribe = 32,
        Subscribed = 33,
        Unsubscribe = 34,
        Unsubscribed = 35,
        Event = 36,
        Call = 48,
        Result = 50
    }

    public class WampMessage<TMessage>
    {
        public WampMessageType MessageType { get; set; }
        public TMessage[] Arguments { get; set; }
    }
}
