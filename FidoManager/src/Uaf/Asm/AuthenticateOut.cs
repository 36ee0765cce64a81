/*
 * Result of an ASM Authenticate request: the assertion and its scheme.
 */
namespace FidoManager.Uaf.Asm {

   public class AuthenticateOut {
      public string assertion { get; set; }
      public string assertionScheme { get; set; }
   }
}
