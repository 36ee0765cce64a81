/*
 * Holds one call handler: the endpoint Session compares with the lowercased procedure, the target
 * object, and the method invoked on it with the MessageCall; Type is fixed to Call.
 */
using System.Reflection;

namespace Ita.Wamp.HandlerInstance
{
    public class CallHandlerInstance : IHandlerInstance
    {
        private const HandlerTypes _type = HandlerTypes.Call;
        public HandlerTypes Type { get { return _type; } }

        public string Endpoint { get; set; }

        public object Instance { get; set; }

        public MethodInfo Method { get; set; }
    }
}
