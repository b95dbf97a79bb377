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

        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.OperatingSystem + 0;
 

        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector dataClassColector)
        {
            // Null when no earlier state exists; the comparison below then treats the reading as
            // new.
            var lastDataClass = DataClassUtils.DeserializeFromJson<OperatingSystemDataClass>(agentStateFile);

            AgentDataQuery _os;
            try
            {
                _os = GetWmiQueryResult();
            }
            catch (Exception e)
            {
                var message = $@"Error while fetching values from WMI: {e.Message}";
                LOG.Warn(message, e);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.OperatingSystem + 1);
                // On failure nothing is saved or collected, so the previous state stays the
                // baseline for the next run.
                return;
            }

            // Only the first result row is read.
            _os.MoveNext();
            // WMI reports Locale as a hexadecimal string, so for example "0409" becomes 1033.
            var newDataClass = new OperatingSystemDataClass
            {
                Manufacturer = _os.ReadString("Manufacturer"),
                Name = _os.ReadString("Caption"),
                Version = _os.ReadString("Version"),
                Locale = int.Parse(_os.ReadString("Locale"), NumberStyles.HexNumber),
                TimeZone = _os.ReadInt("CurrentTimeZone"),
                BootDevice = _os.ReadString("BootDevice"),
                LatestDotNetVersion = DotNetUtils.LatestVersion,
                DateTime = DateTime.Now
            };
            // Equals ignores DateTime, so a reading that differs only in its time is neither saved
            // nor collected.
            if (lastDataClass != null && newDataClass.Equals(lastDataClass))
                return;

            FileVersioning.Instance.AddJsonSerializable(agentStateFile, newDataClass);
            dataClassColector.Collect(this, newDataClass, true);
        }

        protected virtual AgentDataQuery GetWmiQueryResult()
        {
            return new AgentDataQuery("SELECT * FROM Win32_OperatingSystem");
        }
    }
}
