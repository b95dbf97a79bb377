/*
 * Runs an external executable, parses the CSV file it leaves in the data folder into a set of
 * SmartDiskAttributes records, and builds a dictionary with one entry per drive. Results are
 * cached in static fields that GetData refreshes under a lock. The data is regenerated when
 * nothing has been generated yet or when the data file is at least 30 minutes old. The parser
 * reads pairs of lines: a drive line followed by a line of semicolon-separated attribute records
 * for that drive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.Smarttce.TransferInterface.Utils;
using log4net;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    /// <summary>
    /// This class can generate a dictionary containing disk attribute information, using the included executable file ETD_GetSMART.exe
    /// </summary>
    public class DiskCheckUtils
    {
        /// <summary>
        /// Execute runs the executable with the data file's folder as its working directory, and
        /// the parser then reads DATA_FILE_NAME from that same folder.
        /// </summary>
        public const string EXE_FILE_NAME = "ETD_GetSMART.exe";
        public const string DATA_FILE_NAME = "smartatr.csv";

        public const string DISK_CHECK_FOLDER = "DiskCheck";

        private static readonly ILog LOG = LogManager.GetLogger(typeof (DiskCheckUtils));
        /// <summary>
        /// Stays null until the first generation, and that null state is what forces the first call
        /// of GetData to run the executable.
        /// </summary>
        private static Dictionary<int, SmartDiskAttributes> _diskDictionary = null;
        /// <summary>
        /// Replaced as a whole by PrepEventsToBeRead rather than edited in place, so callers
        /// holding an earlier set keep the old contents.
        /// </summary>
        private static HashSet<SmartDiskAttributes> _data = new HashSet<SmartDiskAttributes>();


        /// <summary>
        /// Checks the executable's signature against a fixed subject distinguished name through
        /// SecurityUtils; GetData does not call this itself, so callers must check before loading.
        /// </summary>
        public static bool ExecutableIsSigned(string sharedExecutableFolder)
        {
            string execFile = Path.Combine(sharedExecutableFolder, EXE_FILE_NAME);

            FileInfo execFileInfo = new FileInfo(execFile);

            return SecurityUtils.VerifyFileSignature(execFileInfo, "CN=Example Vendor Company, OU=Example Vendor Security, O=Example Vendor Company, STREET=1 Example Street, L=Example City, S=CA, PostalCode=00000, C=US");
        }

        /// <summary>
        /// Returns the shared static dictionary, keyed by drive index, after GetData has refreshed
        /// it if needed.
        /// </summary>
        public static Dictionary<int, SmartDiskAttributes> LoadDiskAttributes(string sharedDataFolder,
            string sharedExecutableFolder)
        {
            GetData(sharedDataFolder, sharedExecutableFolder);

            return _diskDictionary;
        }

        private static readonly object __SYNC_LOCK = new object();
        /// <summary>
        /// The lock covers the whole check-run-parse sequence, so concurrent callers never start
        /// the executable twice or see the two cached fields from different runs.
        /// </summary>
        static public HashSet<SmartDiskAttributes> GetData(string sharedDataFolder,
            string sharedExecutableFolder)
        {
            lock (__SYNC_LOCK)
            {
                FileInfo dataFile = new FileInfo(Path.Combine(sharedDataFolder, DATA_FILE_NAME));
                FileInfo executableFile = new FileInfo(Path.Combine(sharedExecutableFolder, EXE_FILE_NAME));

                // The folder must exist because Execute uses it as the child process's working
                // directory.
                if (!dataFile.Directory.Exists)
                {
                    dataFile.Directory.Create();
                }
                LOG.DebugFormat("GetData running: {0}", dataFile);

                // A missing data file reports a LastWriteTimeUtc of 1601, so it also counts as too
                // old. For example, a file written at 10:00 is reused at 10:20 and regenerated
                // from 10:30 on.
                if (_diskDictionary == null ||
                    IsTooOld(dataFile))
                {
                    LOG.Debug("Generating new data...");
                    Execute(executableFile, dataFile);
                    PrepEventsToBeRead(dataFile);
                }
                else
                {
                    LOG.Info("No data needs to be generated.");
                }

                return _data;
            }
        }

        /// <summary>
        /// Uses &lt;=, so a file exactly 30 minutes old already counts as stale.
        /// </summary>
        private static bool IsTooOld(FileInfo dataFile)
        {
            return dataFile.LastWriteTimeUtc <= DateTime.UtcNow.AddMinutes(-30);
        }

        static private void Execute(FileInfo exeFile, FileInfo outputFilePath)
        {
            LOG.DebugFormat("Executing {0}, generating output {1}...", exeFile.FullName, outputFilePath.FullName);
            // UseShellExecute must be false for CreateNoWindow to take effect.
            using (Process process =
                        Process.Start(new ProcessStartInfo(exeFile.FullName)
                        {
                                UseShellExecute = false,

                                // do not show any windows associated with running the program
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                WorkingDirectory = Path.GetDirectoryName(outputFilePath.FullName),
                            }))
            {
                // Waits with no timeout while GetData holds the lock, so a hung executable blocks
                // every other caller.
                process.WaitForExit();
            }
            LOG.DebugFormat("Process {0} finished", exeFile.FullName);
        }

        /// <summary>
        /// The dictionary is derived from the freshly parsed set, so parsing must come first.
        /// </summary>
        private static void PrepEventsToBeRead(FileInfo getSmartOutputDataFile)
        {
            _data = ParseGetSmartOutputFile(getSmartOutputDataFile);
            _diskDictionary = GenerateDiskDictionary(_data);
        }

        /// <summary>
        /// A missing file yields an empty set rather than an exception, which also leaves the
        /// dictionary empty.
        /// </summary>
        public static HashSet<SmartDiskAttributes> ParseGetSmartOutputFile(FileInfo dataFile)
        {
            if (!dataFile.Exists)
            {
                return new HashSet<SmartDiskAttributes>();
            }

            HashSet<SmartDiskAttributes> extractedData = new HashSet<SmartDiskAttributes>();

            // These drive fields carry over from a drive line to the attribute line that follows
            // it.
            int lineNum = 0;
            int driveIndex = 0;
            string driveSerialNumber = null;
            string driveModelNumber = null;
            string driveFirmwareVersion = null;
            string driveType = null;

            bool skipNextLine = false;

            string[] lines = File.ReadAllLines(dataFile.FullName);
            LOG.DebugFormat("lines: {0}", lines.Length);
            foreach (string line in lines)
            {
                lineNum++;
                if (skipNextLine)
                {
                    skipNextLine = false;
                    continue;
                }

                List<string> entries = null;
                bool isEvenLine = lineNum % 2 != 0;
                try
                {
                    if (isEvenLine)
                    {
                        var convertedEntries = line.Split(',').ToList();
                        // Strips surrounding quotes and spaces, so "\"0\", \"SN1\"" gives "0" and
                        // "SN1". The fields are index, serial, model, firmware and type.
                        entries = convertedEntries.ConvertAll(str => str.Trim('"', ' '));

                        driveIndex = int.Parse(entries[0]);
                        driveSerialNumber = entries[1];
                        driveModelNumber = entries[2];
                        driveFirmwareVersion = entries[3];
                        driveType = entries[4];
                    }
                    else
                    {
                        // Each segment is one attribute with ten comma-separated fields.
                        var smartInfoRows = line.Split(';').ToList();

                        List<string> smartRowEntries = null;
                        foreach (string info in smartInfoRows)
                        {
                            var convertedSmartRowEntries = info.Split(',').ToList();
                            smartRowEntries = convertedSmartRowEntries.ConvertAll(str => str.Trim('"', ' '));

                            SmartDiskAttributes dataObject = new SmartDiskAttributes();
                            dataObject.Index = driveIndex;
                            dataObject.DriveSerialNumber = driveSerialNumber;
                            dataObject.DriveModel = driveModelNumber;
                            dataObject.DriveFirmwareRevision = driveFirmwareVersion;
                            dataObject.DriveType = driveType;
                            // The ID is parsed as decimal, while fields 4 to 8 are hexadecimal;
                            // for example, "64" becomes 100.
                            dataObject.AttributeID = int.Parse(smartRowEntries[0]);
                            dataObject.AttributeDescription = smartRowEntries[1];
                            dataObject.AttributeFlags = smartRowEntries[2];
                            dataObject.AttributeDecodedFlags = smartRowEntries[3];
                            dataObject.AttributeNormal = Convert.ToInt32(smartRowEntries[4], 16);
                            dataObject.AttributeWorst = Convert.ToInt32(smartRowEntries[5], 16);
                            dataObject.AttributeWarranty = Convert.ToInt32(smartRowEntries[6], 16);
                            dataObject.AttributeRawHi = Convert.ToInt32(smartRowEntries[7], 16);
                            dataObject.AttributeRawLo = Convert.ToInt32(smartRowEntries[8], 16);
                            dataObject.AttributeStatus = smartRowEntries[9];

                            extractedData.Add(dataObject);
                        }
                    }
                }
                catch(Exception)
                {
                    // Any failure, such as a missing field or a bad number, is logged as a
                    // warning. On an attribute line, records added before the failing segment are
                    // kept and the rest of that line is dropped.
                    EventLogUtils.WriteEntryInEvents("Unable to parse line output from ETD_GetSMART.exe", EventLogEntryType.Warning, WindowsEventCodes.GetSMART);

                    if (isEvenLine)
                    {
                        // We encountered an exception on an "even" line, so we should skip the next line as well!
                        skipNextLine = true;
                    }
                }
            }
            LOG.DebugFormat("extractedData: {0}", extractedData.Count);
            return extractedData;
        }

        private static Dictionary<int, SmartDiskAttributes> GenerateDiskDictionary(HashSet<SmartDiskAttributes> events)
        {
            // Takes the first record for each serial number and keys a new serial-and-type object
            // by its drive index. If two serials share an index, ToDictionary throws an
            // ArgumentException.
            List<KeyValuePair<int, SmartDiskAttributes>> lst = events.GroupBy(e => e.DriveSerialNumber).Select(s => s.First()).ToList().
                ConvertAll(e => new KeyValuePair<int, SmartDiskAttributes>(key: e.Index, value: new SmartDiskAttributes(e.DriveSerialNumber, e.DriveType)));
            return lst.ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }
}
