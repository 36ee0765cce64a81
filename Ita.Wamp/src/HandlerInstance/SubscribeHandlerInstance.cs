/*
 * Holds one subscribe handler, like the call holder, plus a PublicationId drawn once at
 * construction. Session copies it into every SubscriptionInfo for this handler, so all of the
 * handler's subscriptions share one publication id.
 */
using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
    public class SubscribeHandlerInstance : IHandlerInstance
    {
        private const HandlerTypes _type = HandlerTypes.Subscribe;
        public HandlerTypes Type { get { return _type; } }

        public string Endpoint { get; set; }

        public object Instance { get; set; }

        public MethodInfo Method { get; set; }

        public ulong PublicationId { get; private set; }

        public SubscribeHandlerInstance()
        {
            PublicationId = Intel.Ita.Helpers.GenerateRandomWampId();
        }
    }
}
