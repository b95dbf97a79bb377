/*
 * Samples physical, virtual and page-file memory figures from WMI and passes one MemoryDataClass
 * per run to the collector. CollectNewDataClasses first builds the operating-system and page-file
 * queries through overridable factory methods. If either factory throws, it logs, writes a
 * Memory_Wmi warning event and collects nothing. Otherwise it fills a new data class, reading
 * total physical memory through a separate lookup and only the first row of each query. A failure
 * while reading is logged and evented, but the partly filled object is still collected, so fields
 * not yet read stay zero or null.
 */
using System;
using System.Diagnostics;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.DataClasses.Memory;
using log4net;

namespace IXVEVO.ActiveHealth.Agents.Memory
{
    public class MemoryAgent : Agent
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MemoryAgent));

        public override string Name
        {
            get { return "Memory"; }
        }

        public override Type DataClassType
        {
            get { return typeof(MemoryDataClass); }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.Memory; }
        }

        /// <inheritdoc/>
        public override void CollectNewDataClasses(System.IO.FileInfo agentStateFile, IDataClassCollector collector)
        {
            AgentDataQuery wmiOs, wmiPfu;

            try
            {
                wmiOs = GetWmiOs();
                wmiPfu = GetWmiPfu();
            }
            catch (Exception e)
            {
                string message = $"Error while fetching values from WMI: {e.Message}";
                LOG.Warn(message, e);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.Memory_Wmi);
                return;
            }

            MemoryDataClass memoryDataClass = new MemoryDataClass();
            // The timestamp is local time, taken before any WMI value is read.
            memoryDataClass.DateTime = DateTime.Now;

            try
            {
                // Win32_ComputerSystem reports this in bytes, so two divisions by 1024 give
                // megabytes: 17179869184 bytes becomes 16384.
                memoryDataClass.TotalPhysical = (long) Math.Abs(GetWmiTotalPhysicalMemory()/1024f/1024f);

                // Only the first page-file row is read; with no rows, PageFile stays null and
                // PageFileSpace stays zero.
                if (wmiPfu.MoveNext())
                {
                    memoryDataClass.PageFile = wmiPfu.ReadString("Name");
                    memoryDataClass.PageFileSpace = wmiPfu.ReadLong("AllocatedBaseSize");
                }

                if (wmiOs.MoveNext())
                {
                    // These counters come in kilobytes, so one division by 1024 gives megabytes:
                    // 8388608 becomes 8192.
                    memoryDataClass.FreePhysical = (long) Math.Abs(wmiOs.ReadDouble("FreePhysicalMemory")/1024.0);
                    memoryDataClass.TotalVirtual = (long) Math.Abs(wmiOs.ReadLong("TotalVirtualMemorySize")/1024f);
                    memoryDataClass.FreeVirtual = (long) Math.Abs(wmiOs.ReadLong("FreeVirtualMemory")/1024f);
                }
            }
            catch (FormatException fe)
            {
                // long.Parse raises this for non-numeric text, which ends the reads early; the
                // sample is still collected below with default values.
                LOG.Error("Error parsing memory data: ", fe);
                EventLogUtils.WriteEntryInEvents("Error parsing memory data", EventLogEntryType.Warning, WindowsEventCodes.Memory_ErrorParsing);
            }
            catch (Exception e)
            {
                LOG.Error("Error fetching Memory data: ", e);
                EventLogUtils.WriteEntryInEvents("Error getting memory data", EventLogEntryType.Warning, WindowsEventCodes.Memory_ErrorRetrieving);
            }

            // collect
            collector.Collect(this, memoryDataClass, true);
        }

        /// <summary>
        /// Fetches PageFileUsage from WMI.
        /// </summary>
        protected virtual AgentDataQuery GetWmiPfu()
        {
            // Virtual, so a subclass can supply a prepared query result instead of reaching WMI.
            return new AgentDataQuery("SELECT * FROM Win32_PageFileUsage");
        }

        /// <summary>
        /// Fetches Operating System data from WMI.
        /// </summary>
        protected virtual AgentDataQuery GetWmiOs()
        {
            return new AgentDataQuery("SELECT * FROM Win32_OperatingSystem");
        }

        /// <summary>
        /// Fetches Total physical memory from WMI.
        /// </summary>
        protected virtual long GetWmiTotalPhysicalMemory()
        {
            // A non-numeric value makes long.Parse throw FormatException, which the caller logs
            // under Memory_ErrorParsing.
            return long.Parse(WmiUtils.GetSingleWmiValue("root\\cimv2:Win32_ComputerSystem", "TotalPhysicalMemory"));
        }
    }
}
