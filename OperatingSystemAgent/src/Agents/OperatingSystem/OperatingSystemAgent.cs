/*
 * Collects operating system details from a WMI query of Win32_OperatingSystem and compares them
 * with the snapshot read from the agent state file. Only when they differ does it store the new
 * snapshot and pass it to the collector. A WMI failure is logged and written to the Windows event
 * log as a warning, and the run ends with nothing collected. The query comes from an overridable
 * method, so a subclass can supply its own result.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.DataClasses.OperatingSystem;
using log4net;

namespace IXVEVO.ActiveHealth.Agents.OperatingSystem
{
    public class OperatingSystemAgent : Agent
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (OperatingSystemAgent));

        public override string Name => "OperatingSystem";
        public override Type DataClassType => typeof (OperatingSystemDataClass);

        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.OperatingSystem;
 

        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            var lastDataClass = DataClassUtils.DeserializeFromJson<OperatingSystemDataClass>(agentStateFile);

            AgentDataQuery wmiOs;
            try
            {
                wmiOs = GetWmiQueryResult();
            }
            catch (Exception e)
            {
                var message = $@"Error while fetching values from WMI: {e.Message}";
                LOG.Warn(message, e);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.OperatingSystem_Wmi);
                return;
            }

            // Moves to the first result row before any read; only that row is used.
            wmiOs.MoveNext();
            // Locale arrives as a hexadecimal string, so "0409" becomes 1033. DateTime is left out
            // of Equals, so a new timestamp alone does not count as a change.
            var newDataClass = new OperatingSystemDataClass
            {
                Manufacturer = wmiOs.ReadString("Manufacturer"),
                Name = wmiOs.ReadString("Caption"),
                Version = wmiOs.ReadString("Version"),
                Locale = int.Parse(wmiOs.ReadString("Locale"), NumberStyles.HexNumber),
                TimeZone = wmiOs.ReadInt("CurrentTimeZone"),
                BootDevice = wmiOs.ReadString("BootDevice"),
                LatestDotNetVersion = DotNetUtils.LatestVersion,
                DateTime = DateTime.Now
            };
            // Unchanged data ends the run without rewriting the state file or collecting.
            if (lastDataClass != null && newDataClass.Equals(lastDataClass))
                return;

            // The state file is updated before collecting, so the next run compares against this
            // snapshot.
            FileVersioning.Instance.AddJsonSerializable(agentStateFile, newDataClass);
            collector.Collect(this, newDataClass, true);
        }

        protected virtual AgentDataQuery GetWmiQueryResult()
        {
            return new AgentDataQuery("SELECT * FROM Win32_OperatingSystem");
        }
    }
}
