using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary> An abstract base class for WAMP messages that are sent to the client. </summary>
    public abstract class MessageOut : Message
    {
        /// <summary>
        /// Builds the wire array in WAMP field order. It is called once per send, for whichever
        /// encoding the session uses.
        /// </summary>
        internal abstract WampMessage<object> CreateWampMessage();

        protected MessageOut(WampMessageType messageType) : base(messageType)
        {
        }
    }
}
