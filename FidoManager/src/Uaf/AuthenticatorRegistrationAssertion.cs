/*
 * One registration assertion in a RegistrationResponse, with its scheme.
 */
namespace FidoManager.Uaf {

   public class AuthenticatorRegistrationAssertion {
      public string assertionScheme { get; set; }
      public string assertion { get; set; }
   }
}
