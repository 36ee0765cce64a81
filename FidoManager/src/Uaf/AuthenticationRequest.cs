/*
 * UAF authentication request: header, server challenge, optional transactions and the accepted
 * policy.
 */
namespace FidoManager.Uaf {

   public class AuthenticationRequest {
      public OperationHeader header { get; set; }
      public string challenge { get; set; }
      public System.Collections.Generic.List<Transaction> transaction { get; set; }
      public Policy policy { get; set; }
   }
}
