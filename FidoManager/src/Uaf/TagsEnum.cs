/*
 * Each constant is a two-byte tag written into, and compared against, TLV data that goes to and
 * comes from the authenticator. They are plain ushort constants, so they can be used directly
 * wherever a tag field is read or written.
 */
namespace FidoManager.Uaf {

   /// <summary>
   /// UAF TLV tags that the ASM reads and writes.
   /// </summary>
   public static class TagsEnum {
      /// <summary>
      /// These values are shared with the authenticator; changing one breaks every command or
      /// response that carries that tag.
      /// </summary>
      public const ushort TAG_UAFV1_KEY_HANDLE = 0x2801;
      public const ushort TAG_APPID = 0x2804;
      public const ushort TAG_UAFV1_KEY_HANDLE_ACCESS_TOKEN = 0x2805;
      public const ushort TAG_UAFV1_USERNAME = 0x2806;
      public const ushort TAG_UAFV1_ATTESTATION_TYPE = 0x2807;
      public const ushort TAG_UAFV1_STATUS_CODE = 0x2808;
      public const ushort TAG_ASSERTION_SCHEME = 0x280A;
      public const ushort TAG_UAFV1_TC_DISPLAY_PNG_CHARACTERISTICS = 0x280B;
      public const ushort TAG_UAFV1_TC_DISPLAY_CONTENT_TYPE = 0x280C;
      public const ushort TAG_UAFV1_AUTHENTICATOR_INDEX = 0x280D;
      public const ushort TAG_UAFV1_TRANSACTION_CONTENT = 0x2810;
      public const ushort TAG_UAFV1_AUTHENTICATOR_INFO = 0x3811;
      public const ushort TAG_UAFV1_FINAL_CHALLENGE_HASH = 0x2E0A;
      public const ushort TAG_AAID = 0x2E0B;
      public const ushort TAG_UAFV1_EXTENSION_ID = 0x2E13;
      public const ushort TAG_UAFV1_EXTENSION_DATA = 0x2E14;
   }
}
