/*
 * Holds one unsubscribe handler: the endpoint compared with a stored lowercase topic, the target
 * object, and the method Session invokes with the subscription id being removed.
 */
using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
    public class UnsubscribeHandlerInstance : IHandlerInstance
    {
        private const HandlerTypes _type = HandlerTypes.Unsubscribe;
        public HandlerTypes Type { get { return _type; } }

        public string Endpoint { get; set; }

        public object Instance { get; set; }

        public MethodInfo Method { get; set; }
    }
}
