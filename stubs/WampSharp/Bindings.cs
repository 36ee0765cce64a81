// Stand-in for WampSharp (not served by NuGet): the JSON and MsgPack bindings that Ita.Wamp's
// Session calls, written from that caller. MsgPack is converted through the MessagePack
// package's JSON conversion, so both encodings carry the same array.
using System.Linq;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Message;

namespace WampSharp.Binding
{
    public class JTokenJsonBinding
    {
        public WampMessage<JToken> Parse(string text)
        {
            JArray array = JArray.Parse(text);
            return new WampMessage<JToken>
            {
                MessageType = (WampMessageType)(int)array[0],
                Arguments = array.Skip(1).ToArray()
            };
        }

        public string Format(WampMessage<object> message)
        {
            return JsonConvert.SerializeObject(new object[] { (int)message.MessageType }.Concat(message.Arguments));
        }
    }

    public class JTokenMsgpackBinding
    {
        readonly JTokenJsonBinding m_Json = new JTokenJsonBinding();

        public WampMessage<JToken> Parse(byte[] bytes)
        {
            return m_Json.Parse(MessagePackSerializer.ConvertToJson(bytes));
        }

        public byte[] Format(WampMessage<object> message)
        {
            return MessagePackSerializer.ConvertFromJson(m_Json.Format(message));
        }
    }
}
