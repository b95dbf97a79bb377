/*
 * Runs one process invocation. The constructor sets up logging, reads the -source argument, can
 * verify the executable's signature and can open a FileVersioning transaction; the caller then
 * invokes Run or one maintenance method. Most of these methods end in Commit, either directly or
 * through Exit. That commits what the step wrote and clears the history temp files before the
 * process ends. Run fetches and hash-checks the configuration file, applies the configuration
 * service's intervention, builds the JSON files, and then uploads them, backlogs them or drops the
 * backlog. When the service orders an uninstall, Run reuses Uninstall and Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using log4net;
using log4net.Config;
using Microsoft.Win32.TaskScheduler;

using IXVEVO.ActiveHealth.API.Agents.HPApps;
using IXVEVO.ActiveHealth.API.Configuration;
using IXVEVO.ActiveHealth.API.History;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.Core.Cloud;
using IXVEVO.ActiveHealth.Core.Enums;
using IXVEVO.ActiveHealth.Core.Json;
using IXVEVO.ActiveHealth.Core.Objects;
using IXVEVO.Smarttce.TransferInterface.AuthorizationControl;
using IXVEVO.Smarttce.TransferInterface.Utils;

namespace IXVEVO.ActiveHealth.Core
{
    /// <summary>
    /// What ActiveHealthMain starts once its checks have passed: the collect-and-upload run and the
    /// maintenance switches. The -source argument names where the data comes from.
    /// </summary>
    internal class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Program));


        internal static string ProgramFilesFolder => ActiveHealthConstants.ProgramFilesFolder;

        /// <summary>
        /// The backup lives inside the program data folder, so Cleanup has to skip it by path when
        /// the backup is kept.
        /// </summary>
        private static string BackupFolder => Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "Backup");

        /// <summary>
        /// Records whether this instance began a transaction, so Commit commits only one that this
        /// instance opened.
        /// </summary>
        private readonly bool _transaction;

        /// <param name="useTransaction">Settings and state are written in a FileVersioning transaction, committed when the work is done.</param>
        /// <param name="setupLog">log4net writes to the Logs folder of the program data.</param>
        /// <param name="runChecks">The running executable must carry IXVEVO's signature.</param>
        internal Program(string[] args, bool useTransaction, bool setupLog, bool runChecks)
        {
            if (setupLog)
            {
                // The property is set before Configure so that a log4net configuration referring
                // to LogFolder can resolve it.
                GlobalContext.Properties["LogFolder"] = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "Logs");
                XmlConfigurator.Configure();
            }

            // A null args array counts as no arguments.
            List<string> arguments = new List<string>(args ?? new string[0]);
            int sourceIndex = arguments.IndexOf("-source");
            if (sourceIndex >= 0)
            {
                // If "-source" is the last argument, index + 1 equals Count and source is null.
                // "-source -debug" also fails, because the next token is another switch.
                string source = sourceIndex + 1 < arguments.Count ? arguments[sourceIndex + 1] : null;
                if (string.IsNullOrWhiteSpace(source) || source.StartsWith("-"))
                {
                    LOG.Error("-source must be followed by the name of the source");
                    ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.INCORRECT_SOURCE_ARGUMENT, false);
                }
                ActiveHealthContext.Instance.SourceName = source;
            }

            if (runChecks)
            {
                // GetEntryAssembly is the assembly that started the process, so the signature
                // checked is that of the executable file on disk.
                string executable = Assembly.GetEntryAssembly().Location;
                if (!SecurityUtils.VerifyFileSignature(new FileInfo(executable), SecurityUtils.HP_SIGNER_SUBJECT))
                {
                    LOG.ErrorFormat("{0} isn't signed by IXVEVO", executable);
                    ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SELF_VALIDATION_FAILED, false);
                }
            }

            _transaction = useTransaction;
            if (_transaction)
            {
                // The program data folder may not exist yet. CreateDirectory does nothing if it
                // does, and it runs before the transaction begins.
                Directory.CreateDirectory(ActiveHealthConstants.CommonDataFolderPath);
                FileVersioning.Instance.BeginTransaction();
            }
        }

        /// <summary>
        /// Commits what the work wrote, and forgets the history files made writable for it.
        /// </summary>
        private void Commit()
        {
            // Commit is reached from many methods and again through Exit, so it commits only while
            // this instance's transaction is active.
            if (_transaction && FileVersioning.Instance.IsActive)
            {
                FileVersioning.Instance.Commit();
            }
            // The history temp files are cleared even when no transaction was used.
            HistoryFile.ClearTempFiles();
        }

        private void Exit(ActiveHealthApplication.ExitCode exitCode)
        {
            // Committing before ending keeps what an interrupted Run or InstallService wrote up to
            // that point.
            Commit();
            LOG.InfoFormat("Exiting with {0}", exitCode);
            ActiveHealthApplication.Exit(exitCode);
        }

        internal void SetAccountName(string accountName)
        {
            LOG.InfoFormat("Setting the account name to {0}", accountName);
            BaseActiveHealthPropertiesIni.AccountName = accountName;
            Commit();
        }

        /// <summary>
        /// Keeps the settings and the hashes in the Backup folder, where an uninstall leaves them.
        /// </summary>
        internal void CreateUninstallBackup()
        {
            Directory.CreateDirectory(BackupFolder);
            // Files are copied with overwrite, so a repeated backup replaces the earlier copies. A
            // file that doesn't exist is skipped.
            foreach (string file in new[] { ActiveHealthPropertiesIni.BackingFile, ActiveHealthStateIni.BackingFile, Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ssfh.bin") })
            {
                if (File.Exists(file))
                {
                    File.Copy(file, Path.Combine(BackupFolder, Path.GetFileName(file)), true);
                }
            }
            LOG.Info("Uninstall backup created");
            Commit();
        }

        internal void CreateTask()
        {
            ActiveHealthTaskConfiguration.Setup();
            Commit();
        }

        internal void DeleteTask()
        {
            using (TaskService taskService = new TaskService())
            {
                // The second argument searches every task folder. A task that isn't found is not
                // an error, and nothing is deleted.
                Task task = taskService.FindTask(ActiveHealthConstants.TaskName, true);
                if (task != null)
                {
                    task.Folder.DeleteTask(task.Name, false);
                    LOG.InfoFormat("Task {0} deleted", task.Name);
                }
            }
            Commit();
        }

        internal void InstallService()
        {
            try
            {
                ServiceUtils.InstallService(new ActiveHealthServiceInstaller());
            }
            catch (Exception e)
            {
                LOG.Error("Unable to install the service", e);
                // Any installer exception ends the process with SERVICE_INSTALLATION_FAILED,
                // committing on the way through Exit. The Commit below runs only after a
                // successful install.
                Exit(ActiveHealthApplication.ExitCode.SERVICE_INSTALLATION_FAILED);
            }
            Commit();
        }

        internal void UninstallService()
        {
            ServiceUtils.UninstallService(new ActiveHealthServiceInstaller());
            Commit();
        }

        /// <summary>
        /// Reads the metadata of every IXVEVO app; unless the configuration is skipped, an app whose
        /// metadata can't be read is taken out of the apps folder.
        /// </summary>
        internal void ValidateHPApps(bool skipConfiguration)
        {
            HPAppsAgent agent = new HPAppsAgent();
            // Constructing the agent reads every app's metadata.json. Only apps whose metadata
            // parsed appear in AppsMetadata, so this lists the valid ones.
            LOG.InfoFormat("Valid IXVEVO apps: {0}", string.Join(", ", agent.AppsMetadata.Select(app => app.AppName)));
            if (!skipConfiguration && Directory.Exists(HPAppsAgent.AppsFolder))
            {
                foreach (DirectoryInfo appFolder in new DirectoryInfo(HPAppsAgent.AppsFolder).GetDirectories())
                {
                    // Metadata entries are named after their folders, so a folder whose
                    // metadata.json is missing or unreadable has no match and is deleted with
                    // everything in it.
                    if (!agent.AppsMetadata.Exists(app => app.AppName == appFolder.Name))
                    {
                        LOG.WarnFormat("Removing app {0}, its metadata isn't valid", appFolder.Name);
                        appFolder.Delete(true);
                    }
                }
            }
            Commit();
        }

        /// <summary>
        /// Removes the task, the service and the collected data. False when a part of it failed.
        /// </summary>
        internal bool Uninstall(bool removeData)
        {
            bool uninstalled = true;
            // Each step is tried even if the other one throws. For example, if DeleteTask fails,
            // UninstallService still runs and the method returns false.
            foreach (System.Action step in new System.Action[] { DeleteTask, UninstallService })
            {
                try
                {
                    step();
                }
                catch (Exception e)
                {
                    LOG.Error($"Uninstall step {step.Method.Name} failed", e);
                    uninstalled = false;
                }
            }
            // Data is deleted only when both steps worked, and Cleanup(true) takes the Backup
            // folder with it.
            if (removeData && uninstalled)
            {
                Cleanup(true);
            }
            return uninstalled;
        }

        /// <summary>
        /// Deletes the program data, all of it or all but the uninstall backup.
        /// </summary>
        internal void Cleanup(bool removeBackup)
        {
            DirectoryInfo dataFolder = new DirectoryInfo(ActiveHealthConstants.CommonDataFolderPath);
            if (!dataFolder.Exists)
            {
                return;
            }
            // BackupFolder is turned into a full path so that it compares equal to the FullName of
            // the matching entry.
            string backupFolder = new DirectoryInfo(BackupFolder).FullName;
            // Only the top-level entries are listed, and a folder is deleted recursively. The data
            // folder itself stays.
            foreach (FileSystemInfo entry in dataFolder.GetFileSystemInfos())
            {
                if (!removeBackup && entry.FullName == backupFolder)
                {
                    continue;
                }
                // Each entry is deleted on its own and a failure is only logged, so one locked
                // file doesn't stop the rest.
                try
                {
                    if (entry is DirectoryInfo)
                    {
                        ((DirectoryInfo)entry).Delete(true);
                    }
                    else
                    {
                        entry.Delete();
                    }
                }
                catch (Exception e)
                {
                    LOG.Warn($"Unable to delete {entry.FullName}", e);
                }
            }
        }

        /// <summary>
        /// -hash PASSWORD SALT (Base64): stores the current hash of every known file.
        /// </summary>
        internal void UpdateHashes(string[] args)
        {
            int index = Array.IndexOf(args, "-hash");
            // The password and the salt must follow the switch. With ["-hash", "p"], index is 0
            // and 0 + 2 >= 2, so the call throws.
            if (index < 0 || index + 2 >= args.Length)
            {
                throw new ArgumentException("-hash needs the refresh password and its salt");
            }
            // Convert.FromBase64String throws FormatException for text that isn't Base64. Save
            // runs only after the refresh succeeded.
            HashStore.Instance.RefreshHashes(args[index + 1], Convert.FromBase64String(args[index + 2]));
            HashStore.Instance.Save();
        }

        /// <summary>
        /// One collect-and-upload cycle. Returns when it succeeded; ends the process with the
        /// exit code of anything that stops it.
        /// </summary>
        internal void Run()
        {
            LOG.InfoFormat("Starting {0} {1}", ActiveHealthConstants.ApplicationName, ActiveHealthConstants.ApplicationVersion);

            if (!ActiveHealthProperties.ApplicationEnabled)
            {
                LOG.Warn("Application is disabled");
                Exit(ActiveHealthApplication.ExitCode.DISABLED);
            }

            // The same properties object serves the configuration file download and the
            // authorization below.
            CloudProperties properties = new CloudProperties();
            ActiveHealthCpsFile cpsFile;
            try
            {
                // Constructing the file obtains the configuration. Any failure is reported to both
                // the log and the Windows event log.
                cpsFile = new ActiveHealthCpsFile(properties);
            }
            catch (Exception e)
            {
                LOG.Error("No configuration file could be had", e);
                EventLogUtils.WriteEntryInEvents("Unable to download the configuration file: " + e.Message, EventLogEntryType.Error, WindowsEventCodes.NotAbleToDownloadCps);
                Exit(ActiveHealthApplication.ExitCode.CPS_UNAVAILABLE);
                // The return keeps cpsFile definitely assigned for the code below, whatever Exit
                // does.
                return;
            }

            string cpsPath = cpsFile.BackingFile.FullName;
            // A mismatch against the stored hash deletes the file before exiting, so that copy
            // isn't used again.
            if (HashStore.Instance.Validate(cpsPath) == HashStore.HashMatchingResult.DOESNT_MATCH)
            {
                string message = $"-- SECURITY EMERGENCY -- Configuration file {cpsPath} has been tampered with";
                LOG.Fatal(message);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.SecurityCpsTamperedWith);
                File.Delete(cpsPath);
                Exit(ActiveHealthApplication.ExitCode.CPS_SECURITY_EMERGENCY);
            }
            // On any other result the current hash is stored, and the next run validates against
            // this file.
            HashStore.Instance.UpdateHash(cpsPath);

            ReleaseMode releaseMode = cpsFile.ReadReleaseModeConfig("ReleaseMode");
            // UNASSIGNED leaves the stored mode untouched. Any other mode is written only when it
            // differs from the stored one.
            if (releaseMode != ReleaseMode.UNASSIGNED && releaseMode != ActiveHealthPropertiesIni.ReleaseMode)
            {
                LOG.InfoFormat("Release mode is now {0}", releaseMode);
                ActiveHealthPropertiesIni.ReleaseMode = releaseMode;
            }
            // The file is closed once its values are read, before authorization and collection.
            cpsFile.CloseFile();

            // Uploading starts from the transmission setting. The intervention below can only turn
            // it off or redirect it to the backlog.
            bool upload = BaseActiveHealthProperties.TransmissionEnabled;
            bool backlog = false;
            try
            {
                AuthorizationController.DoAuthorization(properties);
            }
            catch (AuthorizationControlException e)
            {
                LOG.WarnFormat("Configuration service ordered {0}: {1}", e.InterventionLevel, e.Message);
                switch (e.InterventionLevel)
                {
                    case ControlInterventionLevel.UNINSTALL:
                        // Commit runs first so that pending writes are finished before Cleanup
                        // deletes the program data.
                        Commit();
                        // If a step failed, the data is still deleted but the Backup folder is
                        // kept.
                        if (!Uninstall(true))
                        {
                            Cleanup(false);
                        }
                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.UNINSTALL_SUCCESS, false);
                        return;
                    case ControlInterventionLevel.DISABLE:
                        // The disabled flag goes into the state file and is committed through
                        // Exit.
                        ActiveHealthStateIni.ApplicationEnabled = false;
                        Exit(ActiveHealthApplication.ExitCode.DISABLED_BY_CPS);
                        return;
                    case ControlInterventionLevel.STOP:
                        upload = false;
                        break;
                    case ControlInterventionLevel.HOLD:
                        // The backlog is used only if uploading was enabled. With transmission
                        // off, HOLD leaves both flags false and the backlog is cleared below.
                        backlog = upload;
                        upload = false;
                        break;
                }
            }

            // The files are built whatever was decided, since they may be uploaded, backlogged or
            // kept by retention.
            List<FileInfo> jsonFiles = new JsonBuilder().GetFilesForAgents();
            LOG.InfoFormat("{0} JSON files generated", jsonFiles.Count);

            CloudStorageManager cloud = new CloudStorageManager();
            if (upload)
            {
                // Connect runs once before the uploads and is skipped when nothing is uploaded.
                cloud.Connect();
                jsonFiles.ForEach(file => cloud.UploadFile(file));
            }
            else if (backlog)
            {
                jsonFiles.ForEach(cloud.AddToBacklog);
            }
            else
            {
                // With neither upload nor hold (STOP, or transmission disabled), any earlier
                // backlog is cleared.
                cloud.ClearBacklog();
            }

            if (!ActiveHealthProperties.JsonRetention)
            {
                // Without retention the files are deleted after they have been uploaded or
                // backlogged.
                jsonFiles.ForEach(file => file.Delete());
            }

            Commit();
            LOG.Info("Run finished");
        }
    }
}
