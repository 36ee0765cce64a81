namespace FidoManager.Uaf {

   /// <summary>
   /// base64url (RFC 4648 section 5) without padding, as UAF messages carry binary data.
   /// </summary>
   public static class Utility {
      public static string ToBase64UrlString(this byte[] data) {
         return System.Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
      }

      public static byte[] FromBase64UrlString(this string text) {
         string base64 = text.Replace('-', '+').Replace('_', '/');
         return System.Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
      }
   }
}
