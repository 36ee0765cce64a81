// Stand-in for System.Security.Cryptography.CngKey, the OS key store, which Mono does not
// implement; compiled into FidoManager, where it takes the place of Mono's class. A named key
// is kept as a file of the user's application data, so it outlives the process. Export gives
// the key in the layout of an ECC private blob (magic, key size, X, Y, d); the values are random
// bytes, as no caller uses them as a curve point.
using System;
using System.IO;
using System.Linq;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        static readonly string StoreDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CngKeyStore");
        const uint EccPrivateP256Magic = 0x32534345;
        const int KeySize = 32;

        readonly byte[] m_Material;

        CngKey(string name, byte[] material)
        {
            UniqueName = name;
            m_Material = material;
        }

        public string UniqueName { get; private set; }

        static string PathOf(string keyName)
        {
            string file = string.Concat(keyName.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            return Path.Combine(StoreDirectory, file + ".key");
        }

        public static bool Exists(string keyName)
        {
            return File.Exists(PathOf(keyName));
        }

        public static CngKey Open(string keyName)
        {
            if (!Exists(keyName))
                throw new CryptographicException("Key does not exist: " + keyName);
            return new CngKey(keyName, File.ReadAllBytes(PathOf(keyName)));
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm != CngAlgorithm.ECDsaP256)
                throw new CryptographicException("Algorithm not supported: " + algorithm);
            if (Exists(keyName))
                throw new CryptographicException("Key already exists: " + keyName);

            byte[] material = new byte[3 * KeySize];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(material);
            Directory.CreateDirectory(StoreDirectory);
            File.WriteAllBytes(PathOf(keyName), material);
            return new CngKey(keyName, material);
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.EccPrivateBlob)
                throw new CryptographicException("Blob format not supported: " + format);
            return BitConverter.GetBytes(EccPrivateP256Magic).Concat(BitConverter.GetBytes(KeySize)).Concat(m_Material).ToArray();
        }

        public void Dispose()
        {
        }
    }
}
