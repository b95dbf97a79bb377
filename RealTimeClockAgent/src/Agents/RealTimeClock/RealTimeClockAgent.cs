/*
 * Records the state of the Windows time service as a data class and hands it to a collector. First
 * it asks the service controller whether W32Time is running. If it is not, it stores and collects
 * a bare record. If it is, it runs w32tm with status and verbose options, splits each "name:
 * value" output line into a dictionary keyed by position, and reads fixed positions into the
 * record. It then compares the new record with the previous one read from the agent state file,
 * and saves and collects it only when they differ. Any failure is logged and written to the event
 * log, and the run ends without collecting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.DataClasses.RealTimeClock;
using log4net;

namespace IXVEVO.ActiveHealth.Agents.RealTimeClock
{
    public class RealTimeClockAgent : Agent
    {
        private readonly ILog LOG = LogManager.GetLogger(typeof(RealTimeClockAgent));
        /// <summary>
        /// Rebuilt on each SetupDictionary call; keys are the 1-based positions of matched lines,
        /// and the Calculate methods read it after CollectNewDataClasses fills it.
        /// </summary>
        private Dictionary<int, string> _dictionary;
        public Dictionary<int, string> Dictionary { get { return _dictionary; } }

        public override string Name
        {
            get { return "RealTimeClock"; }
        }

        public override Type DataClassType
        {
            get { return typeof(RealTimeClockDataClass); }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.RealTimeClock; }
        }

        private void SetupDictionary(string input)
        {
            // Group 1 takes the text up to the first colon, and group 2 greedily takes the rest of
            // that line, because "." stops at "\n". So "A: b:c" yields "b:c". Lines without a
            // colon produce no match and use no index.
            Regex regex = new Regex(@"(.+?)\:(.+)[\n]?", RegexOptions.None);
            MatchCollection matches = regex.Matches(input);

            _dictionary = new Dictionary<int, string>();
            int index = 0;
            foreach (Match match in matches)
            {
                // "." also matches "\r", so Trim here removes the carriage return that CRLF output
                // leaves at the end of each value.
                string value = match.Groups.Count > 2 ? match.Groups[2].ToString().Trim() : "INVALID";


                // Pre-increment makes keys start at 1. Meaning comes from position, not from the
                // text before the colon, so one extra or missing colon line shifts every later
                // index.
                _dictionary.Add(++index, value);
            }
        }

        /// <summary>
        /// As a virtual method it can be overridden to return prepared text instead of starting a
        /// process. It returns null after logging when the exit code is nonzero.
        /// </summary>
        protected virtual string GetW32TmOutput()
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\w32tm.exe",
                Arguments = "/query /status /verbose",
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            process.StartInfo = startInfo;
            process.Start();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                string warningMessage = "w32tm didn't return 0 as ExitCode";
                LOG.Error(warningMessage);
                EventLogUtils.WriteEntryInEvents(warningMessage, EventLogEntryType.Warning, WindowsEventCodes.RealTimeClock_W32TmProcess);
                return null;
            }

            // Reading only after the process has exited returns the whole output as one string.
            return process.StandardOutput.ReadToEnd();
        }

        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            var newDataClass = new RealTimeClockDataClass();
            // A null result is treated below as having no previous sample.
            var oldDataClass = DataClassUtils.DeserializeFromJson<RealTimeClockDataClass>(agentStateFile);

            // In this path every reading stays null, as the constructor left it. The record is
            // saved and collected without comparing it to the old one.
            if (!TimeServiceRunning())
            {
                newDataClass.DateTime = DateTime.Now;
                newDataClass.W32TimeServiceRunning = false;

                FileVersioning.Instance.AddJsonSerializable(agentStateFile, newDataClass);
                collector.Collect(this, newDataClass, true);
                return;
            }

            //Execute a new process with output
            string consoleOutput = null;
            try
            {
                consoleOutput = GetW32TmOutput();
            }
            catch (Exception e)
            {
                string warningMessage = "Error executing w32tm: " + e;
                LOG.Warn(warningMessage);
                EventLogUtils.WriteEntryInEvents(warningMessage, EventLogEntryType.Warning, WindowsEventCodes.RealTimeClock_W32TmProcess);
                return;
            }

            // Null means the nonzero exit code has already been logged and reported.
            if (consoleOutput == null)
                return;


            SetupDictionary(consoleOutput);

            // The count is zero when the output had no line containing a colon.
            if (_dictionary.Count == 0)
            {
                string errorMsg = "Unable to properly construct a dictionary from w32tm output";
                LOG.Error(errorMsg);
                EventLogUtils
                    .WriteEntryInEvents(errorMsg, EventLogEntryType.Warning, WindowsEventCodes.RealTimeClock_RegexRelated);
                return;
            }

            // If any value fails to parse, nothing is stored or collected.
            try
            {
                // A missing index throws KeyNotFoundException and malformed text throws
                // FormatException. Both land in the catch below, so a partly filled record is
                // discarded.
                newDataClass.LastSyncError = CalculateLastSyncError(_dictionary);
                newDataClass.SyncSource = CalculateSyncSource(_dictionary);
                newDataClass.TimeSinceLastGoodSync = CalculateTimeSinceLastGoodSync(_dictionary);
                newDataClass.PhaseOffset = CalculatePhaseOffset(_dictionary);
                // PhaseOffset was assigned just above, so Value is present here.
                newDataClass.OffsetDelta = CalculateOffsetDelta(newDataClass.PhaseOffset.Value, oldDataClass);
                newDataClass.DateTime = DateTime.Now;
            }
            catch (Exception e)
            {
                string warnMessage = "Unable to parse output from w32tm";
                EventLogUtils
                    .WriteEntryInEvents(warnMessage, EventLogEntryType.Warning, WindowsEventCodes.RealTimeClock_W32TmParsing);

                LOG.Warn(warnMessage, e);
                return;
            }

            // Equals ignores DateTime, so a reading identical to the last one is neither saved nor
            // collected even though its time is new.
            if (oldDataClass == null || !newDataClass.Equals(oldDataClass))
            {
                FileVersioning.Instance.AddJsonSerializable(agentStateFile, newDataClass);
                collector.Collect(this, newDataClass, true);
            }
        }

        /// <summary>
        /// A missing service or a failed status query is logged and counted as not running.
        /// </summary>
        private bool TimeServiceRunning()
        {
            try
            {
                ServiceController sc = new ServiceController("W32Time");

                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception e)
            {
                string warnMessage = "ServiceController is not running: " + e;
                LOG.Warn(warnMessage);
                EventLogUtils
                    .WriteEntryInEvents(warnMessage, EventLogEntryType.Warning, WindowsEventCodes.RealTimeClock_Service_Not_Running);
                return false;
            }
        }

        /// <summary>
        /// Calculate the clock drift since the previous sample
        /// </summary>
        private long CalculateOffsetDelta(int currentPhaseOffset, RealTimeClockDataClass oldDataClass)
        {
            //assume at boot we have 0 drift
            if (oldDataClass == null)
                return currentPhaseOffset;

            // For example, an old offset of 3 and a current offset of 5 give 2. An old record with
            // a null PhaseOffset counts as 0, while no old record at all returns the current
            // offset unchanged.
            return currentPhaseOffset - (oldDataClass.PhaseOffset.HasValue ? oldDataClass.PhaseOffset.Value : 0);
        }

        /// <summary>
        /// Takes the first run of digits in entry 15. For example, "x 12 y" gives 12, and text
        /// without digits gives 0.
        /// </summary>
        private int CalculateLastSyncError(Dictionary<int, string> dictionary)
        {
            int lastSyncError = 0;
            Regex lastSyncErrorRegex = new Regex(@"([0-9]+)");
            MatchCollection lastSyncErrorMatches = lastSyncErrorRegex.Matches(dictionary[15]);
            if (lastSyncErrorMatches.Count > 0)
            {
                lastSyncError = int.Parse(lastSyncErrorMatches[0].ToString());
            }
            return lastSyncError;
        }

        private long CalculateTimeSinceLastGoodSync(Dictionary<int, string> dictionary)
        {
            // Drops the last character, parses the rest with the invariant culture and rounds to
            // whole units. For example, "1234.56s" becomes 1235. Math.Round rounds halves to even,
            // and an empty value makes Substring throw.
            var seconds = dictionary[16].Substring(0, dictionary[16].Length - 1);
            return
                long.Parse(
                    Math.Round(float.Parse(seconds, CultureInfo.InvariantCulture)).ToString());
        }

        private string CalculateSyncSource(Dictionary<int, string> dictionary)
        {
            // Returns the trimmed text of entry 8 as it is, with no parsing.
            return dictionary[8];
        }

        private int CalculatePhaseOffset(Dictionary<int, string> dictionary)
        {
            // Works like CalculateTimeSinceLastGoodSync but yields an int. For example, "-0.0123s"
            // rounds to 0, so offsets below half a unit vanish.
            var seconds = dictionary[10].Substring(0, dictionary[10].Length - 1);
            return
                int.Parse(
                    Math.Round(float.Parse(seconds, CultureInfo.InvariantCulture)).ToString());
        }
    }
}
