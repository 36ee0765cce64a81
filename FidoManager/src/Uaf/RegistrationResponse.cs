/*
 * UAF registration response: header, final challenge parameters and registration assertions.
 */
namespace FidoManager.Uaf {

   public class RegistrationResponse {
      public OperationHeader header { get; set; }
      public string fcParams { get; set; }
      public AuthenticatorRegistrationAssertion[] assertions { get; set; }
   }
}
