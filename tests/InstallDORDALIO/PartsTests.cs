using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using ActiveHealth.Tests.Support;
using InstallDORDALIO;
using IXVEVO.SupportFramework.Common.Utilities;
using Xunit;

namespace ActiveHealth.Tests.InstallDORDALIO
{
    /// <summary>ProductInfo, DebugLog and DynamicInvoke, as the post-install work uses them.</summary>
    [Collection("InstallDORDALIO")]
    public sealed class PartsTests : IDisposable
    {
        private readonly Machine machine = new Machine();
        private readonly TestFolder folder = new TestFolder();

        [Fact]
        public void GetINIValueReadsTheValueUpToTheLineEnd()
        {
            string ini = folder.File("RStone.ini", "[Info]\r\npcsubbrand=Pavilion\r\nOTHER=1\r\n");

            Assert.Equal("Pavilion", new ProductInfo().getINIValue(ini, "PCSUBBRAND="));
            Assert.Equal("", new ProductInfo().getINIValue(ini, "MISSING="));
        }

        [Fact]
        public void TheSignatureFeatureByteCountsOnlyOnAPairBoundary()
        {
            Machine.Set(@"SYSTEM\CurrentControlSet\services\mssmbios\Data", "SMBiosData", Encoding.Default.GetBytes("FBYTE#3bg7.\0"));

            Assert.False(new ProductInfo().IsMicrosoftSignature);
        }

        [Fact]
        public void DebugLogWritesTheLogWhenItsFlagIsSet()
        {
            Machine.Set(@"Software\MellaDor\DORDALIOTest", "debug", "True");
            // Init takes the flag's key from the system drive unless it is given; Mono has none.
            DebugLog.DebugFlagRegKeyPath = @"Software\MellaDor\DORDALIOTest";
            DebugLog.LogFolder = folder.Path;
            try
            {
                DebugLog.Init("InstallDORDALIO", true);
                Program.LogMessage("Set Notify Tray Flag to 0");
                DebugLog.Flush();
            }
            finally
            {
                DebugLog.IsDebug = false;
            }

            Assert.Contains(": Set Notify Tray Flag to 0", File.ReadAllText(Path.Combine(folder.Path, "InstallDORDALIO.log")));
        }

        [Fact]
        public void DynamicInvokeRefusesAnUnsignedAssembly()
        {
            // The debug flag is read from a key whose path takes the system drive, which Mono has
            // not; the test sets it to "off" as that read does on a machine without the key.
            typeof(DynamicInvoke).GetField("debugLogFlag", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            string unsigned = typeof(DynamicInvoke).Assembly.Location;

            Assert.False(InstallUtils.verifyHPSignature(unsigned));
            Assert.Null(DynamicInvoke.Invoke(unsigned, "InstallDORDALIO.ActionLogConversion.ActionLogCommon", "CommonLogPath"));
        }

        [Fact]
        public void DynamicInvokeParsesAnEnumFromTheNameItIsGiven()
        {
            typeof(DynamicInvoke).GetField("debugLogFlag", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            // Begins behind the signature check: the assembly stands in the cache that a verified load fills.
            var assemblies = (Hashtable)typeof(DynamicInvoke).GetField("AssemblyReferences", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            assemblies["HP.SupportFramework.UI"] = typeof(DynamicInvoke).Assembly;
            try
            {
                Assert.Equal(DebugLog.IndentType.Outdent, DynamicInvoke.Invoke("HP.SupportFramework.UI", "IXVEVO.SupportFramework.Common.Utilities.DebugLog+IndentType", null, "Outdent"));
            }
            finally
            {
                assemblies.Remove("HP.SupportFramework.UI");
            }
        }

        public void Dispose()
        {
            folder.Dispose();
            machine.Dispose();
        }
    }
}
