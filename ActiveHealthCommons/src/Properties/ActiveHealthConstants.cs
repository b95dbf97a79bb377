/*
 * Supplies the product's fixed names, folder paths, registry path and version strings as static
 * properties. Most are recomputed on every read. ApplicationName, CpsApplicationName, TaskName and
 * BaseExecutablePath depend on ActiveHealthContext.Instance or LighthouseInformation, so they
 * follow that state whenever it changes. The History, Prerelease, Agent State and status paths all
 * hang off CommonDataFolderPath. The version properties read the file version of this library's
 * assembly each time.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;

namespace IXVEVO.ActiveHealth.Commons.Properties
{
    public class ActiveHealthConstants
    {
        #region Constants

        private const string REGISTRY_SUBKEY_64BITS = @"SOFTWARE\Wow6432Node\MellaDor";
        private const string REGISTRY_SUBKEY_32BITS = @"SOFTWARE\MellaDor";

        private const string APPLICATION_NAME = "IXVEVO Active Health";


        #endregion

        #region Properties

        public static string MellaDorRegistryPath
        {
            get
            {
                // Chooses by operating-system bitness, not process bitness, so a 64-bit OS always
                // gets the Wow6432Node path.
                return System.Environment.Is64BitOperatingSystem ? REGISTRY_SUBKEY_64BITS : REGISTRY_SUBKEY_32BITS;
            }
        }

        public static string HistoryFolder
        {
            get { return $"{CommonDataFolderPath}\\History"; }
        }

        public static string PrereleaseFolder
        {
            get { return $"{CommonDataFolderPath}\\Prerelease"; }
        }

        public static string AgentStateFolder
        {
            get { return $"{CommonDataFolderPath}\\Agent State"; }
        }

        public static string ApplicationName
        {
            get 
            {
                // Lighthouse takes precedence even when a SourceName is set. Without it,
                // SourceName "X" gives "IXVEVO Active Health - X".
                if (LighthouseInformation.Installed)
                {
                    return "IXVEVO Active Health - TPM";
                }
                else if (ActiveHealthContext.Instance.SourceName != null)
                {
                    return string.Concat("IXVEVO Active Health - ", ActiveHealthContext.Instance.SourceName);
                }
                else
                {
                    return APPLICATION_NAME;
                }
            }
        }

        public static string ApplicationVersion
        {
            get
            {
                // Reads the assembly that defines this class, not the calling executable.
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(ActiveHealthConstants)).Location);
                return versionInfo.ProductVersion;
            }
        }

        public static string ApplicationMajorMinorVersion
        {
            get
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(ActiveHealthConstants)).Location);
                // Uses the numeric file version parts; for example, major 2 and minor 7 give
                // "2.7".
                return $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}";
            }
        }

        public static string CpsApplicationName
        {
            // A null SourceName leaves the fixed prefix with no suffix.
            get { return $"HPActiveHealth{ActiveHealthContext.Instance.SourceName ?? ""}"; }
        }

        public static string CpsApplicationVersion
        {
            get { return ApplicationMajorMinorVersion; }
        }

        public static string CommonDataFolderPath
        {
            get
            {
                return $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\MellaDor\\IXVEVO Active Health";
            }
        }

        public static string HpsfPath
        {
            get
            {
                return $"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}\\MellaDor\\IXVEVO Support Framework";
            }
        }

        public static string BaseExecutablePath
        {
            get
            {
                // Under DORDALIO the executables live inside the support framework tree, not under
                // Program Files.
                if (ActiveHealthContext.Instance.IsDordalio)
                    return $"{HpsfPath}\\Resources\\HPActiveHealth";
                return ProgramFilesFolder;
            }
        }

        public static string ProgramFilesFolder
        {
            // SpecialFolder.ProgramFiles resolves according to the running process's bitness.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                         @"\MellaDor\IXVEVO Active Health"; }
        }

        public static string TaskFolder
        {
            get { return "MellaDor\\IXVEVO Active Health"; }
        }

        public static string InitialRunTaskName
        {
            get { return "IXVEVO Active Health Initial Run"; }
        }

        public static string TaskName
        {
            get
            {
                var result = "IXVEVO Active Health Scan";

                // A SourceName "X" yields "IXVEVO Active Health Scan (X)".
                if (ActiveHealthContext.Instance.SourceName != null)
                {
                    result += " (" + ActiveHealthContext.Instance.SourceName + ")";
                }

                return result;
            }
        }

        public static string StatusFilePath
        {
            get { return $"{CommonDataFolderPath}\\status.dat"; }
        }
        #endregion
    }
}
