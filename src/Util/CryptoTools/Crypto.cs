/*
 * Turns strings into Base64 ciphertext and back, and the output of EncryptStringAes is exactly the
 * input DecryptStringAes expects.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Util.CryptoTools
{
    /// <summary>
    /// AES-CBC with the key held in the code; the random IV leads the Base64 text.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// SHA-256 gives 32 bytes, so this is an AES-256 key, the same in every process.
        /// </summary>
        static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("TrackingDesk.StatData"));

        public static string EncryptStringAes(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // EncryptCbc pads with PKCS7. A 5-byte text gives 16 cipher bytes, 32 bytes with
                // the IV, and 44 Base64 characters.
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string DecryptStringAes(string cipherText)
        {
            var bytes = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // The first 16 bytes are the IV and the rest is the ciphertext. Bad Base64, fewer
                // than 16 bytes, or wrong padding all throw.
                return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
            }
        }
    }
}
