using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Hashes for content checks (a 16-byte MD5 appended to file data) and password-based encryption of short
    /// texts (AES with a key derived from the password; salt and IV travel with the cipher text).
    /// </summary>
    public static class CryptoHelpers
    {
        private const int HASH_LENGTH = 16;
        private const int SALT_LENGTH = 16;
        private const int KEY_DERIVATION_ITERATIONS = 10000;

        public static byte[] Hash(byte[] data) => MD5.HashData(data);

        /// <summary> The data followed by its 16-byte hash. </summary>
        public static byte[] AppendHash(byte[] data)
        {
            var result = new byte[data.Length + HASH_LENGTH];
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
            Buffer.BlockCopy(Hash(data), 0, result, data.Length, HASH_LENGTH);
            return result;
        }

        /// <summary> Whether the last 16 bytes are the hash of the bytes before them (as AppendHash writes them). </summary>
        public static bool IsHashCorrect(byte[] dataWithHash)
        {
            if (dataWithHash == null || dataWithHash.Length < HASH_LENGTH)
                return false;
            int dataLength = dataWithHash.Length - HASH_LENGTH;
            var hash = MD5.HashData(new ReadOnlySpan<byte>(dataWithHash, 0, dataLength));
            return hash.AsSpan().SequenceEqual(new ReadOnlySpan<byte>(dataWithHash, dataLength, HASH_LENGTH));
        }

        public static string EncryptString(string plainText, string password)
        {
            var salt = RandomNumberGenerator.GetBytes(SALT_LENGTH);
            using (var aes = Aes.Create())
            {
                aes.Key = deriveKey(password, salt);
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(salt, 0, salt.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary> Reverses EncryptString; throws CryptographicException for a wrong password or damaged text. </summary>
        public static string StringDecrypt(string cipherText, string password)
        {
            var all = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                int ivLength = aes.BlockSize / 8;
                if (all.Length < SALT_LENGTH + ivLength)
                    throw new CryptographicException("The encrypted text is too short.");
                var salt = all.Take(SALT_LENGTH).ToArray();
                aes.Key = deriveKey(password, salt);
                aes.IV = all.Skip(SALT_LENGTH).Take(ivLength).ToArray();
                using (var input = new MemoryStream(all, SALT_LENGTH + ivLength, all.Length - SALT_LENGTH - ivLength))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        private static byte[] deriveKey(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, KEY_DERIVATION_ITERATIONS, HashAlgorithmName.SHA256, 32);
    }
}
