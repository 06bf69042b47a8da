using System;
using System.IO;
using System.Security.Cryptography;

namespace BelteRio.API
{
    /// <summary>
    /// Encryption of the portal's protocol: RSA with the portal's public key for sign-in, and
    /// AES-256 ECB with the AppKey or the Sek for the rest.
    /// </summary>
    public static class TPCrypto
    {
        public static byte[] GenAesKey()
        {
            using (var aes = new AesCryptoServiceProvider { KeySize = 256 })
            {
                aes.GenerateKey();
                return aes.Key;
            }
        }

        /// <summary>
        /// Encrypts with the portal's public key (RSA PKCS#1 v1.5). The key is read from
        /// E_InvoicePublicKey_Production.xml or E_InvoicePublicKey_Sandbox.xml beside the program.
        /// </summary>
        /// <returns>Base64 of the cipher</returns>
        public static string EncryptUsingPubKey(byte[] data, Boolean IsProduction)
        {
            string keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IsProduction ? "E_InvoicePublicKey_Production.xml" : "E_InvoicePublicKey_Sandbox.xml");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(keyFile));
                return Convert.ToBase64String(rsa.Encrypt(data, false));
            }
        }

        /// <param name="cipherBase64">Base64 of the cipher</param>
        /// <param name="keyBase64">Base64 of the AES key</param>
        /// <returns>Base64 of the plain bytes</returns>
        public static string AesDecryptBase64(string cipherBase64, string keyBase64)
        {
            return AesTransform(cipherBase64, keyBase64, false);
        }

        /// <param name="plainBase64">Base64 of the plain bytes</param>
        /// <param name="keyBase64">Base64 of the AES key</param>
        /// <returns>Base64 of the cipher</returns>
        public static string AesEncryptBase64(string plainBase64, string keyBase64)
        {
            return AesTransform(plainBase64, keyBase64, true);
        }

        private static string AesTransform(string dataBase64, string keyBase64, Boolean encrypt)
        {
            using (var aes = new AesCryptoServiceProvider { Key = Convert.FromBase64String(keyBase64), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(dataBase64);
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
