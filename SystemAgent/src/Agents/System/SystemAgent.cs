/*
 * Gathers a hardware and system snapshot from WMI and the registry, and hands it to the collector
 * only when it differs from the snapshot saved in the agent state file. CollectNewDataClasses
 * calls FetchSystemValue, which runs the base board, processor and computer system queries in that
 * order. It then adds a born-on date read from one of two registry entries, and fields looked up
 * from the CT number. The protected virtual query and registry readers are the points where a
 * subclass can supply its own data. A failed base board or computer system query yields no
 * snapshot, so nothing is stored or sent on that run.
 */
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using log4net;
using Microsoft.Win32;
using IXVEVO.ActiveHealth.DataClasses.System;

namespace IXVEVO.ActiveHealth.Agents.System
{
    public class SystemAgent : Agent
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SystemAgent));

        public override string Name
        {
            get { return "System"; }
        }

        public override Type DataClassType
        {
            get { return typeof(SystemDataClass); }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.System; }
        }

        /// <summary>
        /// The state file acts as memory between runs: it is read as the last snapshot sent and is
        /// overwritten only when a new, different snapshot is collected.
        /// </summary>
        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            // A null result here is treated as meaning no snapshot has been sent yet, so the first
            // valid snapshot is always collected.
            SystemDataClass lastSentDataClass = DataClassUtils.DeserializeFromJson<SystemDataClass>(agentStateFile);

            DataClass latestSystemDataClass = FetchSystemValue();
            // Null means a required WMI query failed or returned no computer system row; the state
            // file is then left untouched and the comparison is retried on the next run.
            if (latestSystemDataClass != null)
            {
                // but only if it has changed since the last time
                if (lastSentDataClass == null || !lastSentDataClass.Equals(latestSystemDataClass))
                {
                    // store the last sent data class again in the state file
                    FileVersioning.Instance.AddJsonSerializable(agentStateFile, latestSystemDataClass);

                    // enqueue the new change and update the counters in the state file
                    collector.Collect(this, latestSystemDataClass, true);
                }
            }
        }

        /// <summary>
        /// Builds the snapshot in a fixed order: the base board and computer system queries are
        /// required and make the method return null on failure, while the processor query is
        /// optional and leaves the processor names null.
        /// </summary>
        private DataClass FetchSystemValue()
        {
            string processor1Name = null;
            string processor2Name = null;
            string platformID = null;
            string ctNumber = null;

            try
            {
                AgentDataQuery baseBoardQueryResult = GetBaseBoardQueryResult();
                baseBoardQueryResult.MoveNext();
                // Values are truncated to a fixed width, so a product string of 10 characters
                // keeps only its first 8, and a 20-character serial number keeps its first 16.
                platformID = CropField(baseBoardQueryResult.ReadString("Product"), 8);
                // The ?? turns a missing serial number into an empty string, so ctNumber is never
                // null past this block, unlike platformID, which can stay null.
                ctNumber = CropField(baseBoardQueryResult.ReadString("SerialNumber"), 16) ?? "";
                
            }
            catch (Exception e)
            {
                string errorEntry = "Error while fetching values from WMI (BaseBoard table): " + e.Message;
                LOG.Warn(errorEntry, e);
                EventLogUtils.WriteEntryInEvents(errorEntry, EventLogEntryType.Warning,
                            WindowsEventCodes.System_Wmi);
                // Aborting here also skips the processor and computer system queries, so a partial
                // snapshot is never built.
                return null;
            }

            // Get Processors
            try
            {
                AgentDataQuery processorsQueryResult = GetProcessorsQueryResult();
                processorsQueryResult.MoveNext();
                processor1Name = processorsQueryResult.ReadString("Name");
                // Only the first two processor rows are read; any further rows are ignored, and
                // the processor count comes separately from the computer system query.
                if (processorsQueryResult.MoveNext())
                {
                    processor2Name = processorsQueryResult.ReadString("Name");
                }
            }
            catch (Exception e)
            {
                LOG.Error("Couldn't find processors' name", e);
                EventLogUtils.WriteEntryInEvents(
                    "Couldn't find processors' name: " + e.Message, EventLogEntryType.Warning,
                            WindowsEventCodes.System_Processor);
            }


            // Get Computer System
            AgentDataQuery computerSystemQueryResult;
            try
            {
                computerSystemQueryResult = GetComputerSystemQueryResult();
            }
            catch (Exception e)
            {
                string errorEntry = "Error while fetching values from WMI (ComputerSystem table): " + e.Message;
                LOG.Warn(errorEntry, e);
                EventLogUtils.WriteEntryInEvents(errorEntry, EventLogEntryType.Warning,
                            WindowsEventCodes.System_Wmi);
                return null;
            }

            string identifyingNumber = GetIdentifyingNumber();
            // The manufacture date is derived from the product identifying number and may be null,
            // which is stored as is.
            DateTime? mfgDateTime = TimeUtils.DecodeManufactureDateTimeFromSerialNumber(identifyingNumber);

            SystemDataClass systemDataObservation;
            // We only expect one result
            if (computerSystemQueryResult.MoveNext())
            {
                systemDataObservation = new SystemDataClass();
                systemDataObservation.Name = computerSystemQueryResult.ReadString("Name");
                systemDataObservation.Manufacturer = computerSystemQueryResult.ReadString("Manufacturer");
                systemDataObservation.Model = computerSystemQueryResult.ReadString("Model");
                systemDataObservation.Type = computerSystemQueryResult.ReadString("SystemType");
                systemDataObservation.Processors = computerSystemQueryResult.ReadInt("NumberOfProcessors");
                // The timestamp is not part of SystemDataClass equality, so a snapshot taken later
                // with identical hardware values does not count as a change.
                systemDataObservation.DateTime = DateTime.Now;
                systemDataObservation.MfgDate = mfgDateTime;

                systemDataObservation.Processor1 = processor1Name;
                systemDataObservation.Processor2 = processor2Name;
                systemDataObservation.PlatformID = platformID;
                systemDataObservation.CTNumber = ctNumber;

                systemDataObservation.BornOnDate = ReadBornOnDate();

                // ctNumber is non-null here (at worst empty), because the base board block either
                // set it through the ?? fallback or returned early.
                var ctLabelInfo = CTLabelSingleton.Instance.GetCTLabelInfo(ctNumber);
                systemDataObservation.CTAssembly = ctLabelInfo.AssemblyCode;
                systemDataObservation.CTRevision = ctLabelInfo.RevisionLevel;
                systemDataObservation.CTSupplier = ctLabelInfo.SupplierCode;
                systemDataObservation.CTMfgWeek = ctLabelInfo.ManufactureWeek;
                LOG.Debug("System returning: " + systemDataObservation);
                return systemDataObservation;

            }
            // Reached when the computer system query returns no rows; the caller then treats the
            // run as having no data.
            return null;
        }

        /// <summary>
        /// Returns null and empty input unchanged, as well as strings no longer than the limit;
        /// only longer strings are cut to their first length characters.
        /// </summary>
        private string CropField(string value, int length)
        {
            if (!string.IsNullOrEmpty(value) && value.Length > length)
            {
                return value.Substring(0, length);
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// These query wrappers are virtual so that a subclass can replace the WMI sources without
        /// changing FetchSystemValue.
        /// </summary>
        protected virtual AgentDataQuery GetProcessorsQueryResult()
        {
            return new AgentDataQuery("SELECT Name FROM Win32_Processor");
        }

        protected virtual AgentDataQuery GetComputerSystemQueryResult()
        {
            return new AgentDataQuery("SELECT * FROM Win32_ComputerSystem");
        }

        protected virtual AgentDataQuery GetBaseBoardQueryResult()
        {
            return new AgentDataQuery("SELECT * FROM Win32_BaseBoard");
        }

        protected virtual string GetIdentifyingNumber()
        {
            return WmiUtils.GetSingleWmiValue("root\\cimv2:Win32_ComputerSystemProduct", "IdentifyingNumber");
        }

        /// <summary>
        /// Virtual method for unit tests
        /// </summary>
        /// <returns>The BOD</returns>
        protected virtual string ReadBodFromDordalioRegistryEntry()
        {
            return RegistryUtils.ReadValue(Registry.LocalMachine, ActiveHealthConstants.MellaDorRegistryPath + @"\HPActiveSupport\HPSF\Warranty", "Born_On_Date");
        }

        /// <summary>
        /// Reads the binary timestamp value as consecutive 16-bit fields, low byte first, as
        /// BitConverter reads them on little-endian machines.
        /// </summary>
        protected virtual DateTime? ReadBodFromWin8RegistryEntry()
        {
            DateTime? bodFromWin8 = null;
            try
            {
                byte[] timeStamp = (byte[])Registry.GetValue(Registry.LocalMachine + @"\Software\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp", RegistryValueKind.Binary);
                byte[] yearArray = { timeStamp[0], timeStamp[1] };
                byte[] monthArray = { timeStamp[2], timeStamp[3] };
                // Bytes 4 and 5 are skipped; the day is taken from bytes 6 and 7.
                byte[] dayArray = { timeStamp[6], timeStamp[7] };
                UInt16 day = BitConverter.ToUInt16(dayArray, 0);
                UInt16 month = BitConverter.ToUInt16(monthArray, 0);
                UInt16 year = BitConverter.ToUInt16(yearArray, 0);
                // A missing value, a too-short array or an out-of-range field raises an exception,
                // which the empty catch turns into a null result.
                bodFromWin8 = new DateTime(year, month, day);
            }
            catch (Exception) { }
            return bodFromWin8;
        }

        /// <summary>
        /// Prefers the string entry in yyyyMMdd form and falls back to the binary timestamp entry
        /// when the string is absent, fails to parse or parses to null.
        /// </summary>
        private DateTime? ReadBornOnDate()
        {
            DateTime? bornOnDate = null;

            string bod = ReadBodFromDordalioRegistryEntry();

            if (bod != null)
            {
                try
                {
                    bornOnDate = TimeUtils.ParseDateTime(bod, new[] { "yyyyMMdd" });
                    if (bornOnDate != null)
                    {
                        return bornOnDate;
                    }
                }
                catch (Exception)
                {

                }
            }
            // Reached in all fallback cases, so the result may still be null when neither entry
            // can be read.
            return ReadBodFromWin8RegistryEntry();
        }
    }
}
