/*
 * Reads Plug and Play device rows from a WMI query over Win32_PnPEntity and turns each named
 * device into a PnPDeviceDataClass. It merges these with the previous run's list, which is kept as
 * JSON in the agent state file. CollectNewDataClasses calls GetNewDataClasses, which loads the old
 * list, queries WMI, builds the new list and merges the two through DataClassUtils.CombineEntries.
 * It then rewrites or deletes the state file and returns the entries that CollectNewDataClasses
 * passes to the collector. Failures while querying or parsing WMI are logged and written to the
 * Windows event log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.DataClasses.PnPDevice;
using System.Diagnostics;

namespace IXVEVO.ActiveHealth.Agents.PnPDevice
{
    public class PnPDeviceAgent : Agent
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PnPDeviceAgent));

        /// <summary>
        /// Accepted status values, all in lowercase. The WMI status is lowercased before the
        /// lookup, so "OK" becomes "ok" and is kept. Any other value, or a null status, is stored
        /// as null in DeviceStatus.
        /// </summary>
        private static readonly List<string> VALID_STATUS = new List<string>
        {
            "ok",
            "degraded",
            "stressed",
            "unknown",
            "error",
            "pred fail",
            "starting",
            "stopping",
            "service",
            "nonrecover",
            "no contact",
            "lost comm"
        };

        public override string Name
        {
            get { return "PnPDevice"; }
        }

        public override Type DataClassType
        {
            get { return typeof(PnPDeviceDataClass); }
        }
        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.PnPDevice; }
        }

        private List<DataClass> GetNewDataClasses(FileInfo agentStateFile)
        {
            List<PnPDeviceDataClass> oldDataClasses = (List<PnPDeviceDataClass>)
                DataClassUtils.DeserializeArrayFromJson<PnPDeviceDataClass>(agentStateFile);
            // A null result from the deserializer becomes an empty list, so the merge below always
            // has an old list to work with.
            if (oldDataClasses == null)
            {
                oldDataClasses = new List<PnPDeviceDataClass>();
            }

            // Generate the new data class
            PnPDeviceDataClass dataClass;

            // Query values from WMI
            AgentDataQuery wmiResult;
            try
            {
                wmiResult = GetWmiQueryResult();
            }
            catch (Exception ex)
            {
                string err = "Error while fetching values from WMI: " + ex.Message;
                LOG.Warn(err, ex);
                EventLogUtils.WriteEntryInEvents(err, EventLogEntryType.Warning,
                    WindowsEventCodes.PnPDevice_Wmi);
                // If the query cannot be obtained, the method returns an empty list before the
                // merge, so the state file is neither rewritten nor deleted and the saved devices
                // remain for the next run.
                return new List<DataClass>();
            }

            var newDataClasses = new List<PnPDeviceDataClass>();
            // The outer try covers the enumeration itself: if MoveNext throws partway, the devices
            // already read are kept and still merged below, and their count is logged.
            try
            {
                while (wmiResult.MoveNext())
                {
                    // A row that fails to parse is logged and skipped, and the loop moves on to
                    // the next row.
                    try
                    {
                        string status, deviceName;

                        deviceName = wmiResult.ReadString("Name");
                        //Ignore items we don't know by name.
                        if (string.IsNullOrEmpty(deviceName))
                            continue;

                        status = wmiResult.ReadString("Status");

                        if (status != null)
                            status = status.ToLower();

                        // Detected marks the entry as seen in this run. DeviceStatus keeps only
                        // values found in VALID_STATUS.
                        dataClass = new PnPDeviceDataClass
                        {
                            Detected = DataClassUtils.DATA_CLASS_DETECTED,
                            DeviceName = deviceName,
                            DevicePnPID = wmiResult.ReadString("DeviceID"),
                            DeviceService = wmiResult.ReadString("Service"),
                            DeviceConfigurationError = wmiResult.ReadInt("ConfigManagerErrorCode"),
                            DeviceStatus = VALID_STATUS.Contains(status) ? status : null,
                            DateTime = DateTime.Now
                        };

                        newDataClasses.Add(dataClass);
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn("Could not parse PnP Device", ex);
                        EventLogUtils.WriteEntryInEvents(string.Format("Could not parse PnP Device: {0}", ex),
                            EventLogEntryType.Warning,
                            WindowsEventCodes.PnPDevice_ErrorParsing);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.WarnFormat(
                    "Error iterating on PnPDevices. Fetched {0} records. Exception is: {1}",
                    newDataClasses.Count, ex);
                EventLogUtils.WriteEntryInEvents(
                    string.Format("Error iterating on PnPDevices. Fetched {0} records. Exception is: {1}",
                        newDataClasses.Count, ex), EventLogEntryType.Warning,
                    WindowsEventCodes.PnPDevice_ErrorIterating);
            }

            // Merge the collected date classes with the old data classes
            MergedLists<PnPDeviceDataClass> results = DataClassUtils.CombineEntries<PnPDeviceDataClass>(oldDataClasses,
                newDataClasses);
            // Merged entries flagged DATA_CLASS_MISSING get the current time, so a device absent
            // from this query is reported with this run's timestamp.
            results.ToReturn.ForEach(delegate(PnPDeviceDataClass entry)
            {
                if (entry.Detected == DataClassUtils.DATA_CLASS_MISSING)
                    entry.DateTime = DateTime.Now;
            });
            // If the merge leaves nothing to persist, the state file is deleted. Otherwise the
            // list to write is saved through FileVersioning and is loaded as the old list on the
            // next run.
            if (results.ToWrite.Count > 0)
            {
                FileVersioning.Instance.AddJsonSerializable(agentStateFile,
                    results.ToWrite.ConvertAll(delegate(PnPDeviceDataClass item) { return (DataClass)item; }));
            }
            else
            {
                agentStateFile.Delete();
            }

            return results.ToReturn.ConvertAll(delegate(PnPDeviceDataClass item) { return (DataClass)item; });
        }

        /// <summary>
        /// Runs one collection pass and hands each returned entry to the collector, including
        /// entries flagged as missing.
        /// </summary>
        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            var newDataClasses = GetNewDataClasses(agentStateFile);
            newDataClasses.ForEach(delegate(DataClass dataClass)
            {
                collector.Collect(this, dataClass, true);
            });
        }

        /// <summary>
        /// Virtual so a subclass can supply a different query result. All columns are selected, but
        /// only Name, Status, DeviceID, Service and ConfigManagerErrorCode are read.
        /// </summary>
        public virtual AgentDataQuery GetWmiQueryResult()
        {
            return new AgentDataQuery("SELECT * FROM Win32_PnPEntity");
        }
    }
}
