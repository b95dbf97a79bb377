/*
 * Runs Program.PostInstall against registry keys seeded for each test and checks what it writes.
 * One test seeds SMBIOS data and a BIOS manufacturer and expects product settings, OEM
 * information, an extracted logo and a launcher URL protocol. The unseeded tests expect the help
 * escalation values instead. A fourth test reads the application manifest straight out of the
 * program's PE file. The constructor seeds keys before each test, and Dispose clears the
 * escalation values before disposing the machine field, so each test starts from the same
 * registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Xml.Linq;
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

        /// <summary>
        /// xUnit builds a new instance for each test, so these keys are seeded again before every
        /// test.
        /// </summary>
        public PostInstallTests()
        {
            Machine.Set(@"Software\MellaDor\HPActiveSupport\HPHC");
            Machine.Set(OEMInformation);
        }

        [Fact]
        public void ASignatureImageGetsTheSettingsTheOEMInformationTheLogoAndTheLauncherProtocol()
        {
            // Only this test sets SMBIOS data and a BIOS manufacturer; the tests without them get
            // the help and support values instead of the settings, logo and protocol.
            Machine.Set(@"SYSTEM\CurrentControlSet\services\mssmbios\Data", "SMBiosData", Encoding.Default.GetBytes("\0\0FBYTE#3X7Rbg.\0"));
            Machine.Set(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", "MellaDor");

            Program.PostInstall();

            Assert.Equal("0", Machine.Get(Registry.LocalMachine, @"Software\MellaDor\HPActiveSupport\HPSF", "NotifyTray"));
            Assert.Equal("1", Machine.Get(Registry.LocalMachine, @"Software\MellaDor\HPActiveSupport\HPHC", "Install"));
            // HelpCustomized is 0 here and 1 in the next test, so it shows which of the two
            // branches ran.
            Assert.Equal(0, Machine.Get(Registry.LocalMachine, OEMInformation, "HelpCustomized"));
            Assert.Equal("MellaDor", Machine.Get(Registry.LocalMachine, OEMInformation, "Manufacturer"));
            Assert.EndsWith(@"\MellaDor\images\hp_logo_100x100.bmp", (string)Machine.Get(Registry.LocalMachine, OEMInformation, "Logo"));
            // Mono maps the backslashes but not the case: the logo is extracted to Images.
            byte[] bmp = File.ReadAllBytes(Path.Combine(Machine.CommonData, "MellaDor", "Images", "hp_logo_100x100.bmp"));
            // A bitmap file starts with "BM", so the extracted file is a real image and not an
            // empty one.
            Assert.Equal("BM", Encoding.ASCII.GetString(bmp, 0, 2));
            // The program path is quoted so a path with spaces stays one argument, and %1 passes
            // the launched URL to HPSF.exe.
            Assert.Equal("\"" + Program.InstallUtilities.getMainAppPath() + "HPSF.exe\" %1", Machine.Get(Registry.ClassesRoot, @"DORDALIOLauncher\shell\open\command", ""));
            // An empty "URL Protocol" value is what marks the class as a URL protocol handler.
            Assert.Equal("", Machine.Get(Registry.ClassesRoot, "DORDALIOLauncher", "URL Protocol"));
            // WarnOnOpen 0 lets the protocol open without Internet Explorer's warning prompt.
            Assert.Equal(0, Machine.Get(Registry.LocalMachine, @"Software\Microsoft\Internet Explorer\ProtocolExecute\DORDALIOLauncher", "WarnOnOpen"));
        }

        [Fact]
        public void AnyOtherImageGetsTheHelpAndSupportKeys()
        {
            Program.PostInstall();

            Assert.Equal("mshelp://OEM/?id=hp.psg.escalation", Machine.Get(Registry.LocalMachine, escalation, "RedirectUrl"));
            Assert.Equal("mshelp://OEM/?id=hp.psg.csescalation", Machine.Get(Registry.LocalMachine, escalation, "CSS"));
            Assert.Equal(1, Machine.Get(Registry.LocalMachine, OEMInformation, "HelpCustomized"));
            // This branch writes no logo value at all.
            Assert.Null(Machine.Get(Registry.LocalMachine, OEMInformation, "Logo"));
        }

        [Fact]
        public void AnEscalationPageAlreadySetIsKept()
        {
            Machine.Set(escalation, "RedirectUrl", "mshelp://OEM/?id=own.page");

            Program.PostInstall();

            Assert.Equal("mshelp://OEM/?id=own.page", Machine.Get(Registry.LocalMachine, escalation, "RedirectUrl"));
            // When RedirectUrl already exists, CSS is not written either.
            Assert.Null(Machine.Get(Registry.LocalMachine, escalation, "CSS"));
        }

        [Fact]
        public void TheProgramsManifestDeclaresWindows10SoThatItsOEMInformationBranchRuns()
        {
            // Without it, .NET Framework reports Windows 10 and 11 as 6.2 and IsWin10 is never true.
            XNamespace compatibility = "urn:schemas-microsoft-com:compatibility.v1";
            XDocument manifest = XDocument.Parse(Manifest(typeof(Program).Assembly.Location));

            // This GUID is the supportedOS Id for Windows 10.
            Assert.Contains("{8e0f7a12-bfb3-4fe8-b9a5-48fd50a15a9a}", manifest.Descendants(compatibility + "supportedOS").Select(os => (string)os.Attribute("Id")));
        }

        /// <summary>The exe's RT_MANIFEST resource: type 24, then its first name and first language.</summary>
        private static string Manifest(string exe)
        {
            using (var pe = new PEReader(File.OpenRead(exe)))
            {
                // The reader starts at the resource table, and every offset inside the resource
                // directory is relative to that start, so offsets can be assigned to table.Offset
                // unchanged.
                BlobReader table = pe.GetSectionData(pe.PEHeaders.PEHeader.ResourceTableDirectory.RelativeVirtualAddress).GetReader();
                // Walks three directory levels: the root entry with id 24, then the first entry at
                // the name level, then the first at the language level. The result is the offset
                // of a data entry.
                table.Offset = ResourceEntry(ref table, ResourceEntry(ref table, ResourceEntry(ref table, 0, 24), -1), -1);
                // A data entry begins with the data's RVA and then its size, both 32-bit.
                int address = table.ReadInt32(), size = table.ReadInt32();
                // The RVA selects the section holding the bytes; a leading byte order mark is
                // trimmed so XDocument.Parse accepts the text.
                return Encoding.UTF8.GetString(pe.GetSectionData(address).GetContent(0, size).ToArray()).TrimStart('\uFEFF');
            }
        }

        /// <summary>
        /// Returns the target offset of the first entry in the directory at this offset whose id
        /// matches, or of its first entry when id is negative.
        /// </summary>
        private static int ResourceEntry(ref BlobReader table, int directory, int id)
        {
            // A directory header is 16 bytes: the counts of named and id entries sit at bytes 12
            // and 14, and the 8-byte entries follow right after them.
            table.Offset = directory + 12;
            // Named and id entries are scanned together; for example, 0 named and 3 id entries
            // give 3 passes.
            int entries = table.ReadUInt16() + table.ReadUInt16();
            for (int i = 0; i < entries; i++)
            {
                // The high bit of the offset flags a subdirectory; masking it off leaves the plain
                // offset from the table start.
                int name = table.ReadInt32(), offset = table.ReadInt32() & 0x7FFFFFFF;
                // A named entry has the high bit set in its name field, so it never equals a
                // positive id like 24.
                if (id < 0 || name == id)
                {
                    return offset;
                }
            }
            // Thrown when no entry matches, including when the directory is empty.
            throw new InvalidDataException("The program has no resource " + id);
        }

        public void Dispose()
        {
            // Mono keeps this key's values in memory past the deletion of its tree (its name holds
            // "\\" and "//"), so they are removed one by one first.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(escalation, true))
            {
                // The null-conditional covers a key that was never created, and false keeps
                // DeleteValue from throwing on a missing value.
                key?.DeleteValue("RedirectUrl", false);
                key?.DeleteValue("CSS", false);
            }
            machine.Dispose();
        }
    }
}
