/*
 * Base for a WAMP session: subclasses handle incoming messages and closing, and call OnSendMessage
 * to push a message out through the ProcessSendMessage handler, which ItaService attaches before
 * storing the session. The encoding given at creation is kept for subclasses.
 */
using Intel.ItaLib;
using System;

namespace Intel.Ita
{
    public abstract class WampSession
    {
        public delegate void SendMessageHandler(WampSession session, IWampMessage msg);
        public delegate ulong GenerateEventId();
        public delegate void SessionClose();
        protected WampEncoding Encoding;

        public abstract void ReceiveMessage(IWampMessage msg);
        public abstract void CloseSession(String reason);

        protected WampSession(WampEncoding encoding)
        {
            Encoding = encoding;
        }

        public event SendMessageHandler ProcessSendMessage;
        public void OnSendMessage(IWampMessage msg)
        {
            ProcessSendMessage(this, msg);
        }
        public event GenerateEventId OnGenerateEventId;
        public event SessionClose OnCloseSession;
    }
}
