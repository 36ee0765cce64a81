/*
 * One sign assertion in an AuthenticationResponse, with its scheme.
 */
namespace FidoManager.Uaf {

   public class AuthenticatorSignAssertion {
      public string assertionScheme { get; set; }
      public string assertion { get; set; }
   }
}
