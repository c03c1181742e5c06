using System;
using System.Text;

namespace CommonLib.HelperCode
{
    public class Base64
    {
        /// <summary>
        /// Encodes a plain text string into a Base64 string
        /// </summary>
        /// <param name="plainText">The plain text to encode</param>
        /// <returns>The encoded Base64 string</returns>
        public static string Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Decodes a Base64 encoded string back into a plain text string
        /// </summary>
        /// <param name="base64EncodedData">The Base64 encoded string to decode</param>
        /// <returns>The decoded plain text string</returns>
        public static string Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            var normalizedText = Encoding.UTF8.GetString(base64EncodedBytes);

            return normalizedText.Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", Environment.NewLine);
        }
    }
}
