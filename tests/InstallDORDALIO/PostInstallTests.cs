using System;
using System.IO;
using System.Text;
using InstallDORDALIO;
using Microsoft.Win32;
using Xunit;

namespace ActiveHealth.Tests.InstallDORDALIO
{
    /// <summary>Main's post-install work in Mono's registry.</summary>
    [Collection("InstallDORDALIO")]
    public sealed class PostInstallTests : IDisposable
    {
        private const string OEMInformation = @"Software\Microsoft\Windows\CurrentVersion\OEMInformation";
        private const string escalation = @"Software\Microsoft\Assistance\Client\1.0\Namespaces\OEM\TopicProperties\\mshelp://help/?id=escalation";
        private readonly Machine machine = new Machine();

        public PostInstallTests()
        {
            Machine.Set(@"Software\MellaDor\HPActiveSupport\HPHC");
            Machine.Set(OEMInformation);
        }

        [Fact]
        public void ASignatureImageGetsTheSettingsTheOEMInformationTheLogoAndTheLauncherProtocol()
        {
            Machine.Set(@"SYSTEM\CurrentControlSet\services\mssmbios\Data", "SMBiosData", Encoding.Default.GetBytes("\0\0FBYTE#3X7Rbg.\0"));
            Machine.Set(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", "MellaDor");

            Program.PostInstall();

            Assert.Equal("0", Machine.Get(Registry.LocalMachine, @"Software\MellaDor\HPActiveSupport\HPSF", "NotifyTray"));
            Assert.Equal("1", Machine.Get(Registry.LocalMachine, @"Software\MellaDor\HPActiveSupport\HPHC", "Install"));
            Assert.Equal(0, Machine.Get(Registry.LocalMachine, OEMInformation, "HelpCustomized"));
            Assert.Equal("MellaDor", Machine.Get(Registry.LocalMachine, OEMInformation, "Manufacturer"));
            Assert.EndsWith(@"\MellaDor\images\hp_logo_100x100.bmp", (string)Machine.Get(Registry.LocalMachine, OEMInformation, "Logo"));
            // Mono maps the backslashes but not the case: the logo is extracted to Images.
            byte[] bmp = File.ReadAllBytes(Path.Combine(Machine.CommonData, "MellaDor", "Images", "hp_logo_100x100.bmp"));
            Assert.Equal("BM", Encoding.ASCII.GetString(bmp, 0, 2));
            Assert.Equal("\"" + Program.InstallUtilities.getMainAppPath() + "HPSF.exe\" %1", Machine.Get(Registry.ClassesRoot, @"DORDALIOLauncher\shell\open\command", ""));
            Assert.Equal("", Machine.Get(Registry.ClassesRoot, "DORDALIOLauncher", "URL Protocol"));
            Assert.Equal(0, Machine.Get(Registry.LocalMachine, @"Software\Microsoft\Internet Explorer\ProtocolExecute\DORDALIOLauncher", "WarnOnOpen"));
        }

        [Fact]
        public void AnyOtherImageGetsTheHelpAndSupportKeys()
        {
            Program.PostInstall();

            Assert.Equal("mshelp://OEM/?id=hp.psg.escalation", Machine.Get(Registry.LocalMachine, escalation, "RedirectUrl"));
            Assert.Equal("mshelp://OEM/?id=hp.psg.csescalation", Machine.Get(Registry.LocalMachine, escalation, "CSS"));
            Assert.Equal(1, Machine.Get(Registry.LocalMachine, OEMInformation, "HelpCustomized"));
            Assert.Null(Machine.Get(Registry.LocalMachine, OEMInformation, "Logo"));
        }

        [Fact]
        public void AnEscalationPageAlreadySetIsKept()
        {
            Machine.Set(escalation, "RedirectUrl", "mshelp://OEM/?id=own.page");

            Program.PostInstall();

            Assert.Equal("mshelp://OEM/?id=own.page", Machine.Get(Registry.LocalMachine, escalation, "RedirectUrl"));
            Assert.Null(Machine.Get(Registry.LocalMachine, escalation, "CSS"));
        }

        public void Dispose()
        {
            // Mono keeps this key's values in memory past the deletion of its tree (its name holds
            // "\\" and "//"), so they are removed one by one first.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(escalation, true))
            {
                key?.DeleteValue("RedirectUrl", false);
                key?.DeleteValue("CSS", false);
            }
            machine.Dispose();
        }
    }
}
