using System;

namespace ProviderManager
{
    public class ModuleConstants
    {
        /// <summary>
        /// Shared folder for the provisioning blobs; the trailing directory separator lets file
        /// names be appended directly.
        /// </summary>
        public static readonly string BlobDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "Intel(R) Security Assist") + System.IO.Path.DirectorySeparatorChar;
        public static readonly string AppletBlobFileName = "AppletProvision.blob";
        public static readonly string SgxBlobFileName = "SgxProvision.blob";
    }
}
