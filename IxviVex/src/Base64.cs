using System;
using System.Text;

namespace IxviVex
{
    static class Base64
    {
        /// <summary>
        /// Encodes the UTF-8 bytes of the text. A null text throws.
        /// </summary>
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
