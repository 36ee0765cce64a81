/*
 * Drives a WAMP session directly, with no network, by feeding it JSON or MessagePack messages and
 * reading what it sends back. NewSession registers Handlers for both calls and subscriptions and
 * collects every outgoing message in m_Sent; Send passes one JSON message in and parses the last
 * reply. The WAMP type codes used are 48 CALL, 50 RESULT, 8 ERROR, 16 PUBLISH, 32 SUBSCRIBE, 33
 * SUBSCRIBED, 34 UNSUBSCRIBE, 35 UNSUBSCRIBED and 6 GOODBYE. Further tests check error parsing,
 * MessagePack replies and the factory's refusal of duplicate or wrongly typed handlers.
 */
using System.Collections.Generic;
using System.Linq;
using Intel.Ita;
using Ita.Wamp;
using Ita.Wamp.Attributes;
using Ita.Wamp.Exceptions;
using Ita.Wamp.Messages;
using MessagePack;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class WampSessionTests
    {
        public class Handlers
        {
            /// <summary>
            /// Calls to "Test.Echo" reach this handler, so routing ignores case and treats '.' in a
            /// call as '/'.
            /// </summary>
            [CallHandler("test/echo")]
            public MessageResult Echo(MessageCall call)
            {
                return new MessageResult(call) { Arguments = call.Arguments.Cast<object>().ToList() };
            }

            [CallHandler("test/keywords")]
            public MessageResult Keywords(MessageCall call)
            {
                return new MessageResult(call) { ArgumentsKw = new Dictionary<string, JToken> { { "a", 1 } } };
            }

            [SubscribeHandler("test/topic")]
            public void Subscribe(SubscriptionInfo info) { }
        }

        public class WrongSignature
        {
            /// <summary>
            /// The parameter is a string instead of a MessageCall, so registration throws
            /// MethodSignatureMismatchException.
            /// </summary>
            [CallHandler("test/wrong")]
            public MessageResult Wrong(string text) { return null; }
        }

        /// <summary>
        /// Each test gets a new instance, so this list starts empty.
        /// </summary>
        readonly List<IWampMessage> m_Sent = new List<IWampMessage>();

        WampSession NewSession(WampEncoding encoding)
        {
            var factory = new SessionFactory<Session>();
            factory.RegisterCallHandler(new Handlers());
            factory.RegisterSubscriptionHandler(new Handlers());
            var session = factory.GetWampSession(encoding);
            session.ProcessSendMessage += (s, msg) => m_Sent.Add(msg);
            return session;
        }

        JArray Send(WampSession session, string json)
        {
            session.ReceiveMessage(new WampMessageJson(json));
            // This relies on the reply being sent during ReceiveMessage; otherwise Last would
            // return an earlier message.
            return JArray.Parse(((WampMessageJson)m_Sent.Last()).Json);
        }

        [Fact]
        public void CallRoutesToItsHandlerAndUnknownProcedureIsAnError()
        {
            var session = NewSession(WampEncoding.Json);

            var result = Send(session, "[48, 7, {}, \"Test.Echo\", [\"hi\", 2]]");
            Assert.Equal("[50,7,{},[\"hi\",2]]", result.ToString(Newtonsoft.Json.Formatting.None));

            var error = Send(session, "[48, 8, {}, \"test.none\", []]");
            // The ERROR layout is [8, request type, request id, details, error URI].
            Assert.Equal(8, (int)error[0]);
            Assert.Equal(48, (int)error[1]);
            Assert.Equal(8, (int)error[2]);
            Assert.Equal("wamp.error.no_such_procedure", (string)error[4]);

            var keywords = Send(session, "[48, 9, {}, \"test.keywords\", []]");
            Assert.Equal("[50,9,{},[],{\"a\":1}]", keywords.ToString(Newtonsoft.Json.Formatting.None));

            // Publishing to a topic that has only a subscription handler is answered with
            // invalid_payload.
            var publish = Send(session, "[16, 10, {}, \"test.topic\", []]");
            Assert.Equal(8, (int)publish[0]);
            Assert.Equal("wamp.error.invalid_payload", (string)publish[4]);
        }

        [Fact]
        public void InboundErrorNamesTheRequestItAnswers()
        {
            // This message is parsed through the WampSharp binding and MessageFactory, with no
            // session involved.
            var error = (MessageError)MessageFactory.CreateMessage(new WampSharp.Binding.JTokenJsonBinding().Parse("[8, 48, 77, {}, \"app.error\"]"));

            Assert.Equal(WampSharp.Core.Message.WampMessageType.Call, error.ErrorType);
            // ErrorType comes from element 1 (48, a call) and RequestId from element 2.
            Assert.Equal(77ul, error.RequestId);
        }

        [Fact]
        public void SubscribeOnceThenUnsubscribe()
        {
            var session = NewSession(WampEncoding.Json);

            var subscribed = Send(session, "[32, 1, {}, \"test.topic\"]");
            Assert.Equal(33, (int)subscribed[0]);
            Assert.Equal(1, (int)subscribed[1]);

            // A second subscription to the same topic in one session is refused with
            // invalid_topic.
            var again = Send(session, "[32, 2, {}, \"test.topic\"]");
            Assert.Equal(new[] { 8, 32, 2 }, again.Take(3).Select(t => (int)t));
            Assert.Equal("wamp.error.invalid_topic", (string)again[4]);

            var unknown = Send(session, "[32, 3, {}, \"test.other\"]");
            Assert.Equal("wamp.error.invalid_topic", (string)unknown[4]);

            // The subscription ID from element 2 of SUBSCRIBED is reused; unsubscribing with it a
            // second time gives no_such_subscription.
            var unsubscribed = Send(session, "[34, 4, " + (ulong)subscribed[2] + "]");
            Assert.Equal("[35,4]", unsubscribed.ToString(Newtonsoft.Json.Formatting.None));

            var gone = Send(session, "[34, 5, " + (ulong)subscribed[2] + "]");
            Assert.Equal("wamp.error.no_such_subscription", (string)gone[4]);
        }

        [Fact]
        public void GoodbyeIsAnsweredWithGoodbye()
        {
            var session = NewSession(WampEncoding.Json);

            var goodbye = Send(session, "[6, {}, \"wamp.close.close_realm\"]");
            Assert.Equal("[6,{},\"wamp.error.goodbye_and_out\"]", goodbye.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void MsgPackCallGetsMsgPackResult()
        {
            var session = NewSession(WampEncoding.MsgPack);

            // ConvertFromJson turns the JSON text into MessagePack bytes; Single then checks that
            // exactly one reply was sent.
            session.ReceiveMessage(new WampMessageMsgPack { MsgPack = MessagePackSerializer.ConvertFromJson("[48, 9, {}, \"test.echo\", [\"packed\"]]") });

            var reply = (WampMessageMsgPack)m_Sent.Single();
            Assert.Equal("[50,9,{},[\"packed\"]]", MessagePackSerializer.ConvertToJson(reply.MsgPack));
        }

        [Fact]
        public void FactoryRefusesSecondHandlerAndWrongSignature()
        {
            var factory = new SessionFactory<Session>();
            // The return value is the number of procedures registered, here Echo and Keywords.
            Assert.Equal(2, factory.RegisterCallHandler(new Handlers()));

            // Registering the same procedures a second time throws.
            Assert.Throws<HandlerAlreadyRegisteredException>(() => factory.RegisterCallHandler(new Handlers()));
            Assert.Throws<MethodSignatureMismatchException>(() => factory.RegisterCallHandler(new WrongSignature()));
        }
    }
}
