/*
 * UAF deregistration request: header and the keys to deregister.
 */
namespace FidoManager.Uaf {

   public class DeregistrationRequest {
      public OperationHeader header { get; set; }
      public System.Collections.Generic.List<DeregisterAuthenticator> authenticators { get; set; }
   }
}
