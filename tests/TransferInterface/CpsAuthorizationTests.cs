/*
 * Checks the CPS reader and the authorization controller against configuration files written into
 * a temporary folder. The tests cover values read by type, a missing file under a forced cache,
 * and which intervention level a set of flags raises. Each test writes its files under its own
 * application name. AuthorizationController keeps IsAuthenticated as static state between calls.
 */
using System;
using ActiveHealth.Tests.Support;
using IXVEVO.Smarttce.TransferInterface.AuthorizationControl;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using Xunit;

namespace ActiveHealth.Tests.TransferInterface
{
    public class CpsAuthorizationTests : IDisposable
    {
        /// <summary>
        /// CpsForceCached is true, so a reader built from these properties has to find the file
        /// that Cached wrote.
        /// </summary>
        private class Properties : ICpsProperties
        {
            public string CpsApplicationName { get; set; }
            public string CpsApplicationVersion => "2.1";
            public string CpsBaseFolder { get; set; }
            public bool CpsForceCached => true;
            public bool CpsItgEnvironment => false;
        }

        private readonly TestFolder _folder = new TestFolder();

        /// <summary>
        /// Writes the labels under folder\app\2.1 and returns properties that point at that same
        /// folder and application name.
        /// </summary>
        private Properties Cached(string app, params (string, string)[] labels)
        {
            var properties = new Properties { CpsApplicationName = app, CpsBaseFolder = _folder.Path };
            CpsFiles.Write(_folder.Path, app, properties.CpsApplicationVersion, labels);
            return properties;
        }

        [Fact]
        public void CachedConfigurationIsReadByType()
        {
            var file = new CpsConfigFile(Cached("Reader", ("CloudDestination", "KINESIS"), ("CompressedPayload", "TRUE"),
                ("DaysBeforeCPSExpiration", "7"), ("Ratio", "0.5"), ("Broken", "seven")));

            Assert.Equal("KINESIS", file.ReadStringProperty("CloudDestination"));
            Assert.True(file.ReadBoolProperty("CompressedPayload"));
            Assert.Equal(7, file.ReadIntProperty("DaysBeforeCPSExpiration"));
            Assert.Equal(0.5, file.ReadDoubleProperty("Ratio"));
            // A value that is not a number reads as null instead of throwing, and so does a
            // missing label.
            Assert.Null(file.ReadIntProperty("Broken"));
            Assert.Null(file.ReadBoolProperty("Missing"));
            file.CloseFile();
        }

        [Fact]
        public void ForcedCacheWithoutAFileThrows()
        {
            var properties = new Properties { CpsApplicationName = "Nothing", CpsBaseFolder = _folder.Path };
            // Assert.Throws requires exactly Exception, not a subtype, so a more specific
            // exception type would fail this test.
            Assert.Throws<Exception>(() => new CpsConfigFile(properties));
        }

        [Fact]
        public void TheFirstFlagSetDecidesTheInterventionLevel()
        {
            // A flag set to false raises nothing, so authorization succeeds.
            AuthorizationController.DoAuthorization(Cached("Clean", ("AppUninstall", "false")));
            Assert.True(AuthorizationController.IsAuthenticated);

            // Together these four cases fix the order: uninstall over disable over stop over hold,
            // whatever other flags appear with them.
            Assert.Equal(ControlInterventionLevel.UNINSTALL, Assert.Throws<AuthorizationControlException>(() =>
                AuthorizationController.DoAuthorization(Cached("All", ("TransferDataHold", "true"), ("AppDisable", "true"), ("AppUninstall", "true")))).InterventionLevel);
            Assert.Equal(ControlInterventionLevel.DISABLE, Assert.Throws<AuthorizationControlException>(() =>
                AuthorizationController.DoAuthorization(Cached("Disable", ("TransferDataStop", "true"), ("AppDisable", "true")))).InterventionLevel);
            Assert.Equal(ControlInterventionLevel.STOP, Assert.Throws<AuthorizationControlException>(() =>
                AuthorizationController.DoAuthorization(Cached("Stop", ("TransferDataHold", "true"), ("TransferDataStop", "true")))).InterventionLevel);
            Assert.Equal(ControlInterventionLevel.HOLD, Assert.Throws<AuthorizationControlException>(() =>
                AuthorizationController.DoAuthorization(Cached("Hold", ("TransferDataHold", "true")))).InterventionLevel);
        }

        [Fact]
        public void AnOrderAfterASuccessfulAuthorizationLeavesItUnauthorized()
        {
            AuthorizationController.DoAuthorization(Cached("Clean", ("AppUninstall", "false")));
            // A successful earlier call does not protect later ones; this failing call clears
            // IsAuthenticated.
            Assert.Throws<AuthorizationControlException>(() => AuthorizationController.DoAuthorization(Cached("Hold", ("TransferDataHold", "true"))));

            Assert.False(AuthorizationController.IsAuthenticated);
        }

        public void Dispose()
        {
            _folder.Dispose();
        }
    }
}
