/*
 * Arguments of an ASM Deregister request: the app and key id.
 */
namespace FidoManager.Uaf.Asm {

   public class DeregisterIn {
      public string appID { get; set; }
      public string keyID { get; set; }
   }
}
