/*
 * Identifies a key to deregister by authenticator AAID and key id.
 */
namespace FidoManager.Uaf {

   public class DeregisterAuthenticator {
      public string aaid { get; set; }
      public string keyID { get; set; }
   }
}
