/*
 * Decrypts a Base64 RSA ciphertext with a private key read from embedded XML, then parses the
 * UTF-16 plaintext as a JSON Token.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace IxviVex.UI
{
    public class Token
    {
        private const string PrivateKeyXml = "<RSAParameters>PRIVATE_KEY_PLACEHOLDER</RSAParameters>";

        public string serialNumber { get; set; }
        public string emailAddress { get; set; }
        public DateTime? expiryDate { get; set; }

        public static Token DecryptToken(string cypherText)
        {
            // Null, empty or whitespace input skips decryption, and the method returns null.
            var isValid = !string.IsNullOrWhiteSpace(cypherText);

            Token obj = null;

            if (isValid)
            {
                var decryptedText = DecryptText(cypherText);
                obj = JsonConvert.DeserializeObject<Token>(decryptedText);
            }

            return obj;
        }

        private static string DecryptText(string cypherText)
        {
            var rsaPrivateKeyInXmlFormat = new RSACryptoServiceProvider(4096);

            var stringReader = new StringReader(PrivateKeyXml);
            var xmlSerializer = new XmlSerializer(typeof(RSAParameters));
            var parameters = xmlSerializer.Deserialize(stringReader);

            // The imported parameters replace the key generated by the constructor, so the
            // imported key is the one used.
            rsaPrivateKeyInXmlFormat.ImportParameters((RSAParameters)parameters);

            // Decryption uses PKCS#1 v1.5 padding, because fOAEP is false, and reads the result as
            // UTF-16 text, so the encrypting side must match both.
            return Encoding.Unicode.GetString(
                rsaPrivateKeyInXmlFormat.Decrypt(Convert.FromBase64String(cypherText),
                fOAEP: false));
        }
    }
}
