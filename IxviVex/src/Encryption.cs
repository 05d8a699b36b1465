using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxviVex
{
    /// <summary>
    /// Password encryption for the settings file: AES with a key derived from the given pass
    /// phrase and a random IV stored in front of the cipher text, all as Base64.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// The salt is fixed, so one pass phrase always gives one key. Changing the salt, the 1000
        /// iterations or the key length makes stored passwords unreadable.
        /// </summary>
        static readonly byte[] salt = Encoding.UTF8.GetBytes("IxviVex.Encryption");

        static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            // A null key is treated as "". 32 bytes gives a 256-bit AES key.
            using (var derive = new Rfc2898DeriveBytes(key ?? "", salt, 1000))
                aes.Key = derive.GetBytes(32);
            return aes;
        }

        public static string Encrypt(string text, string key)
        {
            if (text == null) return null;

            using (var aes = CreateAes(key))
            using (var output = new MemoryStream())
            {
                aes.GenerateIV();
                // The IV is written ahead of the cipher text, and Decrypt reads it back from
                // there.
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                // Disposing the CryptoStream writes the final padded block. ToArray still works on
                // the closed MemoryStream.
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decrypt(string encrypted, string key)
        {
            if (encrypted == null) return null;

            // Text that is not Base64 throws FormatException. A wrong key usually fails on padding
            // with a CryptographicException.
            var data = Convert.FromBase64String(encrypted);
            using (var aes = CreateAes(key))
            {
                // A block size of 128 bits gives a 16-byte IV.
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var bytes = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
        }
    }
}
