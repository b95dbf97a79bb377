/*
 * Runs the real collection agents through AgentRunnerTests.Run against WMI data built from one
 * JSON template with placeholders for the OS version and the PnP devices. Each test reads the
 * DataClasses of the single batch and checks the records under their keys. Tests that run twice
 * register the state file first so the agent reads what the previous run stored, which makes
 * change-only and merge behaviour visible. The Biosphere test feeds its audit log through a
 * subclass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActiveHealth.Tests.API;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.Agents.Biosphere;
using IXVEVO.ActiveHealth.Agents.Memory;
using IXVEVO.ActiveHealth.Agents.OperatingSystem;
using IXVEVO.ActiveHealth.Agents.PnPDevice;
using IXVEVO.ActiveHealth.Agents.RealTimeClock;
using IXVEVO.ActiveHealth.Agents.User;
using IXVEVO.ActiveHealth.API.Agents;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Properties;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActiveHealth.Tests.Agents
{
    [Collection("ProgramData")]
    public class AgentTests
    {
        /// <summary>
        /// VERSION and DEVICES are text placeholders that UseWmi replaces; DEVICES sits inside a
        /// JSON array.
        /// </summary>
        private const string Wmi = @"{
  ""root\\cimv2"": {
    ""Win32_OperatingSystem"": [ { ""FreePhysicalMemory"": 8388608, ""TotalVirtualMemorySize"": 33554432, ""FreeVirtualMemory"": 16777216,
      ""Manufacturer"": ""Microsoft Corporation"", ""Caption"": ""Windows 10 Pro"", ""Version"": ""VERSION"", ""Locale"": ""0409"", ""CurrentTimeZone"": 60, ""BootDevice"": ""\\Device\\HarddiskVolume1"" } ],
    ""Win32_PageFileUsage"": [ { ""Name"": ""C:\\pagefile.sys"", ""AllocatedBaseSize"": 2048 } ],
    ""Win32_ComputerSystem"": [ { ""TotalPhysicalMemory"": 17179869184, ""Name"": ""PC-1"", ""Manufacturer"": ""IXVEVO"", ""Model"": ""EliteBook 840"", ""SystemType"": ""x64-based PC"", ""NumberOfProcessors"": 1 } ],
    ""Win32_Processor"": [ { ""Name"": ""Core i7"" } ],
    ""Win32_BaseBoard"": [ { ""Product"": ""8079"", ""SerialNumber"": ""PGHBN0AB65C234"" } ],
    ""Win32_ComputerSystemProduct"": [ { ""IdentifyingNumber"": ""5CG5123XYZ"", ""UUID"": ""4C4C4544-0042-3510-8052-B4C04F4D3732"" } ],
    ""Win32_PnPEntity"": [ DEVICES ]
  },
  ""root\\wmi"": { ""MS_SystemInformation"": [ { ""SystemSKU"": ""3ZH04UT#ABA"" } ] }
}";

        /// <summary>
        /// Three PnP devices: one with status OK, one with status Error and error code 22, one with
        /// status Pred Fail.
        /// </summary>
        private const string Camera = @"{ ""Name"": ""Camera"", ""Status"": ""OK"", ""DeviceID"": ""USB\\CAM"", ""Service"": ""usbvideo"", ""ConfigManagerErrorCode"": 0 }";
        private const string Mouse = @"{ ""Name"": ""Mouse"", ""Status"": ""Error"", ""DeviceID"": ""HID\\MOUSE"", ""Service"": ""mouhid"", ""ConfigManagerErrorCode"": 22 }";
        private const string Disk = @"{ ""Name"": ""Disk"", ""Status"": ""Pred Fail"", ""DeviceID"": ""SCSI\\DISK"", ""Service"": ""disk"", ""ConfigManagerErrorCode"": 0 }";

        /// <summary>
        /// HKLM key whose BORN_ON_DATE value the first test sets and deletes.
        /// </summary>
        private const string Warranty = @"SOFTWARE\Wow6432Node\MellaDor\HPActiveSupport\HPSF\Warranty";

        public AgentTests()
        {
            Machine.ClearProgramData();
            Machine.RegisterHashes();
        }

        /// <summary>
        /// Devices are joined with commas into the array; none leaves it empty, so the default call
        /// supplies no devices.
        /// </summary>
        private static void UseWmi(string version = "10.0.19045", params string[] devices)
        {
            Machine.UseWmi(Wmi.Replace("VERSION", version).Replace("DEVICES", string.Join(",", devices)));
        }

        private static string StateOf<T>() => Path.Combine(ActiveHealthConstants.AgentStateFolder, typeof(T).FullName + ".dat");

        private static JToken Run(IAgentLoader loader)
        {
            // Expects exactly one batch and returns its DataClasses object, so an absent key reads
            // as null.
            return JObject.Parse(File.ReadAllText(AgentRunnerTests.Run(loader).Single().FullName))["DataClasses"];
        }

        private static IAgentLoader AllAgents(TestFolder folder)
        {
            // LoaderFor copies without overwriting, so each of these seven types must come from
            // its own assembly file.
            return AgentRunnerTests.LoaderFor(folder, new[] { typeof(BiosphereAgent), typeof(MemoryAgent), typeof(OperatingSystemAgent), typeof(PnPDeviceAgent),
                typeof(RealTimeClockAgent), typeof(IXVEVO.ActiveHealth.Agents.System.SystemAgent), typeof(UserAgent) }.Select(t => t.Assembly.Location).ToArray());
        }

        [Fact]
        public void EveryAgentCollectsItsRecordThroughTheRunner()
        {
            UseWmi("10.0.19045", Camera);
            // CreateSubKey opens or creates the key; the finally removes the whole tree.
            var warranty = Registry.LocalMachine.CreateSubKey(Warranty);
            warranty.SetValue("BORN_ON_DATE", "20210315");
            try
            {
                using (var folder = new TestFolder())
                {
                    var records = Run(AllAgents(folder));

                    var memory = records["7.8"].Single();
                    // 16384 and 8192 equal the WMI's 17179869184 bytes of total and 8388608 KB of
                    // free physical memory, each in MB.
                    Assert.Equal(16384, (long)memory["3"]);
                    Assert.Equal(8192, (long)memory["4"]);
                    Assert.Equal(@"C:\pagefile.sys", (string)memory["8"]);

                    var system = records["7.6"].Single();
                    Assert.Equal("8079", (string)system["10"]);
                    Assert.Equal("Core i7", (string)system["8"]);
                    Assert.Equal("20250319T000000", (string)system["7"]);
                    // BORN_ON_DATE 20210315 comes back in compact date-time form.
                    Assert.Equal("20210315T000000", (string)system["12"]);
                    Assert.Equal(new[] { "GHBN", "0A", "B6", "20250129T000000" }, new[] { "13", "14", "15", "16" }.Select(key => (string)system[key]));

                    // Locale 0409 is hexadecimal: 0x409 = 1033.
                    Assert.Equal(1033, (int)records["7.7"].Single()["5"]);
                    Assert.Equal("detected", (string)records["7.3"].Single()["2"]);
                    Assert.False((bool)records["7.18"].Single()["6"]);
                    // Only the part after the last backslash is compared, so a domain or machine
                    // prefix on the recorded user is ignored.
                    Assert.Equal(Environment.UserName, ((string)records["7.13"].Single()["2"]).Split('\\').Last());
                    // The unmodified agent yields no entries here; AuditLogBiosphereAgent below
                    // supplies some.
                    Assert.Null(records["7.5"]);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Warranty);
            }
        }

        [Fact]
        public void OperatingSystemRecordsOnlyAChange()
        {
            using (var folder = new TestFolder())
            {
                var loader = AgentRunnerTests.LoaderFor(folder, typeof(OperatingSystemAgent).Assembly.Location);
                UseWmi();
                // No state yet, so the current OS is recorded.
                Assert.Single(Run(loader)["7.7"]);

                Machine.RegisterHashes(StateOf<OperatingSystemAgent>());
                // With the stored state readable and nothing changed, no record is made.
                Assert.Null(Run(loader)["7.7"]);

                UseWmi("10.0.22631");
                // A new version string produces a record carrying it in field 4.
                Assert.Equal("10.0.22631", (string)Run(loader)["7.7"].Single()["4"]);
            }
        }

        [Fact]
        public void PnPDevicesAreMergedWithTheStateFile()
        {
            using (var folder = new TestFolder())
            {
                var loader = AgentRunnerTests.LoaderFor(folder, typeof(PnPDeviceAgent).Assembly.Location);
                UseWmi("10.0.19045", Camera, Mouse, Disk);
                var first = Run(loader)["7.3"];
                // Devices come in the order WMI lists them.
                Assert.Equal(new[] { "Camera", "Mouse", "Disk" }, first.Select(device => (string)device["3"]));
                // The status of the two faulty devices is stored in lower case.
                Assert.Equal(new[] { "error", "pred fail" }, first.Skip(1).Select(device => (string)device["7"]));

                Machine.RegisterHashes(StateOf<PnPDeviceAgent>());
                UseWmi("10.0.19045", Camera, Disk);
                var missing = Run(loader)["7.3"].Single();
                // Once the stored state is read, only the device absent from WMI is reported,
                // marked missing; the two unchanged ones produce nothing.
                Assert.Equal(new[] { "missing", "Mouse" }, new[] { (string)missing["2"], (string)missing["3"] });
            }
        }

        /// <summary>
        /// Reports the audit-log source as present and returns the AuditLog field as its JSON
        /// result.
        /// </summary>
        private class AuditLogBiosphereAgent : BiosphereAgent
        {
            public string AuditLog;
            protected override bool IsCaslPresent() => true;
            protected override string GetJsonResult() => AuditLog;
        }

        /// <summary>
        /// One entry per timestamp; entry i gets id and msgnum i and event_id 100 + i, so the event
        /// ids show which entries survive.
        /// </summary>
        private static string AuditLog(params string[] timestamps)
        {
            return new JObject { ["embedded_controller_audit_log"] = new JObject
            {
                ["version"] = "1",
                ["log_entries"] = new JArray(timestamps.Select((t, i) => new JObject { ["id"] = i, ["timestamp"] = t, ["msgnum"] = i, ["event_id"] = 100 + i, ["source"] = "EC" }))
            } }.ToString();
        }

        [Fact]
        public void BiosphereKeepsOnlyEntriesNewerThanItsStoredTime()
        {
            UseWmi();
            var agent = new AuditLogBiosphereAgent { AuditLog = AuditLog("24-01-05 09:07:03", "24-01-06 10:00:00", "00-00-00 00:00:00") };
            var loader = new AgentRunnerTests.ListLoader(agent);

            // First run, nothing stored: all three entries are kept, including the all-zero
            // timestamp.
            Assert.Equal(new long[] { 100, 101, 102 }, Run(loader)["7.5"].Select(entry => (long)entry["5"]).OrderBy(id => id));

            Machine.RegisterHashes(StateOf<AuditLogBiosphereAgent>());
            agent.AuditLog = AuditLog("24-01-05 09:07:03", "24-01-06 10:00:00", "24-02-01 08:00:00");
            // Entries 0 and 1 repeat the first run's timestamps and are dropped; only entry 2,
            // event id 102, is newer.
            Assert.Equal(new long[] { 102 }, Run(loader)["7.5"].Select(entry => (long)entry["5"]));
        }
    }
}
