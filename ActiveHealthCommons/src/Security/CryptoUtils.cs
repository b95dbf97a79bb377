/*
 * Wraps Windows DPAPI (ProtectedData) for strings and byte arrays, and adds SHA-512 hashing,
 * PBKDF2 password hashing and a repeating-key XOR text transform. All four DPAPI methods share one
 * entropy array and the CurrentUser scope, so only the same Windows user with the same entropy
 * bytes can unprotect the data. Strings pass through UTF-16 (Encoding.Unicode) and Base64 in both
 * directions. The decrypt methods return null on any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.ActiveHealth.Commons.Security
{
    public class CryptoUtils
    {
        /// <summary>
        /// Built once when the type loads, by replacing characters in a fixed string and taking its
        /// UTF-16 bytes; any change here leaves all previously protected data unreadable.
        /// </summary>
        static byte[] entropy = System.Text.Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER".Replace('a', 'e').Replace('s', 'z').Replace('c', 'k'));

        public static string EncryptString(string input)
        {
            byte[] encryptedData = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.Unicode.GetBytes(input),
                entropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        /**
         * Encrypts a given text (something like an array of byte - base64 or bytes)
         */
        public static Byte[] EncryptBytes(byte[] input)
        {
            return System.Security.Cryptography.ProtectedData.Protect(
                input,
                entropy,
                DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Expects the Base64 that EncryptString produces; bad Base64, data from another user or
        /// different entropy all reach the empty catch and give null.
        /// </summary>
        public static string DecryptString(string encryptedData)
        {
            try
            {
                byte[] decryptedData = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(decryptedData);
            }
            catch
            {
            }

            return null;
        }

        /**
         * Decrypts a given text (something like an array of byte - base64 or bytes)
         */
        public static Byte[] DecryptBytes(byte[] encryptedData)
        {
            try
            {
                return System.Security.Cryptography.ProtectedData.Unprotect(
                    encryptedData,
                    entropy,
                    DataProtectionScope.CurrentUser);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of the string, so the result differs from a hash of its UTF-8
        /// bytes; the 64-byte digest becomes an 88-character Base64 string.
        /// </summary>
        public static string HashWithSha512(string data)
        {
            using (SHA512 shaHash = new SHA512Managed())
            {
                return Convert.ToBase64String(shaHash.ComputeHash(Encoding.Unicode.GetBytes(data)));
            }
        }

        public static string HashWithSha512(byte[] data)
        {
            using (SHA512 shaHash = new SHA512Managed())
            {
                return Convert.ToBase64String(shaHash.ComputeHash(data));
            }
        }

        /// <summary>
        /// work is the PBKDF2 iteration count, and Rfc2898DeriveBytes needs a salt of at least 8
        /// bytes; 2048 derived bytes give a 2732-character Base64 string.
        /// </summary>
        public static string SecurePasswordHash(string password, byte[] salt, int work)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, work))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(2048));
            }
        }

        /// <summary>
        /// XORs each UTF-16 code unit with the key character at the same index modulo the key
        /// length and joins the numbers with colons: text "AB" with key "k" gives 65^107=42 and
        /// 66^107=41, so "42:41". An empty key makes i % key.Length throw.
        /// </summary>
        public static string EncryptWithXor(string text, string key)
        {
            var textChars = new List<uint>();

            for (int i = 0; i < text.Length; i++)
            {
                textChars.Add((uint)text[i] ^ (uint)key[i % key.Length]);
            }

            return string.Join(":", textChars);
        }

        /// <summary>
        /// Reverses EncryptWithXor: it splits on colons, parses each part as uint (a non-numeric
        /// part throws), XORs it with the same key position and casts it to char, so "42:41" with
        /// key "k" gives "AB".
        /// </summary>
        public static string DecryptWithXor(string text, string key)
        {
            var textCharsString = text.Split(':').ToList();

            var textChars = new List<uint>(textCharsString.ConvertAll(s => uint.Parse(s)));
            var result = new StringBuilder();

            for (int i = 0; i < textChars.Count; i++)
            {
                result.Append((char)(textChars[i] ^ key[i % key.Length]));
            }

            return result.ToString();
        }
    }
}
