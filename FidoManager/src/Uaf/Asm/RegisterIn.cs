/*
 * Arguments of an ASM Register request: app, user name, final challenge, attestation type.
 */
namespace FidoManager.Uaf.Asm {

   public class RegisterIn {
      public string appID { get; set; }
      public string username { get; set; }
      public string finalChallenge { get; set; }
      public ushort attestationType { get; set; }
   }
}
