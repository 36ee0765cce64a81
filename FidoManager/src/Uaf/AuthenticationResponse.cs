/*
 * UAF authentication response: header, final challenge parameters and sign assertions.
 */
namespace FidoManager.Uaf {

   public class AuthenticationResponse {
      public OperationHeader header { get; set; }
      public string fcParams { get; set; }
      public System.Collections.Generic.List<AuthenticatorSignAssertion> assertions { get; set; }
   }
}
