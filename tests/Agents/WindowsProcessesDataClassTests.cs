/*
 * Round-trips a WindowsProcessesDataClass through Json.NET to check its numeric property names,
 * its converters and its equality.
 */
using System;
using IXVEVO.ActiveHealth.DataClasses.WindowsProcesses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActiveHealth.Tests.Agents
{
    public class WindowsProcessesDataClassTests
    {
        [Fact]
        public void SerialisesWithItsConvertersAndReadsBack()
        {
            var process = new WindowsProcessesDataClass
            {
                DateTime = new DateTime(2024, 1, 5, 9, 7, 3),
                ImageName = "chrome.exe",
                Username = @"NT AUTHORITY\SYSTEM",
                StartTime = new DateTime(2024, 1, 5, 8, 0, 0),
                CpuUsage = 12.3456789,
                ScoreRank = 2
            };

            string json = JsonConvert.SerializeObject(process);
            var written = JObject.Parse(json);
            // Date-times are written in compact yyyyMMddTHHmmss form under numeric keys.
            Assert.Equal("20240105T080000", (string)written["8"]);
            Assert.Equal("20240105T090703", (string)written["DT"]);
            Assert.Equal("1.1", (string)written["V"]);
            // CPU usage is rounded to four decimals: 12.3456789 becomes 12.3457.
            Assert.Equal(12.3457, (double)written["13"]);

            var read = JsonConvert.DeserializeObject<WindowsProcessesDataClass>(json);
            // The original takes the rounded value so equality with the read-back object can hold.
            process.CpuUsage = 12.3457;
            Assert.Equal(process, read);
            // With the SYSTEM user name, the read-back object reports a system process.
            Assert.True(read.IsSystemProcess);
        }
    }
}
