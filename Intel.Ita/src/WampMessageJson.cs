/*
 * Holds a WAMP message as JSON text, the form ItaService passes to and from the library.
 */
namespace Intel.Ita
{
    public class WampMessageJson : IWampMessage
    {
        public string Json { get; set; }

        public WampMessageJson(string jsonString)
        {
            Json = jsonString;
        }
    }
}
