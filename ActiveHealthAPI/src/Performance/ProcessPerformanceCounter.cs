/*
 * Tracks CPU, I/O and memory of the process instance named after a given process, with current,
 * average and peak values. StartCollecting starts a finder timer that looks up the process by name
 * each interval. When the process appears, or its counters are unusable while it runs, the finder
 * rebuilds and primes the counters, resets the statistics and starts a sampler timer. Each sampler
 * tick updates current, running totals and peak values. Every public getter returns null while the
 * counters are flagged unusable; byte figures are divided by 1024 twice into MB.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using log4net;

namespace IXVEVO.ActiveHealth.API.Performance
{
    public class ProcessPerformanceCounter
    {
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public const long DEFAULT_SAMPLE_INTERVAL = 1000;
        
        /// <summary>
        /// The latest sample, already divided by the processor count, so it is a share of total
        /// machine CPU.
        /// </summary>
        public double? CurrentCpuUsage
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                return _currentCpu;
            }
        }

        public double? CurrentIORead
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                // A rate of 2,097,152 bytes/s reads as 2 MB/s.
                return _currentIoRead / 1024 / 1024;
            }
        }

        public double? CurrentIOWrite
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                return _currentIoWrite / 1024 / 1024;
            }
        }
        public double? CurrentMemoryUsage
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                return _currentMemory / 1024 / 1024;
            }
        }

        /// <summary>
        /// Divides the running total by the tick count, guarding against zero ticks. For example,
        /// totals of 300 over 3 ticks give 100. Ticks taken while the counters were unusable still
        /// count.
        /// </summary>
        public double? AverageCpuUsage
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                return _totalCpu / (_tickCounter == 0 ? 1 : _tickCounter);
            }
        }

        public double? AverageIORead
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                return _totalIoRead / (_tickCounter == 0 ? 1 : _tickCounter) / 1024 / 1024;
            }
        }

        public double? AverageIOWrite
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                return _totalIoWrite / (_tickCounter == 0 ? 1 : _tickCounter) / 1024 / 1024;
            }
        }

        public double? AverageMemoryUsage
        {
            get
            {
                if (!_processCountersOk) 
                    return null;

                return _totalMemory / (_tickCounter == 0 ? 1 : _tickCounter) / 1024 / 1024;
            }
        }

        /// <summary>
        /// Taken from the Working Set Peak counter rather than from the sampled working set.
        /// </summary>
        public double? PeakMemoryUsage
        {
            get {
                if (!_processCountersOk) return null;
                return _peakMemory / 1024 / 1024;
            }
        }

        public double? PeakCpuUsage
        {
            get
            {
                if (!_processCountersOk) return null;
                return _peakCpu;
            }
        }

        public double? PeakIORead
        {
            get
            {
                if (!_processCountersOk) return null;
                return _peakIoRead / 1024 / 1024;
            }
        }

        public double? PeakIOWrite
        {
            get
            {
                if (!_processCountersOk) return null;
                return _peakIoWrite / 1024 / 1024;
            }
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProcessPerformanceCounter));

        /// <summary>
        /// Used both for the process lookup and as the performance counter instance name.
        /// </summary>
        private string _process;
        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _ioReadCounter;
        private PerformanceCounter _ioWriteCounter;
        private PerformanceCounter _memoryCounter;
        private PerformanceCounter _memoryPeakCounter;
        /// <summary>
        /// Each instance has its own timers, so counters of several processes run side by side.
        /// </summary>
        private Timer _samplerTimer;
        /// <summary>
        /// Polls for the process each interval and starts and stops the sampler.
        /// </summary>
        private Timer _processFinderTimer;
        private long _sampleInterval;

        private double _currentCpu;
        private double _totalCpu;
        private double _peakCpu;

        private double _currentMemory;
        private double _totalMemory;
        private double _peakMemory;

        private double _currentIoRead;
        private double _totalIoRead;
        private double _peakIoRead;

        private double _currentIoWrite;
        private double _totalIoWrite;
        private double _peakIoWrite;

        private long _tickCounter;
        /// <summary>
        /// The processes seen on the previous finder pass; an empty array means the process was
        /// absent.
        /// </summary>
        private Process[] _processesFound;

        /// <summary>
        /// Set true only after the counters have been created and primed successfully. Cleared on a
        /// sampling error, on the process disappearing, or on a finder error.
        /// </summary>
        private bool _processCountersOk;

        public ProcessPerformanceCounter(string processName, long sampleInterval = DEFAULT_SAMPLE_INTERVAL)
        {
            _process = processName;
            _sampleInterval = sampleInterval;
            // Starting from an empty array makes the first finder pass treat a running process as
            // newly appeared.
            _processesFound = new Process[0];
        }

        public void StartCollecting()
        {
            // Due time 0 runs the first lookup immediately.
            _processFinderTimer = new Timer(ProcessFinder, null, 0, _sampleInterval);
        }

        public void StopCollecting()
        {
            _processFinderTimer.Dispose();

            if (_samplerTimer != null)
                _samplerTimer.Dispose();
        }

        /// <summary>
        /// Compares the current lookup with the previous one. An appearance, or a running process
        /// with unusable counters, rebuilds the counters and starts sampling. A disappearance marks
        /// the counters unusable and stops sampling.
        /// </summary>
        private void ProcessFinder(object state)
        {
            lock (_processesFound)
            {
                try
                {
                    Process[] processesFound = Process.GetProcessesByName(_process);

                    // The process has just appeared, or runs with counters that are not usable (it
                    // restarted within one interval, or priming failed): rebuild the counters and
                    // start sampling again.
                    if ((_processesFound.Length <= 0 || !_processCountersOk) && processesFound.Length > 0)
                    {
                        // Disposing the old sampler before creating a new one keeps a single
                        // sampler running.
                        if (_samplerTimer != null)
                            _samplerTimer.Dispose();

                        UpdateCounterObjects();
                        _samplerTimer = new Timer(CollectorTick, null, 0, _sampleInterval);
                    }

                    if (_processesFound.Length > 0 && processesFound.Length <= 0)
                    {
                        _processCountersOk = false;
                        _samplerTimer.Dispose();
                    }

                    // Kept for comparison on the next pass.
                    _processesFound = (Process[])processesFound.Clone();
                }
                catch (Exception ex)
                {
                    // Stops both timers, so collection does not resume on its own; it only starts
                    // again through StartCollecting.
                    LOG.Warn("Unable to get process performance counters", ex);
                    EventLogUtils.WriteEntryInEvents("Error getting process performance counters", EventLogEntryType.Warning, WindowsEventCodes.ProcessPerformanceCounter);
                    if (_processFinderTimer != null)
                        _processFinderTimer.Dispose();

                    if (_samplerTimer != null)
                        _samplerTimer.Dispose();

                    _processCountersOk = false;
                }
            }
        }

        /// <summary>
        /// Takes one sample from every counter. Any sample from one tick is applied to the current,
        /// total and peak values, or none is if a counter throws.
        /// </summary>
        private void CollectorTick(object stateInfo)
        {
            if (_processCountersOk)
            {
                try
                {
                    double cpu = _cpuCounter.NextValue();
                    double ioRead = _ioReadCounter.NextValue();
                    double ioWrite = _ioWriteCounter.NextValue();
                    double memory = _memoryCounter.NextValue();
                    double memoryPeak = _memoryPeakCounter.NextValue();

                    // The process counter sums over all cores: 400 on 8 cores becomes 50.
                    cpu = cpu / Environment.ProcessorCount;

                    _currentCpu = cpu;
                    _currentIoRead = ioRead;
                    _currentIoWrite = ioWrite;
                    _currentMemory = memory;

                    _totalCpu += cpu;
                    _totalIoRead += ioRead;
                    _totalIoWrite += ioWrite;
                    _totalMemory += memory;

                    // Peaks start at 0 after a reset, and the samples are non-negative, so the
                    // first sample sets each peak.
                    _peakMemory = memoryPeak > _peakMemory ? memoryPeak : _peakMemory;
                    _peakCpu = cpu > _peakCpu ? cpu : _peakCpu;
                    _peakIoRead = ioRead > _peakIoRead ? ioRead : _peakIoRead;
                    _peakIoWrite = ioWrite > _peakIoWrite ? ioWrite : _peakIoWrite;
                }
                catch (InvalidOperationException)
                {
                    // Thrown when the process instance is gone. Values stay null until the finder
                    // sees the process running and rebuilds the counters.
                    _processCountersOk = false;
                }
            }
            _tickCounter++;
        }

        /// <summary>
        /// Creates fresh counters for the process instance, clears the statistics and takes a first
        /// reading.
        /// </summary>
        private void UpdateCounterObjects()
        {
            _cpuCounter = new PerformanceCounter("Process", "% Processor Time", _process);
            _ioReadCounter = new PerformanceCounter("Process", "IO Read Bytes/sec", _process);
            _ioWriteCounter = new PerformanceCounter("Process", "IO Write Bytes/sec", _process);
            _memoryCounter = new PerformanceCounter("Process", "Working Set", _process);
            _memoryPeakCounter = new PerformanceCounter("Process", "Working Set Peak", _process);

            ResetCounters();

            try
            {
                // The first NextValue of a rate counter returns 0, so this discarded call makes
                // the sampler's first reading a real rate. It also checks that the instance
                // exists.
                _cpuCounter.NextValue();
                _ioReadCounter.NextValue();
                _ioWriteCounter.NextValue();
                _memoryCounter.NextValue();
                _memoryPeakCounter.NextValue();
                _processCountersOk = true;
            }
            catch (Exception)
            {
                // The finder tries again on its next pass while the process runs.
                _processCountersOk = false;
            }
        }

        /// <summary>
        /// Clears totals, peaks and the tick count, but not the current values.
        /// </summary>
        public void ResetCounters()
        {
            _totalCpu = _totalIoRead = _totalIoWrite = _totalMemory = _peakMemory = _peakCpu = _peakIoRead = _peakIoWrite = _tickCounter = 0;
        }
    }
}
