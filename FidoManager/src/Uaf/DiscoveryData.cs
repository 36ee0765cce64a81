/*
 * Client discovery data: supported UAF versions, client vendor and version, and available
 * authenticators.
 */
namespace FidoManager.Uaf {

   public class DiscoveryData {
      public Version[] supportedUAFVersions { get; set; }
      public string clientVendor { get; set; }
      public Version clientVersion { get; set; }
      public Authenticator[] availableAuthenticators { get; set; }
   }
}
