/*
 * Builds a time series of performance snapshots for one named process and for the whole machine,
 * and writes them to a semicolon-separated CSV file. Start opens the hardware sensors, starts a
 * ProcessPerformanceCounter for the process and starts a timer. Each tick combines that counter's
 * latest values with system CPU, RAM and GPU sensors, network counters and disk counters into one
 * snapshot. The tick appends the snapshot to AllSnapshots and raises SnapshotGenerated. A flush
 * writes the buffered snapshots to disk and empties the buffer, so flushing periodically keeps
 * memory bounded. Stop ends the timers and closes the sensors.
 */
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using OpenHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace IXVEVO.ActiveHealth.API.Performance
{
    public class PerformanceMonitor
    {
        /// <summary>
        /// Holds the snapshots taken since Start or since the last flush, whichever came later. It
        /// is also the lock object shared by timer ticks and flushes.
        /// </summary>
        public List<PerformanceSnapshot> AllSnapshots { get; set; }

        public delegate void SnapshotGeneratedHandler(PerformanceSnapshot snapshot);

        /// <summary>
        /// Raised from the timer's thread-pool thread, after the snapshot has been added to
        /// AllSnapshots.
        /// </summary>
        public event SnapshotGeneratedHandler SnapshotGenerated;

        private Timer _snapshotTimer;

        private ProcessPerformanceCounter _counter;

        /// <summary>
        /// Reads CPU, GPU and RAM sensors. They are only read between Open in Start and Close in
        /// Stop.
        /// </summary>
        Computer _openHardwareMonitorComputer;
        /// <summary>
        /// One counter per network interface instance that existed at construction; interfaces that
        /// appear later are never summed.
        /// </summary>
        private List<PerformanceCounter> _networkInCounters;
        private List<PerformanceCounter> _networkOutCounters;
        private PerformanceCounter _globalDiskWrite;
        private PerformanceCounter _globalDiskRead;

        /// <summary>
        /// Total video memory of the first active display adapter. It stays 0 when none is found,
        /// which makes every GPU RAM value 0.
        /// </summary>
        private int _gRamSize; //MB

        public PerformanceMonitor()
        {
            AllSnapshots = new List<PerformanceSnapshot>();

            _openHardwareMonitorComputer = new Computer();
            _openHardwareMonitorComputer.GPUEnabled = true;
            _openHardwareMonitorComputer.CPUEnabled = true;
            _openHardwareMonitorComputer.RAMEnabled = true;

            _networkInCounters = new List<PerformanceCounter>();
            _networkOutCounters = new List<PerformanceCounter>();

            //network
            PerformanceCounterCategory performanceCounterCategory = new PerformanceCounterCategory("Network Interface");
            string[] instanceNames = performanceCounterCategory.GetInstanceNames();
            foreach (string instanceName in instanceNames)
            {
                _networkInCounters.Add(new PerformanceCounter("Network Interface", "Bytes Received/sec", instanceName));
                _networkOutCounters.Add(new PerformanceCounter("Network Interface", "Bytes Sent/sec", instanceName));
            }

            // Takes the first video controller reporting a positive colour depth. For example, an
            // AdapterRAM of 4,294,967,296 bytes gives 4,294,967,296 / 1024 / 1024 = 4096 MB.
            AgentDataQuery reader = new AgentDataQuery("SELECT * FROM Win32_VideoController");
            while (reader.MoveNext())
            {
                int bitsPerPixel = reader.ReadInt("CurrentBitsPerPixel");
                if (bitsPerPixel > 0)
                {
                    _gRamSize = (int)(reader.ReadLong("AdapterRAM") / 1024 / 1024);
                    break;
                }
            }

            // The _Total instance is the sum over all physical disks.
            _globalDiskRead = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
            _globalDiskWrite = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total"); 
        }

        /// <summary>
        /// snapshotInterval is in milliseconds and paces both the process sampler and the snapshot
        /// timer. Snapshots left over from an earlier run are discarded unless they were flushed
        /// first.
        /// </summary>
        public void Start(string processName, int snapshotInterval)
        {
            _openHardwareMonitorComputer.Open();

            AllSnapshots.Clear();

            _counter = new ProcessPerformanceCounter(processName, snapshotInterval);
            _counter.StartCollecting();

            // The first snapshot comes at least 100 ms after process collection starts; until the
            // counter has a usable sample its values read as null and are stored as 0.
            Thread.Sleep(100);

            // Due time 0 takes the first snapshot immediately, then one every interval on a
            // thread-pool thread.
            _snapshotTimer = new Timer(SnapshotTick, null, 0, snapshotInterval);
        }

        public void Stop()
        {
            // The timer goes first, so no tick that fires during Stop reads the closed sensors.
            _snapshotTimer.Dispose();
            _counter.StopCollecting();

            _openHardwareMonitorComputer.Close();
        }

        /// <summary>
        /// Reads every source, replaces each missing (null) value with 0 and converts units before
        /// storing the snapshot.
        /// </summary>
        private void SnapshotTick(object state)
        {
            double? currentCpuUsage = _counter.CurrentCpuUsage;
            double? currentMemoryUsage = _counter.CurrentMemoryUsage;
            double? currentIORead = _counter.CurrentIORead;
            double? currentIOWrite = _counter.CurrentIOWrite;

            double? systemCpuLoad = null;
            double? systemGpuLoad = null;
            double? systemRamInUse = null;
            double? systemGRamInUsePercent = null;

            // Update must run before the sensors are read, or they keep their previous values. If
            // a matching sensor is absent, its value stays null and becomes 0.
            foreach (IHardware hardware in _openHardwareMonitorComputer.Hardware)
            {
                if (hardware.HardwareType == HardwareType.CPU)
                {
                    hardware.Update();
                    
                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Load && sensor.Name == "CPU Total")
                            systemCpuLoad = sensor.Value;
                    }
                }
                else if (hardware.HardwareType == HardwareType.RAM)
                {
                    hardware.Update();

                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Data && sensor.Name == "Used Memory")
                            systemRamInUse = sensor.Value;
                    }
                }
                else if (hardware.HardwareType == HardwareType.GpuNvidia || hardware.HardwareType == HardwareType.GpuAti)
                {
                    hardware.Update();

                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Load)
                        {
                            if (sensor.Name == "GPU Core")
                                systemGpuLoad = sensor.Value;
                            else if (sensor.Name == "GPU Memory")
                                systemGRamInUsePercent = sensor.Value;
                        }
                    }
                }
            }

            // Sums the bytes-per-second rates of all interfaces into one machine-wide rate.
            double systemNetworkBytesIn = 0;
            double systemNetworkBytesOut = 0;

            foreach (PerformanceCounter incounter in _networkInCounters)
            {
                systemNetworkBytesIn += incounter.NextValue();
            }

            foreach (PerformanceCounter outcounter in _networkOutCounters)
            {
                systemNetworkBytesOut += outcounter.NextValue();
            }

            // Rate counters return 0 on their first NextValue, so the first snapshot's disk and
            // network values are 0.
            double? systemDiskRead = _globalDiskRead.NextValue();          
            double? systemDiskWrite = _globalDiskWrite.NextValue();

            // Unit conversions: process I/O arrives in MB/s and becomes KB/s (for example, 2 →
            // 2048). The RAM sensor value is multiplied by 1024 to fill the MB column. GPU memory
            // load is a percentage of _gRamSize, so 25% of 4096 MB gives 1024 MB. Disk and network
            // bytes/s are divided by 1024, so 2,048,000 becomes 2000 KB/s.
            PerformanceSnapshot item = new PerformanceSnapshot
            {
                DateTime = DateTime.Now,
                CpuLoad = currentCpuUsage.HasValue ? currentCpuUsage.Value : 0,
                MemInUse = currentMemoryUsage.HasValue ? currentMemoryUsage.Value : 0,
                IORead = currentIORead.HasValue ? currentIORead.Value * 1024 : 0,
                IOWrite = currentIOWrite.HasValue ? currentIOWrite.Value * 1024 : 0,
                SystemCpuLoad = systemCpuLoad.HasValue ? systemCpuLoad.Value : 0,
                SystemRamInUse = systemRamInUse.HasValue ? systemRamInUse.Value * 1024 : 0,
                SystemDiskRead = systemDiskRead.HasValue ? systemDiskRead.Value / 1024 : 0, //in KB/s
                SystemDiskWrite = systemDiskWrite.HasValue ? systemDiskWrite.Value / 1024 : 0, //in KB/s
                SystemGpuLoad = systemGpuLoad.HasValue ? systemGpuLoad.Value : 0,
                SystemGRamInUse = systemGRamInUsePercent.HasValue ? systemGRamInUsePercent.Value * _gRamSize / 100 : 0,
                SystemNetworkIn = systemNetworkBytesIn / 1024, //in KB/s
                SystemNetworkOut = systemNetworkBytesOut / 1024 //in KB/s
            };
            // Guarded by the same lock as the flush, so no snapshot is added while the buffer is
            // being written and cleared.
            lock (AllSnapshots) AllSnapshots.Add(item);
            if (SnapshotGenerated != null)
            {
                SnapshotGenerated(item);
            }
        }

        /// <summary>
        /// Deleting an existing file first makes the flush write a fresh header, followed by only
        /// the currently buffered snapshots.
        /// </summary>
        public void SaveCsvFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            FlushSnapshotsToCsvFile(fileName);
        }

        /// <summary>
        /// Appends the buffered snapshots to the file and empties the buffer, so each snapshot is
        /// written at most once. Repeated calls grow the same file.
        /// </summary>
        public void FlushSnapshotsToCsvFile(string fileName)
        {
            if (!File.Exists(fileName))
            {

                // The header is written only when the file does not exist yet, so appending to an
                // existing file adds no second header.
                using (StreamWriter streamWriter = new StreamWriter(fileName, true))
                {
                    // The column order matches the field order produced by
                    // PerformanceSnapshot.ToCsvString.
                    streamWriter.WriteLine("\"DateTime\";\"CPU Load (%)\";\"RAM in Use (MB)\";\"I/O Read (kb/s)\";\"I/O Write (kb/s)\";\"System CPU Load (%)\";\"System RAM in Use (MB)\";\"System I/O Read (kb/s)\";\"System I/O Write (kb/s)\";\"System GPU Core Load (%)\";\"System GPU RAM in Use (MB)\";\"System Network In (kb/s)\";\"System Network Out (kb/s)\"");
                }
            }

            // The lock keeps a concurrent flush from writing or clearing the same snapshots twice,
            // and a tick from adding one while they are written.
            lock (AllSnapshots)
            {
                // Append mode keeps rows from earlier flushes.
                using (StreamWriter streamWriter = new StreamWriter(fileName, true))
                {
                    foreach (PerformanceSnapshot performanceSnapshot in AllSnapshots)
                    {
                        streamWriter.WriteLine(performanceSnapshot.ToCsvString());
                    }
                }

                AllSnapshots.Clear();
            }
        }
    }
}
