/*
 * Ends the process with a numeric exit code from a fixed set. Before exiting, it can ask a library
 * that it loads separately to save its stored hashes, and each caller chooses whether that save
 * runs.
 */
using System;
using System.IO;
using System.Reflection;

namespace IXVEVO.ActiveHealth.Core
{
    internal class ActiveHealthApplication
    {
        internal enum ExitCode
        {
            SUCCESS = 0x0,
            DORDALIO_RUNNING = 0xA,
            SELF_VALIDATION_FAILED = 0x1,
            DISABLED = 0x2,
            CPS_UNAVAILABLE = 0x3,
            CPS_SECURITY_EMERGENCY = 0x4,
            INCORRECT_SOURCE_ARGUMENT = 0x5,
            ALREADY_RUNNING = 0x6,
            SERVICE_INSTALLATION_FAILED = 0x7,
            INVALID_DORDALIO_ASSEMBLY = 0x8,
            SUSPENDING_WINDOWS = 0x9,
            SLEEP_INTERRUPTED = 0xA,
            INVALID_ASSEMBLY = 0x63,
            DELETED_PARENT_FOLDER = 0xC8,
            PARENT_FOLDER_DOESNT_EXIST = 0x194,
            BACKUP_CREATED = 0x1EA,
            SET_ACCOUNT_INCORRECT_ARGUMENT = 0x1F4,
            UNHANDLED_EXCEPTION = 0x384,
            UNRESOLVED_RESOURCE = 0x385,
            UNINSTALL_SUCCESS = 0x3E7,
            UNABLE_TO_UNINSTALL = 0x3E6,
            DISABLED_BY_CPS = 0x3E5
        }

        internal static void Exit(ExitCode exitCode, bool updateHash = true)
        {
            if (updateHash)
            {
                // Any failure here is swallowed so that the exit below still happens. That covers
                // a missing file, a missing type or member, or an exception thrown inside Save.
                try
                {
                    // The library is found next to the entry assembly and is reached only through
                    // reflection. It is loaded, its static public Instance property is read, and
                    // its non-public parameterless Save method is invoked on that instance.
                    string hashStoreAssemblyPath = Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName, "ActiveHealthCommons.dll");
                    Assembly hashStoreAssembly = Assembly.LoadFile(hashStoreAssemblyPath);
                    Type hashStoreType = hashStoreAssembly.GetType("IXVEVO.ActiveHealth.Commons.Security.HashStore");
                    object hashStoreInstance = hashStoreType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null);
                    hashStoreType.GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hashStoreInstance, new object[0]);
                }
                catch (Exception)
                {

                }
            }

            // Environment.Exit does not return, so code written after any call to Exit is never
            // reached.
            Environment.Exit((int)exitCode);
        }
    }
}
