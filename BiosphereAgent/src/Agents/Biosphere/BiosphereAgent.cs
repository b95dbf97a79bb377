using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.DataClasses.Biosphere;
using log4net;
using Newtonsoft.Json.Linq;

namespace IXVEVO.ActiveHealth.Agents.Biosphere
{
    /// <summary>
    /// Agent implementation for gather information about the Biosphere software.
    /// </summary>
    public class BiosphereAgent : Agent
    {
        private readonly ILog LOG = LogManager.GetLogger(typeof(BiosphereAgent));

        /// <summary>
        /// Name is used to identify the Agent
        /// </summary>
        public override string Name { get { return "Biosphere"; } }

        /// <summary>
        /// DataClassType will used to Determine which type of data class is introduced.
        /// </summary>
        public override Type DataClassType { get { return typeof(BiosphereDataClass); } }

        /// <summary>
        /// Default error code.
        /// </summary>
        public override WindowsEventCodes DefaultErrorCode { get { return WindowsEventCodes.Biosphere; } }
        
        /// <summary>
        /// Get a list with new data classes.
        /// </summary>
        /// <returns>
        /// A list with new Biosphere Data Classes
        /// </returns>
        private List<DataClass> GetNewDataClasses(FileInfo agentStateFile)
        {
            // Every early return hands back this empty list, so callers always get a list and
            // never null.
            List<DataClass> dataClasses = new List<DataClass>();

            if (!IsCaslPresent())
            {
                return dataClasses;
            }

            string jsonResult;

            try
            {
                jsonResult = GetJsonResult();
            }
            catch (Exception e)
            {
                LOG.Warn("Error while executing a IXVEVO CASL command:", e);
                EventLogUtils.WriteEntryInEvents("Error while executing a IXVEVO CASL command: " + e.ToString(), EventLogEntryType.Warning, WindowsEventCodes.Biosphere_CaslError);
                return dataClasses;
            }

            // A null result means there is nothing to read; the state file is left untouched, so
            // the next run compares against the same stored time.
            if (jsonResult == null)
            {
                return dataClasses;
            }

            // With no state file this is null, and then every entry in the log counts as new.
            DateTime? mostRecentOldEntry = GetMostRecentOldEntry(agentStateFile);
            DateTime? mostRecentCurrent = mostRecentOldEntry;

            try
            {
                // SelectToken returns null if the key is missing; the ToObject call that follows
                // then throws, and the catch below handles it like any other parse failure.
                JToken jToken = JObject.Parse(jsonResult).SelectToken("embedded_controller_audit_log");
                
                var biosphereCaslLog = jToken.ToObject<BiosphereCaslLog>();
                biosphereCaslLog.Entries.ForEach(entry => 
                {
                    // An entry with a null timestamp only passes when no stored time exists,
                    // because a lifted comparison with null is false.
                    if (mostRecentOldEntry == null || mostRecentOldEntry < entry.Timestamp)
                    {
                        dataClasses.Add(new BiosphereDataClass
                        {
                            MessageNumber = entry.MsgNum,
                            DateTimeAccuracy = entry.TimestampAccuracy,
                            Description = entry.Description,
                            SystemState = entry.SystemState,
                            Source = entry.Source,
                            BSEventID = entry.EventID,
                            DateTime = entry.Timestamp ?? new DateTime(),
                        });

                        // This tracks the newest timestamp among accepted entries only, so the
                        // stored value never moves backwards.
                        if (mostRecentCurrent == null || entry.Timestamp > mostRecentCurrent)
                        {
                            mostRecentCurrent = entry.Timestamp;
                        }
                    }
                });

            }
            catch (Exception e)
            {
                LOG.Warn("Error while retrieving Biosphere data:", e);
                EventLogUtils.WriteEntryInEvents("Error while retrieving Biosphere data: " + e.ToString(), EventLogEntryType.Warning, WindowsEventCodes.Biosphere);
                // A parse failure discards every entry gathered so far and does not write state,
                // so the same entries are tried again on the next run.
                return new List<DataClass>();
            }

            if (mostRecentCurrent != null)
            {
                // The newest time is written in the current culture's default format;
                // GetMostRecentOldEntry parses it back with the same culture rules.
                FileVersioning.Instance.SetString(agentStateFile, mostRecentCurrent.Value.ToString());
            }

            return dataClasses;
        }

        /// <summary>
        /// Collects all new data classes.
        /// </summary>
        /// <param name="agentStateFile">
        /// Optional parameter that agents can use to store the agent state.
        /// </param>
        /// <param name="collector">
        /// Object to use while processing.
        /// </param>
        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            GetNewDataClasses(agentStateFile).ForEach(dataClass => collector.Collect(this, dataClass, true));
        }

        /// <summary>
        /// Gets the most recent entry that was already submitted before.
        /// </summary>
        /// <param name="agentStateFile">
        /// Le file, where the latest entry date is stored in
        /// </param>
        /// <returns>
        /// Most recent entry of preveous getData or null.
        /// </returns>
        protected virtual DateTime? GetMostRecentOldEntry(FileInfo agentStateFile)
        {
            // This throws if the file holds text that DateTime.Parse cannot read, and
            // GetNewDataClasses does not catch that exception.
            return agentStateFile.Exists ? (DateTime?)DateTime.Parse(File.ReadAllText(agentStateFile.FullName)) : null;
        }

        /// <summary>
        /// Check if CASL is presend.
        /// </summary>
        /// <returns>
        /// Result of CASL check.
        /// </returns>
        protected virtual bool IsCaslPresent()
        {
            if (!CaslUtils.CaslPresent)
            {
                return false;
            }

            // The Version constructor throws if CaslVersion is null or not in dotted numeric form.
            Version currentVersion = new Version(CaslUtils.CaslVersion);
            Version minimumVersion = new Version("6.3.0.0");

            return currentVersion >= minimumVersion;
        }

        /// <summary>
        /// Executes the Json based CASL command for Biosphere.
        /// </summary>
        /// <returns>
        /// The Json output of the CASL command for Biosphere.
        /// </returns>
        protected virtual string GetJsonResult()
        {
            return CaslUtils.GetCaslValue<String>("EmbeddedController.AuditLog.JSON");
        }
    }
}
