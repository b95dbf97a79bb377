/*
 * Manages Windows Help and Support OEM registration during install. It runs an updater executable,
 * removes OEM help folders and registry keys that have no .h1s content, fills in the escalation
 * page values when none are set, and writes the OEMInformation values. Each method writes its
 * progress and errors to the shared sbInstall buffer and returns normally, with no exception
 * escaping. The only exception is CleanupHSC, where opening the OEM key can throw outside any try.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

class HelpAndSupport
{
    /// <summary>
    /// Same HKLM path that CleanupHSC builds as strTopicPropKeyEsc, so SetNewEscPageKeys recreates
    /// the key that cleanup deletes when no escalation .h1s remains.
    /// </summary>
    private static string OEMKeyPath = @"Software\Microsoft\Assistance\Client\1.0\Namespaces\OEM\TopicProperties\\mshelp://help/?id=escalation";
    /// <summary>
    /// Shared log buffer for every method here; nothing in this class clears it, so text builds up
    /// across calls.
    /// </summary>
    public static StringBuilder sbInstall = new StringBuilder();
    /// <summary>
    /// Returns the updater's exit code. It returns -1 when the exe is absent from the folder, or
    /// when starting it or reading the exit code throws.
    /// </summary>
    public static int RunHelpUpdater(string path)
    {
        try
        {
            Process p = new Process();
            p.StartInfo.FileName = path + @"\HPHelpUpdater.exe";
            p.StartInfo.Arguments = "HPTCE";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Logged before the existence check, so a missing exe leaves only this line followed
            // by a -1 result.
            sbInstall.AppendLine("Executing: " + p.StartInfo.FileName);
            if (File.Exists(p.StartInfo.FileName))
            {
                p.Start();
                // Waits up to 900000 ms (15 minutes). On timeout the process is still running, so
                // reading ExitCode throws InvalidOperationException, the catch logs it and -1 is
                // returned.
                p.WaitForExit(900000);
                return p.ExitCode;
            }
            return -1;
        }
        catch (Exception ex)
        {
            sbInstall.AppendLine("Error running HPHelpUpdater : " + ex.Message);
            return -1;
        }
    }
    /// <summary>
    /// Scans each product folder in Windows\Help\OEM except "scripts". For example, folder A with
    /// no .h1s is deleted together with its same-named subkey, and folder B holding
    /// x_escalation.h1s sets only the escalation flag, so afterwards the home page key is deleted
    /// and the escalation key is kept.
    /// </summary>
    public static void CleanupHSC()
    {
        string strHelpKey = @"Software\Microsoft\Assistance\Client\1.0\Namespaces\OEM";
        string strTopicPropKeyEsc = strHelpKey + @"\TopicProperties\\mshelp://help/?id=escalation";
        string strTopicPropKeyHome = strHelpKey + @"\TopicProperties\\mshelp://help/?id=home";
        // The drive root comes from the system directory, e.g. "C:\Windows\System32" gives "C:\",
        // then "Windows\Help\OEM".
        string HelpOemFolder = System.IO.Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\Help\OEM";
        // Opened writable so orphaned product subkeys can be deleted. If the key is absent this is
        // null, and each delete below throws an exception that its catch logs.
        RegistryKey regkey = Registry.LocalMachine.OpenSubKey(strHelpKey, true);
        bool bFoundHomePage = false;
        bool bFoundEscalationPage = false;
        // A missing OEM folder yields no iterations, so both flags stay false and both topic keys
        // are deleted.
        foreach (var subdirectory in Directory.Exists(HelpOemFolder) ? Directory.GetDirectories(HelpOemFolder) : new string[0])
        {
            string HelpOemProductGUID = subdirectory.Substring(subdirectory.LastIndexOf(@"\") + 1);
            if (HelpOemProductGUID.ToLower() != "scripts")
            {
                //if there is no .h1s in the folder remove the subtree for the product from registry and remove the folder (both are orphaned)
                if (Directory.GetFiles(subdirectory, "*.h1s").Length == 0)
                {
                    try
                    {
                        sbInstall.AppendLine("Removing OEM folder and reg key for " + HelpOemProductGUID);
                        Directory.Delete(subdirectory, true);
                    }
                    catch (Exception ex)
                    {
                        sbInstall.AppendLine("Error removing " + subdirectory + ": " + ex.Message);
                    }
                    // Separate try from the folder delete, so a folder that can't be removed still
                    // has its registry subtree removed.
                    try
                    {
                        regkey.DeleteSubKeyTree(HelpOemProductGUID);
                    }
                    catch (Exception ex)
                    {
                        sbInstall.AppendLine("Error removing key: " + strHelpKey + @"\" + HelpOemProductGUID + ": " + ex.Message);
                    }
                }
                else
                {
                    if (Directory.GetFiles(subdirectory, "*homepage*.h1s").Length > 0)
                    {
                        bFoundHomePage = true;
                    }
                    if (Directory.GetFiles(subdirectory, "*escalation*.h1s").Length > 0)
                    {
                        bFoundEscalationPage = true;
                    }
                }
            }
        }
        // DeleteSubKeyTree(string) throws ArgumentException for a key that doesn't exist, so an
        // already absent key shows up as an "Error removing key" line.
        if (!bFoundHomePage)
        {
            sbInstall.AppendLine("Removing home page key");
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(strTopicPropKeyHome);
            }
            catch (Exception ex)
            {
                sbInstall.AppendLine("Error removing key: " + strTopicPropKeyHome + ": " + ex.Message);
            }
        }
        if (!bFoundEscalationPage)
        {
            sbInstall.AppendLine("Removing escalation page key");
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(strTopicPropKeyEsc);
            }
            catch (Exception ex)
            {
                sbInstall.AppendLine("Error removing key: " + strTopicPropKeyEsc + ": " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Opens or creates the escalation key. RedirectUrl and CSS are written only when RedirectUrl
    /// is missing or empty, so an existing value is never overwritten.
    /// </summary>
    public static void SetNewEscPageKeys()
    {
        try
        {
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(OEMKeyPath, true);
            if (regkey == null)
            {
                regkey = Registry.LocalMachine.CreateSubKey(OEMKeyPath);
            }
            // Missing value gives "". A non-string value makes the cast throw, and that is logged
            // by the catch.
            string strRedirectUrl = (string)regkey.GetValue("RedirectUrl", "");
            if (strRedirectUrl == "")
            {
                sbInstall.AppendLine("Setting esc page keys");
                regkey.SetValue("RedirectUrl", "mshelp://OEM/?id=hp.psg.escalation");
                regkey.SetValue("CSS", "mshelp://OEM/?id=hp.psg.csescalation");
            }
            else
            {
                sbInstall.AppendLine("Esc page key is already set to " + strRedirectUrl);
            }
        }
        catch (Exception ex)
        {
            sbInstall.AppendLine("An Error occured setting escalation page reg keys in SetNewEscPageKeys: " + ex.Message);

        }
    }
    public static void SetOEMInformation()
    {
        try
        {
            // An empty array makes process[0] throw, which the empty catch swallows. Only the
            // first HelpPane instance found is killed.
            Process[] process = Process.GetProcessesByName("HelpPane");
            process[0].Kill();
        }
        catch
        {
        }
        try
        {
            RegistryKey oKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\OEMInformation", true);
            oKey.SetValue("HelpCustomized", 1, RegistryValueKind.DWord);
            if (IsWin10())
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\OEMInformation", true);
                regKey.SetValue("SupportAppURL", "hpsupportassistant://GetAssist?LaunchPoint=51", RegistryValueKind.String);
                regKey.SetValue("SupportURL", "http://support.vendor.example");
            }
        }
        catch (Exception ex)
        {
            sbInstall.AppendLine("An Error occured setting HelpCustomized in SetHelpCustomzedKeyForWin8: " + ex.Message);
        }
    }
    internal static bool IsWin10()
    {
        try
        {
            // Windows 11 also reports major 10. On .NET Framework an app without a Windows 10
            // manifest entry is told 6.2, which makes this false.
            int iMajor = Environment.OSVersion.Version.Major;
            sbInstall.AppendLine("the current OS version is: " + Environment.OSVersion.Version.ToString());
            if (iMajor == 10)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            sbInstall.AppendLine("exception in IsWin10: " + ex.Message);
            return false;
        }
    }
}
