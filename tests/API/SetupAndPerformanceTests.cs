/*
 * Covers the DLL listing of ApiSetup and the performance sampling classes. PerformanceMonitor
 * samples the current process against WMI data set per test; its snapshots are counted through
 * SnapshotGenerated or written by SaveCsvFile and FlushSnapshotsToCsvFile.
 * ProcessPerformanceCounter is checked against a running process, one that never exists and one
 * that starts only after collection began.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.API;
using IXVEVO.ActiveHealth.API.Performance;
using Xunit;

namespace ActiveHealth.Tests.API
{
    public class SetupAndPerformanceTests
    {
        [Fact]
        public void ApiSetupListsTheInstallsDlls()
        {
            using (var folder = new TestFolder())
            {
                // Empty files are enough for the listing.
                folder.File("Agents/MemoryAgent.dll", "");
                folder.File("Agents/SystemAgent.dll", "");

                // The required list counts 9 entries although only the two agent files exist, and
                // its first is log4net.dll at the install root.
                Assert.Equal(9, ApiSetup.ListRequiredDlls(folder.Path).Count);
                Assert.Equal(Path.Combine(folder.Path, "log4net.dll"), ApiSetup.ListRequiredDlls(folder.Path).First());
                Assert.Equal(new[] { "MemoryAgent.dll", "SystemAgent.dll" }, ApiSetup.ListAgentDlls(folder.Path).Select(Path.GetFileName).OrderBy(n => n));
                // A folder that does not exist gives empty lists rather than an exception.
                Assert.Empty(ApiSetup.ListRequiredDlls(Path.Combine(folder.Path, "missing")));
                Assert.Empty(ApiSetup.ListAgentDlls(Path.Combine(folder.Path, "missing")));
            }
        }

        [Fact]
        public void PerformanceMonitorWritesItsSnapshotsToCsv()
        {
            // One video controller is supplied so the monitor's WMI query returns data.
            Machine.UseWmi(@"{ ""root\\cimv2"": { ""Win32_VideoController"": [ { ""CurrentBitsPerPixel"": 32, ""AdapterRAM"": 1073741824 } ] } }");
            using (var folder = new TestFolder())
            {
                var monitor = new PerformanceMonitor();
                int generated = 0;
                // The handler can run on another thread, hence Interlocked here and Volatile.Read
                // in the poll.
                monitor.SnapshotGenerated += snapshot => Interlocked.Increment(ref generated);

                monitor.Start(Process.GetCurrentProcess().ProcessName, 100);
                Poll.Until(() => Volatile.Read(ref generated) >= 2);
                monitor.Stop();
                string csv = Path.Combine(folder.Path, "performance.csv");
                monitor.SaveCsvFile(csv);

                string[] lines = File.ReadAllLines(csv);
                // The header quotes each column name and separates columns with semicolons.
                Assert.StartsWith("\"DateTime\";\"CPU Load (%)\"", lines[0]);
                // The header plus at least the two snapshots counted.
                Assert.True(lines.Length >= 3);
                Assert.True(generated >= 2);
            }
        }

        [Fact]
        public void PerformanceMonitorFlushesWhileItMonitors()
        {
            // No video controllers at all, so sampling must cope with an empty WMI result.
            Machine.UseWmi(@"{ ""root\\cimv2"": { ""Win32_VideoController"": [] } }");
            using (var folder = new TestFolder())
            {
                var monitor = new PerformanceMonitor();
                string csv = Path.Combine(folder.Path, "performance.csv");

                monitor.Start(Process.GetCurrentProcess().ProcessName, 50);
                var monitoring = Stopwatch.StartNew();
                int flushes = 0;
                // Loops for about 1.5 s; flushes ends equal to the number of
                // FlushSnapshotsToCsvFile calls.
                for (; monitoring.ElapsedMilliseconds < 1500; flushes++)
                {
                    // A long session has many snapshots to write when it is flushed.
                    lock (monitor.AllSnapshots)
                    {
                        // The list is locked while appending because the started monitor is
                        // running at the same time.
                        monitor.AllSnapshots.AddRange(Enumerable.Repeat(new PerformanceSnapshot(), 20000));
                    }
                    monitor.FlushSnapshotsToCsvFile(csv);
                }
                monitor.Stop();

                // Every queued snapshot must be written: after 3 flushes the file needs more than
                // 60000 lines, the header and the monitor's own snapshots making the surplus.
                Assert.True(File.ReadAllLines(csv).Length > 20000 * flushes);
            }
        }

        [Fact]
        public void TwoProcessCountersEachFollowTheirOwnProcess()
        {
            using (var folder = new TestFolder())
            {
                string probe = Path.Combine(folder.Path, "counter-probe");
                // A copy of /bin/sleep gives a process whose name the test controls, which needs a
                // Unix host.
                File.Copy("/bin/sleep", probe);
                // Watches a name no process has.
                var first = new ProcessPerformanceCounter("no-such-process", 100);
                var other = new ProcessPerformanceCounter("counter-probe", 100);

                first.StartCollecting();
                other.StartCollecting();
                Thread.Sleep(300);
                // Stopping the first counter leaves the other one looking for its process.
                first.StopCollecting();
                Thread.Sleep(300);
                double? memory;
                // The probe sleeps 10 seconds, long enough for the poll, and is killed once a
                // reading arrives.
                using (var process = Process.Start(probe, "10"))
                {
                    Poll.Until(() => other.CurrentMemoryUsage != null);
                    memory = other.CurrentMemoryUsage;
                    process.Kill();
                }
                other.StopCollecting();

                Assert.NotNull(memory);
            }
        }

        [Fact]
        public void ProcessCounterMeasuresOnlyARunningProcess()
        {
            // Mono's process counters read 0 by process name (it names instances by process id):
            // what runs here is the finding of the process and the sampling.
            var running = new ProcessPerformanceCounter(Process.GetCurrentProcess().ProcessName, 100);
            var missing = new ProcessPerformanceCounter("no-such-process", 100);
            // No value before collection starts.
            Assert.Null(running.CurrentMemoryUsage);

            running.StartCollecting();
            // Waits until sampling has found the process and produced both values.
            Poll.Until(() => running.AverageCpuUsage != null && running.PeakMemoryUsage != null);
            running.StopCollecting();
            missing.StartCollecting();
            Thread.Sleep(300);
            missing.StopCollecting();

            Assert.NotNull(running.AverageCpuUsage);
            Assert.NotNull(running.PeakMemoryUsage);
            // A process that never appears leaves the average null rather than zero.
            Assert.Null(missing.AverageCpuUsage);
        }
    }
}
