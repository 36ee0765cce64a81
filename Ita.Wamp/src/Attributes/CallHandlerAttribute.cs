/*
 * Marks a method as the handler for calls to an endpoint string; AllowMultiple lets one method
 * take several endpoints, and Inherited = false keeps overrides from carrying it.
 */
using System;

namespace Ita.Wamp.Attributes
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public class CallHandlerAttribute : Attribute
    {
        /// <summary>
        /// Returns the full Endpoint (e.g com.example.endpoint)
        /// </summary>
        public string Endpoint { get; private set; }

        public CallHandlerAttribute(string endpoint)
        {
            Endpoint = endpoint;
        }
    }
}
