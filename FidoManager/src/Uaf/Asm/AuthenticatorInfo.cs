/*
 * Describes one authenticator in the ASM's GetInfo reply. Its capability fields match those of the
 * client-side Authenticator type, plus an index, enrollment and settings flags, and a roaming
 * flag.
 */
namespace FidoManager.Uaf.Asm {

   /// <summary>
   /// One authenticator as the ASM reports it from GetInfo.
   /// </summary>
   public class AuthenticatorInfo {
      public ushort authenticatorIndex { get; set; }
      /// <summary>
      /// Starts as a one-element array whose only element is null until a Version is assigned, so a
      /// GetInfo reply left unset serializes that element as null.
      /// </summary>
      public Version[] asmVersions { get; set; } = new Version[1];
      public bool isUserEnrolled { get; set; }
      public bool hasSettings { get; set; }
      public string aaid { get; set; }
      public string assertionScheme { get; set; }
      public ushort authenticationAlgorithm { get; set; }
      public System.Collections.Generic.List<ushort> attestationTypes { get; set; }
      public uint userVerification { get; set; }
      public ushort keyProtection { get; set; }
      public ushort matcherProtection { get; set; }
      public uint attachmentHint { get; set; }
      public bool isSecondFactorOnly { get; set; }
      public bool isRoamingAuthenticator { get; set; }
      public string[] supportedExtensionIDs { get; set; }
      public ushort tcDisplay { get; set; }
      public string tcDisplayContentType { get; set; }
      public object[] tcDisplayPNGCharacteristics { get; set; }
      public string title { get; set; }
      public string description { get; set; }
      public string icon { get; set; }
   }
}
