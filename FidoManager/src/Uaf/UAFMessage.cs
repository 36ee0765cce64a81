/*
 * Wrapper that carries a serialized UAF protocol message as a string.
 */
namespace FidoManager.Uaf {

   public class UAFMessage {
      public string uafProtocolMessage { get; set; }
   }
}
