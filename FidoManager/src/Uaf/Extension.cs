/*
 * One UAF extension: id, data, and whether it must be understood.
 */
namespace FidoManager.Uaf {

   public class Extension {
      public string id { get; set; }
      public string data { get; set; }
      public bool fail_if_unknown { get; set; }
   }
}
