/*
 * JSON file helpers for keeping state on disk and comparing it against newly gathered data. The
 * serialize and deserialize methods log every exception as a warning to the Windows event log and
 * to log4net, then return normally, so callers check the results rather than catch. CombineEntries
 * compares IDetectable lists by ID. RetrieveOldSaveNewAndReturnSubtraction reads the old state
 * file, saves the new data through FileVersioning and returns only the items not seen before.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using log4net;
using Newtonsoft.Json;


namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class DataClassUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (DataClassUtils));

        public const String DATA_CLASS_DETECTED = "detected";

        public const String DATA_CLASS_MISSING = "missing";


        /// <summary>
        /// On failure nothing is thrown, so the caller cannot tell whether the file was written.
        /// </summary>
        public static void SerializeToJson(Object obj, FileInfo jsonFile)
        {
            try
            {
                String content = JsonConvert.SerializeObject(obj);
                File.WriteAllText(jsonFile.FullName, content);
            }
            catch (Exception e)
            {
                String msg = String.Format("Error serealizing JSON to file '{0}' for {1}:\n{2}", jsonFile.FullName,
                                           obj.GetType().FullName, e.ToString());
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Warning, WindowsEventCodes.ErrorSeralizingJsonViaUtils);
                LOG.Warn(msg);
            }
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, both when the file is absent and
        /// when reading or parsing fails; only the failure is logged.
        /// </summary>
        public static T DeserializeFromJson<T>(FileInfo jsonFile)
        {
            try
            {
                if (jsonFile.Exists)
                {
                    String content = File.ReadAllText(jsonFile.FullName);
                    return JsonConvert.DeserializeObject<T>(content);
                }
            }
            catch (Exception e)
            {
                String msg = String.Format("Error deserealizing JSON file '{0}' for {1}:\n{2}", jsonFile.FullName,
                                           typeof (T).FullName, e.ToString());
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Warning, WindowsEventCodes.ErrorDeseralizingJsonViaUtils);
                LOG.Warn(msg);
            }

            return default(T);
        }

        public static IEnumerable<T> DeserializeArrayFromJson<T>(FileInfo jsonFile)
        {

            // Refresh makes Exists re-check the disk instead of using FileInfo's cached state.
            jsonFile.Refresh();
            if (!jsonFile.Exists)
            {
                // An absent file gives an empty list while unreadable content gives null below, so
                // callers can tell the two apart.
                return new List<T>();
            }

            try
            {

                    String content = File.ReadAllText(jsonFile.FullName);
                    return JsonConvert.DeserializeObject<IEnumerable<T>>(content);

            }
            catch (Exception e)
            {
                String msg = String.Format("Error deserealizing JSON array file '{0}' for {1}:\n{2}", jsonFile.FullName,
                                           typeof (T).FullName, e.ToString());
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Warning, WindowsEventCodes.ErrorDeseralizingJsonArrayViaUtils);
                LOG.Warn(msg);
            }

            return null;
        }

        /// <summary>
        /// Removes every ID-matched item from oldEntries and switches unmatched detected ones to
        /// missing in place. ToWrite gets all new entries, and ToReturn gets new or changed ones
        /// (by T.Equals) plus the newly missing. Example: old [A, B detected] and new [A equal, C]
        /// give ToWrite [A, C] and ToReturn [C, B missing].
        /// </summary>
        public static MergedLists<T> CombineEntries<T>(List<T> oldEntries, List<T> newEntries) where T:IDetectable
        {
            if (oldEntries == null || newEntries == null)
                throw new Exception("None of the lists can be null");

            var merged = new MergedLists<T>();

            foreach(T newEntry in newEntries)
            {
                T oldEntry = oldEntries.Find(e=>newEntry.ID == e.ID);
                if (oldEntry==null)
                {
                    merged.ToReturn.Add(newEntry);
                    merged.ToWrite.Add(newEntry);
                }
                else if (newEntry.Equals(oldEntry))
                {
                    merged.ToWrite.Add(newEntry);
                    oldEntries.Remove(oldEntry);
                }
                else
                {
                    merged.ToWrite.Add(newEntry);
                    merged.ToReturn.Add(newEntry);
                    oldEntries.Remove(oldEntry);
                }
            }

            // Unmatched old entries with any Detected value other than detected go into neither
            // list.
            foreach (T item in oldEntries)
            {
                if (item.Detected == DATA_CLASS_DETECTED)
                {
                    item.Detected = DATA_CLASS_MISSING;
                    merged.ToReturn.Add(item);
                }
            }

            return merged;
        }


        /// <summary>
        /// Empty newData is not saved, so the old file is kept. Except uses T's Equals and yields
        /// distinct items, so duplicates in newData collapse unless there was no old data.
        /// </summary>
        public static List<T> RetrieveOldSaveNewAndReturnSubtraction<T>(FileInfo stateFile, List<T> newData)
        {
            var oldData = (List<T>)DeserializeArrayFromJson<T>(stateFile);
            
            if (oldData == null)
            {
                oldData = new List<T>();
            }
            
            if (newData.Count > 0)
            {
                FileVersioning.Instance.AddJsonSerializable(stateFile, newData);
            }


            if (oldData.Count <= 0)
                return newData;

            return newData.Except(oldData).ToList();
        }


    }
}
