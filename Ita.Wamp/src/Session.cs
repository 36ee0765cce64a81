/*
 * Runs the server side of one WAMP session. Each incoming message is decoded with the session's
 * encoding, turned into a typed message by MessageFactory, and routed to call, subscribe,
 * unsubscribe, error or goodbye handling. Calls and subscriptions are answered by invoking
 * registered handler methods through reflection, and replies are encoded with the same encoding
 * and passed to OnSendMessage. SubscribedTopics is the state that subscribe and unsubscribe share,
 * so an id must be added by a subscribe before an unsubscribe can remove it. CloseSession empties
 * both the handler list and the topic map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ita.Wamp.Exceptions;
using Ita.Wamp.HandlerInstance;
using Ita.Wamp.Messages;
using WampSharp.Binding;
using WampSharp.Core.Message;

namespace Ita.Wamp
{
    /// <summary>
    /// A Session represents a WAMP session with a client. A session is created
    /// when a client connects to a WAMP based WebSocket server and the session
    /// ends as soon as the client disconnects.
    /// </summary>
    public class Session : Intel.Ita.WampSession
    {
        /// <summary>
        /// Handler holders consulted for every call, subscribe and unsubscribe. Lookups filter by
        /// Type, then compare Endpoint with a lowercased name. This is the list passed in, not a
        /// copy.
        /// </summary>
        internal List<IHandlerInstance> RegisteredHandlers;

        /// <summary>
        /// Raised with each incoming ERROR; if nothing subscribes, the error is dropped without a
        /// reply.
        /// </summary>
        protected event EventHandler<MessageError> ErrorReceived;

        /// <summary>
        /// Maps each subscription id to its topic, and both are unique per session. Topics are kept
        /// in lowercase, as handlers are matched.
        /// </summary>
        protected Dictionary<ulong, string> SubscribedTopics = new Dictionary<ulong, string>();

        public delegate void SendEventDelegate(MessageEvent message);

        public Session(Intel.Ita.WampEncoding encoding, List<IHandlerInstance> handlers) : base(encoding)
        {
            RegisteredHandlers = handlers;
        }

        /// <summary>
        /// The message object must be the concrete type for the session's Encoding, or the cast
        /// throws. A message type the factory does not map still reaches RouteMessage, as null.
        /// </summary>
        public override void ReceiveMessage(Intel.Ita.IWampMessage msg)
        {
            switch (Encoding)
            {
                case Intel.Ita.WampEncoding.Json:
                    var json = new JTokenJsonBinding();

                    this.RouteMessage(Ita.Wamp.Messages.MessageFactory.CreateMessage(json.Parse(((Intel.Ita.WampMessageJson)msg).Json)));

                    break;
                case Intel.Ita.WampEncoding.MsgPack:
                    var msgpack = new JTokenMsgpackBinding();

                    this.RouteMessage(Ita.Wamp.Messages.MessageFactory.CreateMessage(msgpack.Parse(((Intel.Ita.WampMessageMsgPack)msg).MsgPack)));

                    break;
                default:
                    // Any other encoding rejects the message outright.
                    throw new NotSupportedException("Unknown or unsupported message encoding.");
            }
        }

        /// <summary>
        /// The reason is ignored and no GOODBYE is sent. Clearing RegisteredHandlers also empties
        /// the list the constructor received, since it is held by reference.
        /// </summary>
        public override void CloseSession(string reason)
        {
            RegisteredHandlers.Clear();

            SubscribedTopics.Clear();
        }

        protected void RouteMessage(Message message)
        {
            if (message is MessageCall)
            {
                RouteCallMessage((MessageCall)message);
            }
            else if (message is MessageSubscribe)
            {
                AddSubscriber((MessageSubscribe)message);
            }
            else if (message is MessageUnsubscribe)
            {
                RemoveSubscriber((MessageUnsubscribe)message);
            }
            else if (message is MessageError)
            {
                if (ErrorReceived != null)
                    ErrorReceived.Invoke(this, (MessageError)message);
            }
            else if (message is MessageGoodbye)
            {
                // The reply always uses the default reason, whatever the client sent, and the
                // session is not closed here.
                SayGoodbye("wamp.error.goodbye_and_out");
            }
            else
            {
                // This also catches a null from the factory, for a type it does not map; that
                // error carries request id 0.
                SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.Error,
                    RequestId = message?.RequestId ?? 0,                  
                    Error = "wamp.error.invalid_payload",
                    Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> { { "message", "Unknown or unsupported message type." } }
                });
            }
        }

        private void RouteCallMessage(MessageCall call)
        {
            // Endpoints are compared exactly with the lowercased procedure, so a stored endpoint
            // containing capitals never matches; for example, "Com.Example.Add" finds
            // "com.example.add". SingleOrDefault throws if two call handlers share one endpoint.
            var registeredHandler = RegisteredHandlers.Where(h => h.Type == HandlerTypes.Call).SingleOrDefault(h => h.Endpoint == call.Procedure.ToLowerInvariant());

            if (registeredHandler == null)
            {
                SendMessage(new MessageError()
                {
                    ErrorType = WampMessageType.Call,
                    RequestId = call.RequestId,
                    Error = "wamp.error.no_such_procedure",
                    Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> { { "message", "Unknown procedure: " + call.Procedure } }
                });

                return;
            }

            // The handler gets the MessageCall as its single argument; if the handler throws, the
            // exception surfaces wrapped in TargetInvocationException and no reply is sent.
            var result = registeredHandler.Method.Invoke(registeredHandler.Instance, new[] { call });

            switch (result)
            {
                case MessageResult message:
                    SendMessage(message);
                    break;
                case MessageError message:
                    SendMessage(message);
                    break;
                // A null or any other return value also leaves the client without a reply before
                // the exception is thrown.
                default:
                    throw new InvalidReturnType("Call Handler returned an unexpected type. Valid types are MessageResult or MessageError.");
            }
        }

        /// <summary>
        /// Serializes with the session's encoding and hands the text or bytes to OnSendMessage; for
        /// any other encoding nothing is sent. CreateWampMessage may throw, for example for an
        /// error with no Error set.
        /// </summary>
        protected void SendMessage(MessageOut message)
        {
            switch (Encoding)
            {
                case Intel.Ita.WampEncoding.Json:
                    var json = new JTokenJsonBinding();

                    this.OnSendMessage(new Intel.Ita.WampMessageJson(json.Format(message.CreateWampMessage())));
                    break;
                case Intel.Ita.WampEncoding.MsgPack:
                    var msgpack = new JTokenMsgpackBinding();

                    this.OnSendMessage(new Intel.Ita.WampMessageMsgPack { MsgPack = msgpack.Format(message.CreateWampMessage()) });
                    break;
            }
        }

        /// <summary>
        /// A null or empty reason falls back to the default goodbye reason.
        /// </summary>
        protected virtual void SayGoodbye(string reason)
        {
            SendMessage(new MessageGoodbye
            {
                Reason = string.IsNullOrEmpty(reason) ? "wamp.error.goodbye_and_out" : reason,
            });
        }

        /// <summary>
        /// Steps run in order: reject a topic already held, find the subscribe handler, draw an id
        /// not yet used in this session, record it, reply SUBSCRIBED, and only then invoke the
        /// handler, so any event the handler sends at once comes after the client has its id.
        /// </summary>
        protected virtual void AddSubscriber(MessageSubscribe subscription)
        {
            // The duplicate check uses the lowercased topic, so "A.B" and "a.b" count as the same
            // subscription.
            if (SubscribedTopics.ContainsValue(subscription.Topic.ToLowerInvariant()))
            {
                SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.Subscribe,
                    RequestId = subscription.RequestId,                    
                    Error = "wamp.error.invalid_topic",
                    Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> { { "message", "Topic already subscribed to." } }
                });

                return;
            }

            var registeredHandler = RegisteredHandlers.Where(h => h.Type == HandlerTypes.Subscribe).SingleOrDefault(h => h.Endpoint == subscription.Topic.ToLowerInvariant());

            if (registeredHandler == null)
            {
                SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.Subscribe,
                    RequestId = subscription.RequestId,
                    Error = "wamp.error.invalid_topic",
                    Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> { { "message", "Unknown topic: " + subscription.Topic } }
                });

                return;
            }

            // Redraws until the id is free, which keeps ids unique within this session.
            var subscriptionId = Intel.Ita.Helpers.GenerateRandomWampId();

            while (SubscribedTopics.ContainsKey(subscriptionId))
                subscriptionId = Intel.Ita.Helpers.GenerateRandomWampId();

            SubscribedTopics.Add(subscriptionId, subscription.Topic.ToLowerInvariant());

            SendMessage(new MessageSubscribed
            {
                RequestId = subscription.RequestId,
                SubscriptionId = subscriptionId
            });

            // Topic keeps the client's case, unlike the map. The cast requires every Subscribe
            // handler to be a SubscribeHandlerInstance. SendEvent carries this session's
            // SendMessage, so whatever the handler sends through it goes to this client.
            var subscriptionInfo = new SubscriptionInfo
            {
                Id = subscriptionId,
                Topic = subscription.Topic,                
                PublicationId = ((SubscribeHandlerInstance)registeredHandler).PublicationId,
                SendEvent = this.SendMessage
            };

            // The handler's return value is ignored.
            registeredHandler.Method.Invoke(registeredHandler.Instance, new[] { subscriptionInfo });
        }

        protected virtual void RemoveSubscriber(MessageUnsubscribe unsubscribe)
        {
            // An unknown id leaves topic null, which takes the error branch.
            SubscribedTopics.TryGetValue(unsubscribe.SubscriptionId, out string topic);

            if (!string.IsNullOrEmpty(topic))
            {
                // The unsubscribe handler is optional: without one, the subscription is still
                // removed and confirmed. When present, it is invoked with the subscription id
                // before the removal.
                var registeredHandler = RegisteredHandlers.Where(h => h.Type == HandlerTypes.Unsubscribe).SingleOrDefault(h => h.Endpoint == topic.ToLowerInvariant());

                if (registeredHandler != null)
                    registeredHandler.Method.Invoke(registeredHandler.Instance, new object[] { unsubscribe.SubscriptionId });

                SubscribedTopics.Remove(unsubscribe.SubscriptionId);

                SendMessage(new MessageUnsubscribed { RequestId = unsubscribe.RequestId });
            }
            else
            {
                SendMessage(new MessageError
                {
                    ErrorType = WampMessageType.Unsubscribe,
                    RequestId = unsubscribe.RequestId,                    
                    Error = "wamp.error.no_such_subscription",
                    Details = new Dictionary<string, Newtonsoft.Json.Linq.JToken> { { "message", "Subscription not found: " + unsubscribe.SubscriptionId } }
                });
            }
        }
    }
}
