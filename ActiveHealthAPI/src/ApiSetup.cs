/*
 * Lists the full paths of the required DLLs and of the agent files for an installation directory.
 * The directory is either a fixed folder under Program Files or one the caller supplies.
 */
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.ActiveHealth.API
{
    public class ApiSetup
    {
        private static readonly string PROGRAM_FILES_PATH = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "MellaDor", "IXVEVO Active Health");
        private static readonly List<string> REQUIRED_DLLS = new List<string>() { "log4net.dll", "ActiveHealthCommons.dll", "SmarttceTransferInterface.dll", "ICSharpCode.SharpZipLib.dll",
                                                                                 "Microsoft.Win32.TaskScheduler.dll", "Newtonsoft.Json.dll", "AWSSDK.Core.dll", "AWSSDK.S3.dll", "OpenHardwareMonitorLib.dll" };

        public static List<string> ListRequiredDlls(string customActiveHealthInstallationPath = null)
        {
            // Only null selects the default folder. An empty string is used as it is given.
            string installDir = customActiveHealthInstallationPath ?? PROGRAM_FILES_PATH;

            if (!Directory.Exists(installDir))
            {
                // A missing installation directory yields an empty list instead of paths that
                // cannot exist.
                return new List<string>();
            }

            // The paths are only combined, not checked. For example, installDir C:\X gives
            // C:\X\log4net.dll even if that file is absent.
            return REQUIRED_DLLS.ConvertAll(file => Path.Combine(installDir, file));
        }

        public static List<string> ListAgentDlls(string customActiveHealthInstallationPath = null)
        {
            string agentsPath = Path.Combine(customActiveHealthInstallationPath ?? PROGRAM_FILES_PATH, "Agents");

            if (!Directory.Exists(agentsPath))
            {
                return new List<string>();
            }

            // Every file directly inside Agents is listed, whatever its extension. Subfolders are
            // not searched.
            List<string> files = new List<string>(Directory.GetFiles(agentsPath));
            return files.FindAll(file => (File.GetAttributes(file) & FileAttributes.Directory) != FileAttributes.Directory);
        }
    }
}
