namespace FidoManager.Uaf {

   /// <summary>
   /// A UAF protocol or ASM version, such as 1.0.
   /// </summary>
   public class Version {
      public ushort major { get; set; }
      public ushort minor { get; set; }

      public Version(ushort major, ushort minor) {
         this.major = major;
         this.minor = minor;
      }

      /// <summary>
      /// True when the other version has the same major and minor; a null version is never equal.
      /// </summary>
      public bool Compare(Version other) {
         return other != null && other.major == major && other.minor == minor;
      }
   }
}
