/*
 * Header shared by every UAF message: protocol version, operation, app, server data.
 */
namespace FidoManager.Uaf {

   public class OperationHeader {
      public Version upv { get; set; }
      public string op { get; set; }
      public string appID { get; set; }
      public string serverData { get; set; }
      public Extension[] exts { get; set; }
   }
}
