using System.IO;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using Xunit;

namespace ActiveHealth.Tests.Commons
{
    [Collection("ProgramData")]
    public class SettingsTests
    {
        public SettingsTests()
        {
            Directory.CreateDirectory(ActiveHealthConstants.CommonDataFolderPath);
            HashStore.Instance.LoadHashesFromFile();
        }

        [Fact]
        public void IniSettingsSavedInATransactionAreReadBack()
        {
            FileVersioning.Instance.BeginTransaction();
            BaseActiveHealthPropertiesIni.AccountName = "ACME";
            BaseActiveHealthStateIni.TransmissionEnabled = false;
            FileVersioning.Instance.Commit();

            Assert.Equal("ACME", BaseActiveHealthProperties.AccountName);
            Assert.False(BaseActiveHealthProperties.TransmissionEnabled);
            Assert.Contains("AccountName=ACME", File.ReadAllText(Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ActiveHealthProperties.ini")));
            Assert.Contains("TransmissionEnabled=False", File.ReadAllText(Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ActiveHealthState.ini")));

            FileVersioning.Instance.BeginTransaction();
            BaseActiveHealthStateIni.TransmissionEnabled = true;
            FileVersioning.Instance.Commit();
        }

        [Fact]
        public void SettingOutsideATransactionIsNotSaved()
        {
            Assert.False(FileVersioning.Instance.IsActive);
            string ini = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ActiveHealthProperties.ini");
            string before = File.Exists(ini) ? File.ReadAllText(ini) : null;

            BaseActiveHealthPropertiesIni.JsonRetention = true;

            Assert.Equal(before, File.Exists(ini) ? File.ReadAllText(ini) : null);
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
                FileVersioning.Instance.BeginTransaction();
                FileVersioning.Instance.Commit();
                Assert.Equal("old", File.ReadAllText(original.FullName));

                FileVersioning.Instance.BeginTransaction();
                temp = FileVersioning.Instance.AddFile(original);
                File.WriteAllText(temp.FullName, "new");
                FileVersioning.Instance.Commit();
                Assert.Equal("new", File.ReadAllText(original.FullName));
                Assert.False(File.Exists(temp.FullName));
            }
        }
    }
}
