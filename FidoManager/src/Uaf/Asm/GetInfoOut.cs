/*
 * Payload of an ASM GetInfo reply: every authenticator the ASM reports.
 */
namespace FidoManager.Uaf.Asm {

   public class GetInfoOut {
      public AuthenticatorInfo[] Authenticators { get; set; }
   }
}
