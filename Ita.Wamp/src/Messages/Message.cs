using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace Ita.Wamp.Messages
{
    /// <summary> An abstract base class for WAMP messages. </summary>
    public abstract class Message
    {
        internal WampMessageType MessageType { get; set; }

        public ulong RequestId { get; set; }

        protected Message(WampMessageType messageType)
        {
            MessageType = messageType;
        }

        /// <summary> Converts a JSON object to a dictionary. </summary>
        /// <remarks>
        /// The Options and Details properties of the different messages are
        /// JSON objects and need to be parsed into a dictionary. This is due 
        /// to WAMP's extensibility.
        /// </remarks>
        protected Dictionary<string, JToken> ToDictionary(JToken token)
        {
            // An empty object or a JSON null yields an empty dictionary instead of a failed cast.
            // Any other non-object token with values would throw.
            if (token.HasValues == false)
                return new Dictionary<string, JToken>();

            // The cast to IDictionary exposes the JObject's properties as pairs, and they are
            // copied into a new dictionary.
            return ((IDictionary<string, JToken>)(JObject)token).ToDictionary(pairs => pairs.Key, pairs => pairs.Value);
        }

        /// <summary> Converts a JSON array to a list. </summary>
        /// <remarks>
        /// This is done for ease of handling in the rest of the library.
        /// </remarks>
        protected List<JToken> ToList(JToken token)
        {
            // A token with no values, such as an empty array or a scalar, gives an empty list.
            if (token.HasValues == false)
                return new List<JToken>();

            return token.ToList();
        }
    }
}
