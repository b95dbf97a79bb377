/*
 * Builds the pieces of Apollo request signing: one UTC timestamp format shared by the apollo-date
 * header and the signing key, HMAC digests rendered as lowercase hex, and string-to-byte
 * conversions.
 */
using System.Text;
using System;
using System.Security.Cryptography;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using System.Globalization;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform
{
    internal class AdpUtils
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(AdpUtils));

        /// <summary>
        /// The quoted T and the trailing " UTC" are literal text; invariant culture keeps digits
        /// and separators the same on every machine locale.
        /// </summary>
        public const string UTC_FORMATTED = "yyyy-MM-dd'T'HH:mm:ss UTC";

        public static string UtcNowFormattedTimestamp()
        {
            return DateTime.UtcNow.ToString(UTC_FORMATTED, CultureInfo.InvariantCulture);
        }

        public static string FormattedUtcTimeForAuthorization(DateTime utc)
        {
            return utc.ToString(UTC_FORMATTED, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The key is the secret and the formatted time joined by one space, UTF-8 encoded, and the
        /// body is signed with HMAC-MD5, so the server must receive the identical time string in
        /// apollo-date for the token to match.
        /// </summary>
        public static string assembleAuthToken(string secretKey, byte[] buffer, string utcFormatted)
        {
            byte[] key = GetBytesFromEncodedString(String.Format("{0} {1}", secretKey, utcFormatted), Encoding.UTF8);
            return computeHmacMd5Hash(key, buffer);
        }

        public static string computeHmacSha1Hash(byte[] key, byte[] buffer)
        {
            byte[] hash = null;

            using (HMACSHA1 hmacsha1 = new HMACSHA1(key))
            {
                hash = hmacsha1.ComputeHash(buffer);
            }

            return ByteArrayToString(hash);
        }

        public static string computeHmacMd5Hash(byte[] key, byte[] buffer)
        {
            byte[] hash = null;

            using (HMACMD5 hmacmd5 = new HMACMD5(key))
            {
                hash = hmacmd5.ComputeHash(buffer);
            }

            return ByteArrayToString(hash);
        }

        /// <summary>
        /// Copies the raw UTF-16 code units in memory order, two bytes per char, so "ab" yields
        /// four bytes.
        /// </summary>
        public static byte[] GetBytesEncodingAgnostic(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static byte[] GetBytesFromEncodedString(string str, Encoding encoding)
        {
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// For example {0x0A, 0xFF} becomes "0A-FF" and then "0aff".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            //This converts the hyphen delimited hex string to a none delimited string in lower case:
            return BitConverter.ToString(ba).Replace("-", "").ToLower();
        }
    }
}
