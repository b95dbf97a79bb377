/*
 * Gathers the records that apps leave as session files. The constructor parses each app's metadata
 * into data classes keyed by id and then by version. CollectNewDataClasses reads the per-app
 * statuses from the agent state file and reads each session newer than the stored date. It turns
 * every record into a data class through ReadRecord, passes it to the collector, and hands the
 * updated statuses to FileVersioning. Apps whose metadata failed to parse are not collected at
 * all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.ActiveHealth.API.Agents.HPApps.Json;
using IXVEVO.ActiveHealth.API.Agents.HPApps.Meta;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps
{
    /// <summary>
    /// Collects the data that IXVEVO apps leave for Active Health. Each app has a folder under
    /// HPApps in the program data folder, named after the app, holding:
    /// - metadata.json: its data classes, each with name, id, version and fields;
    /// - one *.session.json per app session: {"session": AppSession, "records": [{"id": data
    ///   class id, "fields": {field id: value}}]}.
    /// A session is collected once: the state file keeps the date of the last one of each app.
    /// </summary>
    public class HPAppsAgent : Agent
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HPAppsAgent));

        private const string METADATA_FILE = "metadata.json";
        private const string SESSION_FILES = "*.session.json";

        public override string Name => "HPApps";

        public override Type DataClassType => typeof(HPAppsBaseDataClass);

        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.HPApps;

        /// <summary>
        /// Program.ValidateHPApps deletes the folders under this path that have no entry in
        /// AppsMetadata.
        /// </summary>
        internal static string AppsFolder => Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "HPApps");

        /// <summary>
        /// Filled once by the constructor. Each entry is named after its app folder.
        /// </summary>
        internal List<HPAppMetadata> AppsMetadata { get; }

        public HPAppsAgent()
        {
            AppsMetadata = new List<HPAppMetadata>();
            // Without the folder the list stays empty and nothing is collected.
            if (!Directory.Exists(AppsFolder))
            {
                return;
            }
            foreach (var appFolder in new DirectoryInfo(AppsFolder).GetDirectories())
            {
                // Each app is read in its own try, so one broken app doesn't stop the others. If
                // metadata.json is empty, dataClasses is null and the loop throws into the same
                // catch.
                try
                {
                    var metadata = new HPAppMetadata { AppName = appFolder.Name };
                    var dataClasses = JsonConvert.DeserializeObject<List<HPAppDataClassJsonMetadata>>(
                        File.ReadAllText(Path.Combine(appFolder.FullName, METADATA_FILE)));
                    foreach (var dataClass in dataClasses)
                    {
                        HPAppDataClassMetadata known;
                        // Entries sharing an id are merged into one data class, one field list per
                        // version. A repeated id and version pair keeps the last entry read.
                        if (!metadata.DataClasses.TryGetValue(dataClass.Key, out known))
                        {
                            known = metadata.DataClasses[dataClass.Key] = new HPAppDataClassMetadata { Key = dataClass.Key, Name = dataClass.Name };
                        }
                        known.FieldsByVersion[dataClass.Version] = dataClass.Fields;
                    }
                    // The app is added only after all its entries parsed, so a partially read app
                    // is never listed.
                    AppsMetadata.Add(metadata);
                }
                catch (Exception e)
                {
                    string message = $"Unable to read the metadata of app {appFolder.Name}: {e.Message}";
                    LOG.Warn(message);
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.HPApps_AppMetadata);
                }
            }
        }

        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            // A missing or empty state gives an empty list, and every app then starts with a new
            // status.
            var statuses = (DataClassUtils.DeserializeArrayFromJson<AppCollectionStatus>(agentStateFile) ?? new List<AppCollectionStatus>()).ToList();

            foreach (var app in AppsMetadata)
            {
                var status = statuses.FirstOrDefault(s => s.AppName == app.AppName);
                if (status == null)
                {
                    statuses.Add(status = new AppCollectionStatus { AppName = app.AppName });
                }

                // The start date is captured once, because the order of the files is not
                // guaranteed. Example: stored 10:00, files dated 12:00 then 11:00. Both beat 10:00
                // and are collected, and the status ends at 12:00; comparing against the running
                // date would skip the 11:00 file.
                DateTime collectedUntil = status.LastCollectionDate;
                foreach (var sessionFile in Directory.GetFiles(Path.Combine(AppsFolder, app.AppName), SESSION_FILES))
                {
                    var content = JObject.Parse(File.ReadAllText(sessionFile));
                    var session = content["session"].ToObject<AppSession>();
                    if (session.Date <= collectedUntil)
                    {
                        continue;
                    }
                    // A session without "records" contributes nothing but still advances the date.
                    foreach (JObject record in content["records"] ?? new JArray())
                    {
                        var dataClass = ReadRecord(app, session, record);
                        if (dataClass != null)
                        {
                            collector.Collect(this, dataClass);
                        }
                    }
                    // The date advances even for records that ReadRecord rejected, so those
                    // records are not retried on later runs.
                    if (session.Date > status.LastCollectionDate)
                    {
                        status.LastCollectionDate = session.Date;
                    }
                }
            }

            // The statuses are passed to FileVersioning rather than written directly to the file.
            FileVersioning.Instance.AddJsonSerializable(agentStateFile, statuses);
        }

        /// <summary>
        /// A record of a data class or version the app's metadata doesn't describe, or without a
        /// field that isn't nullable, is left out; fields the metadata doesn't name are dropped.
        /// </summary>
        private HPAppsBaseDataClass ReadRecord(HPAppMetadata app, AppSession session, JObject record)
        {
            string key = (string)record["id"];
            HPAppDataClassMetadata metadata;
            List<HPAppFieldMetadata> fields;
            // The record is rejected when its id is missing, its data class is unknown, or the
            // session's version has no field list. A session without a version is looked up under
            // an empty version string.
            if (key == null || !app.DataClasses.TryGetValue(key, out metadata) || !metadata.FieldsByVersion.TryGetValue(session.Version ?? "", out fields))
            {
                LOG.WarnFormat("App {0} sent data class {1} version {2}, which its metadata doesn't describe", app.AppName, key, session.Version);
                return null;
            }

            // A record without "fields" counts as having none, so any field that isn't nullable
            // rejects it.
            var values = (JObject)record["fields"] ?? new JObject();
            var dataClass = new HPAppsBaseDataClass { AppName = app.AppName, AppSession = session, Key = key, DateTime = session.Date };
            foreach (var field in fields)
            {
                JToken value = values[field.ID];
                // The indexer returns null for an absent id. That case and an explicit JSON null
                // are treated alike: allowed only for nullable fields.
                if (value == null || value.Type == JTokenType.Null)
                {
                    if (!field.Nullable)
                    {
                        LOG.WarnFormat("App {0} sent data class {1} without field {2}", app.AppName, key, field.Name);
                        return null;
                    }
                    continue;
                }
                // A field typed "datetime" in any letter case is converted to DateTime. Any other
                // value is kept as Json.NET converts it to object.
                dataClass.Fields[field.ID] = string.Equals(field.Type, "datetime", StringComparison.OrdinalIgnoreCase)
                    ? (object)value.ToObject<DateTime>() : value.ToObject<object>();
            }
            return dataClass;
        }
    }
}
