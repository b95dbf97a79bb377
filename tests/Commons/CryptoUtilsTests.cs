/*
 * Exercises CryptoUtils: encryption changes text and round-trips strings and bytes, SHA-512 of a
 * string equals that of its UTF-16 bytes, and XOR decryption undoes XOR encryption with the same
 * key.
 */
using System.Text;
using IXVEVO.ActiveHealth.Commons.Security;
using Xunit;

namespace ActiveHealth.Tests.Commons
{
    public class CryptoUtilsTests
    {
        [Fact]
        public void EncryptionRoundTrips()
        {
            string encrypted = CryptoUtils.EncryptString("transfer settings");
            Assert.NotEqual("transfer settings", encrypted);
            Assert.Equal("transfer settings", CryptoUtils.DecryptString(encrypted));

            byte[] bytes = Encoding.Unicode.GetBytes("a;b|c;d");
            Assert.Equal(bytes, CryptoUtils.DecryptBytes(CryptoUtils.EncryptBytes(bytes)));
        }

        [Fact]
        public void HashAndXorHelpers()
        {
            Assert.Equal(CryptoUtils.HashWithSha512(Encoding.Unicode.GetBytes("abc")), CryptoUtils.HashWithSha512("abc"));
            Assert.NotEqual(CryptoUtils.HashWithSha512("abc"), CryptoUtils.HashWithSha512("abd"));

            // 'A' 65 ^ 'k' 107 = 42 and 'B' 66 ^ 107 = 41, so the expected text is each
            // character's code XORed with the key's, in decimal, joined by colons.
            Assert.Equal("42:41", CryptoUtils.EncryptWithXor("AB", "k"));
            Assert.Equal("us-west-2:pool", CryptoUtils.DecryptWithXor(CryptoUtils.EncryptWithXor("us-west-2:pool", "key"), "key"));
        }
    }
}
