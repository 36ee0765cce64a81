/*
 * Arguments of an ASM Authenticate request: app, key ids, final challenge, transactions.
 */
namespace FidoManager.Uaf.Asm {

   public class AuthenticateIn {
      public string appID { get; set; }
      public System.Collections.Generic.List<string> keyIDs { get; set; }
      public string finalChallenge { get; set; }
      public System.Collections.Generic.List<Transaction> transaction { get; set; }
   }
}
