/*
 * UAF registration request: header, server challenge, user name and accepted policy.
 */
namespace FidoManager.Uaf {

   public class RegistrationRequest {
      public OperationHeader header { get; set; }
      public string challenge { get; set; }
      public string username { get; set; }
      public Policy policy { get; set; }
   }
}
