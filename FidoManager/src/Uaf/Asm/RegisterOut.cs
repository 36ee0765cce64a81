/*
 * Result of an ASM Register request: the assertion and its scheme.
 */
namespace FidoManager.Uaf.Asm {

   public class RegisterOut {
      public string assertion { get; set; }
      public string assertionScheme { get; set; }
   }
}
