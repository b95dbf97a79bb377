/*
 * Tests the store that records a SHA-512 hash per file path. The test writes ssfh.bin in the
 * common data folder as encrypted UTF-16 text and loads it into the HashStore singleton. Validate
 * then reports MATCHES, MISSING or DOESNT_MATCH against each file's current bytes. The ProgramData
 * collection keeps these tests from running in parallel with others that use that folder.
 */
using System;
using System.IO;
using System.Text;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using Xunit;

namespace ActiveHealth.Tests.Commons
{
    [Collection("ProgramData")]
    public class HashStoreTests
    {
        private static readonly string HashFile = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ssfh.bin");

        [Fact]
        public void StoredHashesValidateUntilTheFileChanges()
        {
            using (var folder = new TestFolder())
            {
                string state = folder.File("state.json", "[1,2]");
                // Entries are path;hash pairs joined by '|'. The second entry has no ';', and
                // loading must get past it, since the first entry still validates.
                string entries = $"{state};{CryptoUtils.HashWithSha512(File.ReadAllBytes(state))}|broken entry";
                Directory.CreateDirectory(ActiveHealthConstants.CommonDataFolderPath);
                File.WriteAllBytes(HashFile, CryptoUtils.EncryptBytes(Encoding.Unicode.GetBytes(entries)));

                HashStore.Instance.LoadHashesFromFile();

                Assert.Equal(HashStore.HashMatchingResult.MATCHES, HashStore.Instance.Validate(state));
                Assert.Equal(HashStore.HashMatchingResult.MISSING, HashStore.Instance.Validate(state + ".other"));
                File.WriteAllText(state, "[1,2,3]");
                Assert.Equal(HashStore.HashMatchingResult.DOESNT_MATCH, HashStore.Instance.Validate(state));

                // The test host isn't signed by IXVEVO: the store refuses to take new hashes.
                HashStore.Instance.UpdateHash(state);
                Assert.Equal(HashStore.HashMatchingResult.DOESNT_MATCH, HashStore.Instance.Validate(state));
            }
            File.Delete(HashFile);
            HashStore.Instance.LoadHashesFromFile();
        }

        [Fact]
        public void AStoreInAnUnsignedProcessFindsNoFileRegistered()
        {
            // The test host isn't signed by IXVEVO: a new store loads no hashes.
            var store = (HashStore)Activator.CreateInstance(typeof(HashStore), true);
            Assert.Equal(HashStore.HashMatchingResult.MISSING, store.Validate(HashFile));
        }
    }
}
