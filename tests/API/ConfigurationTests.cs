/*
 * Checks that general configuration setters write through to the INI-backed properties inside a
 * FileVersioning transaction, and that guarded members of the general and transfer configuration
 * throw when this test assembly calls them.
 */
using System;
using System.IO;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.API.Configuration;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using Xunit;

namespace ActiveHealth.Tests.API
{
    /// <summary>
    /// Shares the ProgramData collection, so it never runs alongside the other classes using those
    /// folders.
    /// </summary>
    [Collection("ProgramData")]
    public class ConfigurationTests
    {
        public ConfigurationTests()
        {
            Directory.CreateDirectory(ActiveHealthConstants.CommonDataFolderPath);
            Machine.RegisterHashes();
        }

        [Fact]
        public void GeneralConfigurationPassesThroughToTheIniSettings()
        {
            FileVersioning.Instance.BeginTransaction();
            ActiveHealthGeneralConfiguration.AccountName = "Contoso";
            ActiveHealthGeneralConfiguration.JsonRetention = true;
            FileVersioning.Instance.Commit();

            Assert.Equal("Contoso", BaseActiveHealthPropertiesIni.AccountName);
            Assert.True(ActiveHealthGeneralConfiguration.JsonRetention);

            // JsonRetention is set back to false so the value does not carry into later tests.
            FileVersioning.Instance.BeginTransaction();
            ActiveHealthGeneralConfiguration.JsonRetention = false;
            FileVersioning.Instance.Commit();
        }

        [Fact]
        public void GuardedMembersRefuseACallerNotSignedByIxvevo()
        {
            bool testMode = BaseActiveHealthPropertiesIni.TestMode;
            // Assert.Throws<Exception> passes only for exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => ActiveHealthGeneralConfiguration.TestMode);
            Assert.Throws<Exception>(() => ActiveHealthGeneralConfiguration.TestMode = !testMode);
            Assert.Throws<Exception>(() => ActiveHealthTransferConfiguration.Type);
            Assert.Throws<Exception>(() => ActiveHealthTransferConfiguration.TransferProperties);
            Assert.Throws<Exception>(() => ActiveHealthTransferConfiguration.ResetToDefault());
            // The refused setter left the INI value as it was.
            Assert.Equal(testMode, BaseActiveHealthPropertiesIni.TestMode);
        }
    }
}
