/*
 * Starts the process by checking the SHA-512 hashes of the bundled libraries. It then either runs
 * a one-shot maintenance command chosen by a command-line switch, or takes a machine-wide named
 * mutex and runs the main application. The first group of switches runs without the mutex, so
 * those commands work while another instance is running; -uninstall, -hash and the normal run need
 * it. Every path ends through ActiveHealthApplication.Exit, except a normal return after Run. The
 * static constructor hooks handlers that log fatally through WriteLog and then exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace IXVEVO.ActiveHealth.Core
{
    internal class ActiveHealthMain
    {
        private const string LOG_NAME = "Application";
        private const string SOURCE_NAME = "IXVEVO Active Health";

        /// <summary>
        /// Maps each library file name, relative to the executable's folder, to the Base64 text of
        /// its expected SHA-512 digest. Main checks every entry before doing anything else, so
        /// replacing any listed library means updating its value here.
        /// </summary>
        private static readonly Dictionary<string, string> DLL_HASHES = new Dictionary<string, string>
        {
            { "ActiveHealthAPI.dll", "9riN6tA/0ndsnwCZDrANTUDkIj0ozfcgQ+lbK1kn8TSChudbH/KC9FRDd/mI3Ur5jxiX8UrGIG76suG/R+PlCw==" },
                { "ActiveHealthCommons.dll", "WSVU/ZMjn0VPUEo7J1uouae4mWsPEnljAiz/UI3Ei5S3Oc2cFd7GRCODuYi2VuJrIy2m/6L6EoqKShDEBa/ogA==" },
                { "AWSSDK.CognitoIdentity.dll", "Oh5iB2mVjcK3KXQpx5HvFNIZGpRLPyo2Wsbk+4lYNfWx5U+klzEUFUuOpTNMvQOnYqQltLZFaUKz+lwjGhRh3w==" },
                { "AWSSDK.Core.dll", "2tjuBNqlH1m2NPhmlYVgnhGgE0y/745z0dBoO53hRaNrRUacmVPXW+1Z12iPPiGdBVK/GPnR7Ube1gSvnGGbMA==" },
                { "AWSSDK.Kinesis.dll", "A8mvwEAgMGIEv9576xzXxOYedmkBQDBsWl3tUj0DAyAtkVvbqPSyOe9zyTOWsB5C57fNJkh941DGaGkAVF++fQ==" },
                { "AWSSDK.SecurityToken.dll", "86qlhqbnDiP6GU7fTwByhlT2YKGjC+1+GwO5VRVrKcfbIxEmW4heOzLJqkniH9DL3WfdLjFiSeOuMkslS3CQqQ==" },
                { "Crc32C.NET.dll", "/0+WUMNdOWsy5z4InDMtYIvNnEbO4V4u05/hOPMj3L0xMM5qZ0gUdtiu4z37Pkbkt4xoHVTz9oSFq65qhvocWg==" },
                { "ICSharpCode.SharpZipLib.dll", "RKaszHDDEqFtDlM9MofjgJl8Xl1hDb6qFLLbtVZ/LEElO4lcmBfs2WyF0oZ5W75qs1/SNS/d2dGRZpovsHdLxA==" },
                { "log4net.dll", "j/PjqLzTS4hAXUh5llZXv7xi25GjMDwb9+0z3lEQ4o65xjmSUBZV4syywS0JsC+eb7PdKdsoHeTdb6mBa0/y8w==" },
                { "Microsoft.Win32.TaskScheduler.dll", "TqLxlTLtA7X0GqkjQfspEVjZZGcEKOqzbjoP8TxioBGqh6VXA1hdu/FyYhLp3VDwxdGUMZjGH768Sf4JQ4D90Q==" },
                { "Newtonsoft.Json.dll", "vaXv0PaanHGYhB5dMXRPor67Bc7bHihGoNLbzmwxk9ppwYG+ERbzjNXz1htEFWex2iyERSIYQyPj1CkpSqkatQ==" },
                { "OpenHardwareMonitorLib.dll", "TSrNQM0PqgS3yY7LwOlq+t6bEl19yg8FQVy+500mSYnXek2fFoCw5DpogUyiySSlMLsEqhLvn8PMq5POBJk92A==" },
                { "SmarttceTransferInterface.dll", "S1Qjz+ScVZn9ScDFLh570zBEtZ3b03/End98pPW4uQgvEKPudSDIVEh+x7nX+phRwd2GVua1URGGCivRD6VfQg==" },
                { "Snappy.NET.dll", "qh0FEQ1GuWo6V0tqJ57Y3KgKsayMQlMXCPtI3hKbGYomH2R5TQcUSTJWNp0aD6lWmwNK2vWzR+PNpqDtCWpvew==" }
        };

        /// <summary>
        /// Created in the static constructor without being owned. Main acquires it with a
        /// non-blocking wait and releases it only after Run returns.
        /// </summary>
        private static Mutex singleInstanceMutex;

        /// <summary>
        /// Runs before Main, so both handlers are in place before the hash checks read any file.
        /// </summary>
        static ActiveHealthMain()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ResourceResolve += CurrentDomain_ResourceResolve;

            // Grants Everyone full control so that processes under other accounts can open the
            // same mutex. The Global\ prefix makes the name visible across sessions.
            MutexAccessRule everyoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity securityTemplate = new MutexSecurity();
            securityTemplate.AddAccessRule(everyoneRule);

            singleInstanceMutex = new Mutex(false, @"Global\IXVEVO Active Health Multiple Instance Blocker");
            try { singleInstanceMutex.SetAccessControl(securityTemplate); } catch (PlatformNotSupportedException) { /* Mono keeps no access control on a named mutex */ }
        }

        private static void Main(string[] args)
        {
            try
            {
                // always check the hashes before doing anything
                string assemblyDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
                // Each file is hashed with a new SHA512Managed, and the digest is Base64-encoded
                // to compare with the table. A missing file makes File.ReadAllBytes throw, which
                // the outer catch turns into UNHANDLED_EXCEPTION. The first mismatch exits with
                // INVALID_ASSEMBLY (99).
                foreach (KeyValuePair<string, string> pair in DLL_HASHES)
                {
                    string dllPath = Path.Combine(assemblyDirectory, pair.Key);
                    using (var sha512 = new System.Security.Cryptography.SHA512Managed())
                    {
                        if (Convert.ToBase64String(sha512.ComputeHash(File.ReadAllBytes(dllPath))) != pair.Value)
                        {
                            WriteLog("Invalid or tampered assembly", 99);
                            // no hash update: it would load and run the commons library, which may be the one that failed
                            ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.INVALID_ASSEMBLY, false);
                        }
                    }
                }

                // Switches are found with List.Contains, so their position does not matter. Only
                // the first matching switch in this else-if order runs, and each branch exits; for
                // example, "--create-task --delete-task" runs only CreateTask.
                if (args != null)
                {
                    List<string> argumentList = new List<string>(args);
                    if (argumentList.Contains("--parent-folder-empty"))
                    {
                        // report whether the parent folder holds nothing but at most one folder
                        DirectoryInfo parentFolder = new DirectoryInfo(Program.ProgramFilesFolder).Parent;
                        // Exits with 200 only when the parent folder exists and holds no files and
                        // at most one subfolder. Any other state, including a parent that exists
                        // but has more content, exits with 404.
                        if (parentFolder.Exists && parentFolder.GetDirectories().Length <= 1 && parentFolder.GetFiles().Length == 0)
                        {
                            ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.DELETED_PARENT_FOLDER, false);
                        }

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.PARENT_FOLDER_DOESNT_EXIST, false);
                    }
                    else if (argumentList.Contains("--set-account"))
                    {
                        // set the account name, taken from the argument that follows the switch
                        int argumentIndex = argumentList.FindIndex(argument => argument == "--set-account");
                        // The account name must follow the switch. With args ["--set-account"],
                        // the index is 0 and the count is 1, so 0 + 1 >= 1 and the process exits
                        // with 500.
                        if (argumentIndex + 1 >= argumentList.Count)
                        {
                            ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SET_ACCOUNT_INCORRECT_ARGUMENT, false);
                        }

                        string accountToSet = argumentList[argumentIndex + 1];

                        // This branch and the two service branches exit with the hash save
                        // enabled; the other branches in this group skip it.
                        new Program(args, true, false, false).SetAccountName(accountToSet);

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SUCCESS);
                    }
                    else if (argumentList.Contains("-backup"))
                    {
                        // create the uninstall backup
                        new Program(args, true, false, false).CreateUninstallBackup();

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.BACKUP_CREATED, false);
                    }
                    else if (argumentList.Contains("--create-task"))
                    {
                        // create the scheduled task
                        new Program(args, true, false, false).CreateTask();

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SUCCESS, false);
                    }
                    else if (argumentList.Contains("--delete-task"))
                    {
                        // delete the scheduled task
                        new Program(args, true, false, false).DeleteTask();

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SUCCESS, false);
                    }
                    else if (argumentList.Contains("--install-service"))
                    {
                        new Program(args, true, false, false).InstallService();

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SUCCESS);
                    }
                    else if (argumentList.Contains("--uninstall-service"))
                    {
                        new Program(args, true, false, false).UninstallService();

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SUCCESS);
                    }
                    else if (argumentList.Contains("--validate-hp-apps"))
                    {
                        // validates the IXVEVO apps, optionally skipping their configuration
                        new Program(args, true, false, false).ValidateHPApps(argumentList.Contains("--skip-hp-apps-configuration"));

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SUCCESS, false);
                    }
                }

                // A zero timeout makes this an immediate try. If another process holds the mutex,
                // a warning with event id 92 is written directly, with no .err file, and the
                // process exits with ALREADY_RUNNING (6).
                if (!singleInstanceMutex.WaitOne(TimeSpan.Zero, true))
                {
                    EventLog.WriteEntry(SOURCE_NAME, "IXVEVO Active Health already running", EventLogEntryType.Warning, 92);
                    ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.ALREADY_RUNNING, false);
                }

                if (args != null)
                {
                    List<string> argumentList = new List<string>(args);
                    if (argumentList.Contains("-uninstall"))
                    {
                        // the uninstall only runs while holding the mutex
                        Program program = new Program(args, false, true, false);

                        // Cleanup(false) runs only when Uninstall reports false, but
                        // UNINSTALL_SUCCESS (999) is returned either way.
                        if (!program.Uninstall(true))
                        {
                            program.Cleanup(false);
                        }

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.UNINSTALL_SUCCESS);
                    }
                    else if (argumentList.Contains("-hash"))
                    {
                        // when running with -hash, only the hashes are updated
                        new Program(args, false, false, false).UpdateHashes(args);

                        ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.SUCCESS);
                    }
                }

                // at last, if the code got here we're ready to initialize the app
                new Program(args, true, true, true).Run();
                // The mutex was acquired on this same thread, which ReleaseMutex requires.
                singleInstanceMutex.ReleaseMutex();
            }
            catch (Exception e)
            {
                // Exceptions escaping anything above, including a missing library file, are logged
                // with event id 91 and end the process with 900.
                string errorMessage = $"Unhandled Exception. Application will terminate immediately.\n{e?.ToString() ?? "[NULL]"}";
                WriteLog(errorMessage, 91);
                ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.UNHANDLED_EXCEPTION);
            }
        }

        /// <summary>
        /// ResourceResolve fires when the runtime cannot find a manifest resource. The name and the
        /// requesting assembly are logged, and the process is ended.
        /// </summary>
        private static Assembly CurrentDomain_ResourceResolve(object sender, ResolveEventArgs args)
        {
            // unable to resolve a resource/file, exiting immediately so no weird things go on
            string errorMessage = $"Unable to link to a resource. Application will terminate immediately.\nResource name: {args.Name}, requested by {args.RequestingAssembly}";
            WriteLog(errorMessage, 90);
            // WriteLog also writes an event-log entry when it succeeds. This second write still
            // records the error when WriteLog's file step fails.
            EventLog.WriteEntry(SOURCE_NAME, errorMessage, EventLogEntryType.Error, 90);
            ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.UNRESOLVED_RESOURCE);
            // Not reached, since Exit ends the process; it is here only to satisfy the handler's
            // return type.
            return null;
        }

        /// <summary>
        /// Covers exceptions that escape Main's own catch, such as those thrown on other threads.
        /// They are logged with id 91, and the process exits with 900 even when IsTerminating is
        /// false.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string errorMessage = $"Unhandled Exception. Application will terminate immediately.\nSent from: {sender?.ToString() ?? "[NULL]"}\nIs terminating: {e.IsTerminating}\nException object: {e.ExceptionObject?.ToString() ?? "[NULL]"}\n";
            WriteLog(errorMessage, 91);
            ActiveHealthApplication.Exit(ActiveHealthApplication.ExitCode.UNHANDLED_EXCEPTION);
        }

        private static void WriteLog(string message, int eventId)
        {
            // since the log cannot be trusted if something goes terribly wrong, double log on a separate file as well
            try
            {
                // The file goes under the common application data folder, named with a timestamp
                // to the second, so two errors in the same second write to one file. The folder is
                // not created here. If the file write fails, the event-log entry below is skipped
                // as well, because both share one try.
                string logPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\MellaDor\IXVEVO Active Health\FATAL-{DateTime.Now:dd-MM-yyyy H-mm-ss}.err";
                File.WriteAllText(logPath, message);
                EventLog.WriteEntry(SOURCE_NAME, message, EventLogEntryType.Error, eventId);
            }
            catch (Exception)
            {
                // no log, no anything, all lost
            }
        }
    }
}
