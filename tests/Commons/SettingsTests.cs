/*
 * Checks FileVersioning transactions and the INI settings built on them. Values set between
 * BeginTransaction and Commit are written and read back, while values set with no transaction open
 * leave the file as it was. A repeated INI key keeps its last value, and keys added while other
 * threads read are all kept. Appended strings all reach their file, and a file from AddFile
 * replaces its original only on Commit.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.ActiveHealth.Commons.Utils;
using Xunit;

namespace ActiveHealth.Tests.Commons
{
    [Collection("ProgramData")]
    public class SettingsTests
    {
        public SettingsTests()
        {
            // xUnit builds the class once per test, so before every test the folder for the INI
            // files exists and the hash store is reloaded from whatever hash file is there.
            Directory.CreateDirectory(ActiveHealthConstants.CommonDataFolderPath);
            HashStore.Instance.LoadHashesFromFile();
        }

        [Fact]
        public void IniSettingsSavedInATransactionAreReadBack()
        {
            // The Ini classes are written to and BaseActiveHealthProperties is read from, so the
            // assertions below see the values only once Commit has saved them.
            FileVersioning.Instance.BeginTransaction();
            BaseActiveHealthPropertiesIni.AccountName = "ACME";
            BaseActiveHealthStateIni.TransmissionEnabled = false;
            FileVersioning.Instance.Commit();

            Assert.Equal("ACME", BaseActiveHealthProperties.AccountName);
            Assert.False(BaseActiveHealthProperties.TransmissionEnabled);
            Assert.Contains("AccountName=ACME", File.ReadAllText(Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ActiveHealthProperties.ini")));
            Assert.Contains("TransmissionEnabled=False", File.ReadAllText(Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ActiveHealthState.ini")));

            // A second transaction turns TransmissionEnabled back on for the tests that follow.
            FileVersioning.Instance.BeginTransaction();
            BaseActiveHealthStateIni.TransmissionEnabled = true;
            FileVersioning.Instance.Commit();
        }

        [Fact]
        public void SettingOutsideATransactionIsNotSaved()
        {
            // An earlier test that left a transaction open fails this check rather than hiding a
            // save.
            Assert.False(FileVersioning.Instance.IsActive);
            string ini = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ActiveHealthProperties.ini");
            string before = File.Exists(ini) ? File.ReadAllText(ini) : null;

            BaseActiveHealthPropertiesIni.JsonRetention = true;

            // before is null for a file that doesn't exist, so this also checks that no file was
            // created.
            Assert.Equal(before, File.Exists(ini) ? File.ReadAllText(ini) : null);
        }

        [Fact]
        public void IniKeysRepeatedOrAddedWhileReadingAreKept()
        {
            using (var folder = new TestFolder())
            {
                // A key that the file repeats keeps its last value.
                IniParser ini = IniParser.ForFile(folder.File("settings.ini", "[Main]\r\nLevel=1\r\nLevel=2\r\n"));
                Assert.Equal(2, ini.GetIntSetting("Main", "Level"));

                // Settings added while other threads read the same file are all saved.
                bool adding = true;
                // Three threads keep reading the same key until adding turns false; Volatile makes
                // the flag change visible across threads.
                var readers = Enumerable.Range(0, 3).Select(_ => new Thread(() => { while (Volatile.Read(ref adding)) { ini.GetIntSetting("Main", "Level"); } })).ToList();
                FileVersioning.Instance.BeginTransaction();
                readers.ForEach(t => t.Start());
                for (int i = 0; i < 100; i++)
                {
                    ini.AddSetting("Main", "Key" + i, i);
                }
                Volatile.Write(ref adding, false);
                readers.ForEach(t => t.Join());
                FileVersioning.Instance.Commit();
                for (int i = 0; i < 100; i++)
                {
                    Assert.Equal(i, ini.GetIntSetting("Main", "Key" + i));
                }
            }
        }

        [Fact]
        public void StringsAppendedToOnePathAreAllWritten()
        {
            using (var folder = new TestFolder())
            {
                string status = Path.Combine(folder.Path, "status.txt");
                FileVersioning.Instance.BeginTransaction();
                FileVersioning.Instance.AppendString(new FileInfo(status), "1");
                FileVersioning.Instance.AppendString(new FileInfo(status), "2");
                FileVersioning.Instance.Commit();
                // Appends land on separate lines, with Environment.NewLine between them and none
                // after the last.
                Assert.Equal("1" + Environment.NewLine + "2", File.ReadAllText(status));
            }
        }

        [Fact]
        public void TempFilesReplaceTheOriginalOnlyOnCommit()
        {
            using (var folder = new TestFolder())
            {
                var original = new FileInfo(folder.File("state.json", "old"));

                FileVersioning.Instance.BeginTransaction();
                FileInfo temp = FileVersioning.Instance.AddFile(original);
                File.WriteAllText(temp.FullName, "new");
                // Beginning again before Commit starts over: the temp file added earlier isn't
                // applied by the Commit that follows, so the original keeps its text.
                FileVersioning.Instance.BeginTransaction();
                FileVersioning.Instance.Commit();
                Assert.Equal("old", File.ReadAllText(original.FullName));

                FileVersioning.Instance.BeginTransaction();
                temp = FileVersioning.Instance.AddFile(original);
                File.WriteAllText(temp.FullName, "new");
                FileVersioning.Instance.Commit();
                Assert.Equal("new", File.ReadAllText(original.FullName));
                // The applying Commit leaves no temp file behind.
                Assert.False(File.Exists(temp.FullName));
            }
        }
    }
}
