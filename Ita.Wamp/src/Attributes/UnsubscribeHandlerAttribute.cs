/*
 * Marks a method as the unsubscribe handler for an endpoint string; like the other handler
 * markers, it may repeat on a method and overrides do not inherit it.
 */
using System;

namespace Ita.Wamp.Attributes
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public class UnsubscribeHandlerAttribute : Attribute
    {
        /// <summary>
        /// Returns the full Endpoint (e.g com.example.publication)
        /// </summary>
        public string Endpoint { get; private set; }

        public UnsubscribeHandlerAttribute(string endpoint)
        {
            Endpoint = endpoint;
        }
    }
}
