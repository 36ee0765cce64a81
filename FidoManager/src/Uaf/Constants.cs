namespace FidoManager {

   using FidoManager.Uaf;

   /// <summary>
   /// In the root namespace, where the ASM's registration store (which imports FidoManager.Uaf.Asm
   /// only) finds it too.
   /// </summary>
   public static class Constants {
      public static readonly Version UAF_VERSION_1_0 = new Version(1, 0);
      public static readonly Version UAF_VERSION_1_3 = new Version(1, 3);

      /// <summary>
      /// Folder of the registration and blob files; the trailing backslash lets file names be
      /// appended directly.
      /// </summary>
      public static readonly string ProgramDataDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Intel\\Intel(R) FIDO\\";
   }
}
