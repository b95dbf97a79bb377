/*
 * Applies post-install adjustments to the installed support application and to Windows: hiding its
 * tray icon, writing registry flags, unregistering COM DLLs with regsvr32, customizing the Help
 * and Support OEM information, extracting an embedded logo, moving a Start Menu shortcut and
 * deleting a scheduled task. PatchSystemTray chains three of these in a fixed order, while the
 * other methods are called on their own. Every external tool is launched and waited for before the
 * method returns. Most steps swallow or log their exceptions so a failed step does not stop the
 * installer, but SetNotifyTrayFlag and SetUpdatesInstallOptin let registry exceptions escape to
 * the caller.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Management;
using System.ServiceProcess;
using IXVEVO.SupportFramework.Common.AppProperties;

namespace InstallDORDALIO
{
    class PatchSettings
    {
        internal void PatchSystemTray()
        {
            // HideSystemTray and DeleteOptinTask catch their own exceptions, but SetNotifyTrayFlag
            // does not, so a registry failure there leaves this method early and the task deletion
            // is skipped.
            HideSystemTray();
            SetNotifyTrayFlag();
            DeleteOptinTask();
        }

        internal void HideSystemTray()
        {
            try
            {
                // The executable is run only when InstallUtils.verifyHPSignature accepts the file;
                // otherwise nothing happens and nothing is logged.
                if (InstallUtils.verifyHPSignature(Program.InstallUtilities.getMainAppPath() + "HPSF.exe"))
                {
                    using (Process sp = new Process())
                    {
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = Program.InstallUtilities.getMainAppPath() + "HPSF.exe";
                        psi.Arguments = "/hidetaskbar";
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        psi.CreateNoWindow = true;
                        sp.StartInfo = psi;
                        sp.Start();
                        // Waiting is required because ExitCode can only be read after the process
                        // has ended.
                        sp.WaitForExit();
                        Program.LogMessage("Hide System Tray result: " + sp.ExitCode.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Program.LogMessage("exception in HideSystemTray: " + e.Message);
            }
        }

        internal void SetNotifyTrayFlag()
        {
            // OpenSubKey returns null for a missing key, so the key is created first; the path
            // includes whatever segment SharedCommon.Set64BitPath returns.
            if (Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF") == null)
            {
                Registry.LocalMachine.CreateSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF");
            }
            // The key is reopened with write access because the earlier lookup was read-only; the
            // flag is stored as the string "0", not a DWORD.
            Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF", true).SetValue("NotifyTray", "0");
            Program.LogMessage("Set Notify Tray Flag to 0");
        }

        internal void UnregisterSysTray()
        {
            UnRegisterDll(Program.InstallUtilities.getMainAppPath() + @"Resources\HPSFMessenger\HPSFTaskbar.dll");
        }

        internal void UnregisterNetworkCheckIEPlugin()
        {
          
            // Both plugin DLLs are unregistered one after the other, each path logged first,
            // because UnRegisterDll itself logs nothing.
            Program.LogMessage("Unregistering: " + Program.InstallUtilities.getMainAppPath() + @"Resources\HPNetworkCheck\HPNetworkCheckPlugin.dll");
            UnRegisterDll(Program.InstallUtilities.getMainAppPath() + @"Resources\HPNetworkCheck\HPNetworkCheckPlugin.dll");
            Program.LogMessage("Unregistering: " + Program.InstallUtilities.getMainAppPath() + @"Resources\HPNetworkCheck\HPNetworkCheckPluginx64.dll");
            UnRegisterDll(Program.InstallUtilities.getMainAppPath() + @"Resources\HPNetworkCheck\HPNetworkCheckPluginx64.dll");
        }


        private void UnRegisterDll(String dllPath)
        {
            // Runs regsvr32 silently to unregister one DLL and waits for it; the exit code is not
            // inspected and start failures are ignored, so a missing or unregistered DLL passes
            // unnoticed.
            Process p = new Process();
            p.StartInfo.FileName = @"regsvr32.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            try
            {
                // /u unregisters and /s suppresses regsvr32 dialogs; the path is quoted so folders
                // with spaces stay one argument.
                p.StartInfo.Arguments = " /u /s \"" + dllPath + "\"";
                p.Start();
                p.WaitForExit();
                p.Close();
            }
            catch (Exception)
            {

            }
        }


        internal void SetUpdatesInstallOptin()
        {
            // OpenSubKey returns null if this key does not exist, and the resulting exception is
            // not caught here; the value is written as the string "1".
            Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPHC", true).SetValue("Install", "1");
            Program.LogMessage("Set Updates Install Optin to 1");
        }

        internal bool CheckIfSignatureImage()
        {
            // A new ProductInfo is built on each call, so the SMBIOS registry data is read again
            // every time.
            return new ProductInfo().IsMicrosoftSignature;
        }

        internal void SetSimpleModeHelpandSupport()
        {
            try
            {
                // Kills only the first HelpPane process found; if none is running, indexing the
                // empty array throws and the catch ignores it.
                Process.GetProcessesByName("HelpPane")[0].Kill();
            }
            catch
            {
            }

            try
            {
                RegistryKey OEMInfoKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\OEMInformation", true);
                if (OEMInfoKey != null)
                {
                    // HelpCustomized is written as DWORD 0; Model falls back to an empty string
                    // when the WMI lookup fails.
                    OEMInfoKey.SetValue("HelpCustomized", 0, RegistryValueKind.DWord);
                    OEMInfoKey.SetValue("Model", GetPCModelName());
                    OEMInfoKey.SetValue("Manufacturer", Program.InstallUtilities.GetManufacturer());
                    // Points at the bitmap that ExtractHPLogo writes; the value is set whether or
                    // not that file exists yet, and the folder casing differs only in letter case,
                    // which Windows paths ignore.
                    OEMInfoKey.SetValue("Logo", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\images\hp_logo_100x100.bmp");

                    // The SupportURL shortcut entry is only written on Windows versions other than
                    // Windows 10.
                    if (!InstallUtils.IsWin10())
                    {
                        OEMInfoKey.SetValue("SupportURL", "\tshortcut:DORDALIOLauncher://SupportDrivers");
                    }
                    Program.LogMessage("Set HelpCustomized in SetHelpCustomzedKeyForWin8");
                }
            }
            catch (Exception e)
            {
                Program.LogMessage("An Error occured setting HelpCustomized in SetHelpCustomzedKeyForWin8: " + e.Message);
            }
        }

        private String GetPCModelName()
        {
            try
            {

                // Returns the SystemProductName of the first object from root\wmi; if wmiCall
                // returned null, the foreach throws and the catch turns that into an empty string.
                foreach (ManagementObject wmiObject in wmiCall("wmi", "Select * from MS_SystemInformation"))
                    return wmiObject["SystemProductName"].ToString();
            }
            catch
            {
            }
            return "";
        }

        private static ManagementObjectCollection wmiCall(String nSpace, String query)
        {
            try
            {
                // The namespace name is appended under root on the local machine, for example
                // "wmi" gives \\localhost\root\wmi; any failure yields null instead of an
                // exception.
                ManagementScope Scope = new ManagementScope(@"\\localhost\root\" + nSpace);
                ObjectQuery objQuery = new ObjectQuery(query);
                ManagementObjectSearcher objSearch = new ManagementObjectSearcher(Scope, objQuery);
                return objSearch.Get();

            }
            catch
            {
            }
            return null;
        }

        public void ExtractHPLogo()
        {
            try
            {
                String HPLogoSourcePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\Images\hp_logo_100x100.bmp";
                // Extraction happens only when the bitmap is missing, so an existing file is never
                // overwritten.
                if (!File.Exists(HPLogoSourcePath))
                {
                    if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\Images"))
                    {
                        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\Images");
                    }
                    // If the embedded resource is absent the stream is null, the next line throws,
                    // and the outer catch drops the error without logging.
                    using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallDORDALIO.hp_logo_100x100.bmp"))
                    {
                        byte[] bytes = new byte[resourceStream.Length];
                        resourceStream.Read(bytes, 0, bytes.Length);
                        using (var writer = new BinaryWriter(File.Open(HPLogoSourcePath, FileMode.Create)))
                        {
                            writer.Write(bytes);
                        }
                    }
                    Program.LogMessage("Extracted logo for help and support");
                }
            }
            catch
            {
            }
        }

        internal void RenameStartMenu()
        {
            try
            {
                String oldFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\IXVEVO Help and Support";
                String newFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\IXVEVO";

                if (!Directory.Exists(newFolder))
                {
                    Directory.CreateDirectory(newFolder);
                }

                // File.Move throws when the destination exists, so any earlier shortcut in the new
                // folder is deleted first.
                if (File.Exists(newFolder + "\\IXVEVO Support Assistant.lnk"))
                {
                    File.Delete(newFolder + "\\IXVEVO Support Assistant.lnk");
                }

                if (File.Exists(oldFolder + "\\IXVEVO Support Assistant.lnk"))
                {
                    File.Move(oldFolder + "\\IXVEVO Support Assistant.lnk", newFolder + "\\IXVEVO Support Assistant.lnk");
                }
      

                // If the old folder does not exist, GetFiles throws and the success message is not
                // logged; if it still holds subfolders, the non-recursive Directory.Delete throws
                // and is likewise swallowed.
                DirectoryInfo StartMenu = new DirectoryInfo(oldFolder);
                if (StartMenu.GetFiles().Length < 1)
                {
                    Directory.Delete(oldFolder);
                }
                Program.LogMessage("Renamed start menu folder");
            }
            catch
            {
            }
        }


        internal void DeleteOptinTask()
        {
            try
            {
                String TaskName = "Opt-in For IXVEVO Support Assistant Quick Start";
                ProcessStartInfo si = new ProcessStartInfo();
                // Builds the schtasks path from the system drive root, for example C:\ plus
                // Windows\system32\SCHTASKS.exe.
                si.FileName = Path.GetPathRoot(Environment.SystemDirectory) + "Windows\\system32\\SCHTASKS.exe";
                // /F deletes without a confirmation prompt; the task is addressed by its full path
                // inside the task-scheduler folder.
                si.Arguments = "/Delete /TN \"\\MellaDor\\IXVEVO Support Assistant\\" + TaskName + "\" /F";
                si.CreateNoWindow = true;
                si.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = new Process();
                p.StartInfo = si;
                p.Start();
                p.WaitForExit();

                // A nonzero exit code, such as when the task is already gone, is only logged.
                Program.LogMessage("Delete Optin Task result: " + p.ExitCode.ToString());
            }
            catch
            {
            }
        }
    }
}
