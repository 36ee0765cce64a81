/*
 * Describes one authenticator in the client's discovery data. It holds the same capability fields
 * as the ASM's AuthenticatorInfo. It replaces asmVersions with supportedUAFVersions and drops the
 * index, enrollment, settings and roaming fields, which the discovery data doesn't carry.
 */
namespace FidoManager.Uaf {

   /// <summary>
   /// One authenticator as the client reports it in discovery.
   /// </summary>
   public class Authenticator {
      public string title { get; set; }
      public string aaid { get; set; }
      public string description { get; set; }
      public Version[] supportedUAFVersions { get; set; }
      public string assertionScheme { get; set; }
      public ushort authenticationAlgorithm { get; set; }
      public System.Collections.Generic.List<ushort> attestationTypes { get; set; }
      public uint userVerification { get; set; }
      public ushort keyProtection { get; set; }
      public ushort matcherProtection { get; set; }
      public uint attachmentHint { get; set; }
      public bool isSecondFactorOnly { get; set; }
      public ushort tcDisplay { get; set; }
      public string tcDisplayContentType { get; set; }
      public object[] tcDisplayPNGCharacteristics { get; set; }
      public string icon { get; set; }
      public string[] supportedExtensionIDs { get; set; }
   }
}
