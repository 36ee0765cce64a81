/*
 * One transaction text to show the user, with its content type.
 */
namespace FidoManager.Uaf {

   public class Transaction {
      public string contentType { get; set; }
      public string content { get; set; }
   }
}
