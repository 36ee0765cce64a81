/*
 * One set of authenticator properties that a UAF policy matches against, used in Policy's accepted
 * rows and in its disallowed list. List properties stay null when absent from the JSON, while
 * numeric ones then stay 0.
 */
namespace FidoManager.Uaf {

   public class MatchCriteria {
      public System.Collections.Generic.List<string> aaid { get; set; }
      public System.Collections.Generic.List<string> vendorID { get; set; }
      public System.Collections.Generic.List<string> keyIDs { get; set; }
      public uint userVerification { get; set; }
      public ushort keyProtection { get; set; }
      public ushort matcherProtection { get; set; }
      public uint attachmentHint { get; set; }
      public ushort tcDisplay { get; set; }
      public System.Collections.Generic.List<ushort> authenticationAlgorithms { get; set; }
      public System.Collections.Generic.List<string> assertionSchemes { get; set; }
      public System.Collections.Generic.List<ushort> attestationTypes { get; set; }
      public ushort authenticatorVersion { get; set; }
      public System.Collections.Generic.List<Extension> exts { get; set; }
   }
}
