/*
 * Runs the post-install steps in a fixed order. Logging is set up first so later steps can log,
 * then come the settings patches and help setup, then the action-log conversion, and finally the
 * result form, whose window blocks Main until it is closed. Every step goes through Run, which
 * logs a thrown exception under the step's name and carries on, so one failure never stops the
 * steps after it. The installer's exit code is only passed on to the form as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using InstallDORDALIO.ActionLogConversion;
using IXVEVO.SupportFramework.Common.Utilities;

namespace InstallDORDALIO
{
    /// <summary>
    /// The post-install helper. The installer starts it with its exit code; it patches the
    /// settings, sets up help and support, converts the action logs and shows the result.
    /// </summary>
    static class Program
    {
        internal static InstallUtils InstallUtilities = new InstallUtils();

        internal static void LogMessage(string message)
        {
            DebugLog.LogDebugMessage(message);
        }

        [STAThread]
        static void Main(string[] args)
        {
            // With no arguments the code is "0".
            string exitCode = args.Length > 0 ? args[0] : "0";
            Run("DebugLog.Init", () => DebugLog.Init("InstallDORDALIO"));
            PostInstall();
            ConvertActionLog();
            Application.EnableVisualStyles();
            Application.Run(new Completed(exitCode));
            // Reached only after the form is closed.
            if (DebugLog.IsDebug)
            {
                DebugLog.Flush();
            }
        }

        /// <summary>
        /// A signature image keeps Windows' own help and gets the OEM information only; any other
        /// image gets the IXVEVO help and support.
        /// </summary>
        internal static void PostInstall()
        {
            PatchSettings patch = new PatchSettings();
            Run("PatchSystemTray", patch.PatchSystemTray);
            Run("UnregisterSysTray", patch.UnregisterSysTray);
            Run("UnregisterNetworkCheckIEPlugin", patch.UnregisterNetworkCheckIEPlugin);
            Run("SetUpdatesInstallOptin", patch.SetUpdatesInstallOptin);
            Run("RenameStartMenu", patch.RenameStartMenu);
            Run("RegisterUrlProtocol", () =>
            {
                // getMainAppPath ends with a backslash, so appending the file name gives its full
                // path.
                CustomProtocol.RegisterUrlProtocol("DORDALIOLauncher", InstallUtilities.getMainAppPath() + "HPSF.exe");
                LogMessage(CustomProtocol.DebugLog);
            });

            // Starts false, so if the check throws, the non-signature branch runs.
            bool signatureImage = false;
            Run("CheckIfSignatureImage", () => signatureImage = patch.CheckIfSignatureImage());
            if (signatureImage)
            {
                Run("ExtractHPLogo", patch.ExtractHPLogo);
                Run("SetSimpleModeHelpandSupport", patch.SetSimpleModeHelpandSupport);
            }
            else
            {
                // The trailing backslash is trimmed, so the updater receives the folder path
                // without it.
                Run("RunHelpUpdater", () => LogMessage("HPHelpUpdater result: " + HelpAndSupport.RunHelpUpdater(InstallUtilities.getMainAppPath().TrimEnd('\\'))));
                Run("CleanupHSC", HelpAndSupport.CleanupHSC);
                Run("SetNewEscPageKeys", HelpAndSupport.SetNewEscPageKeys);
                Run("SetOEMInformation", HelpAndSupport.SetOEMInformation);
            }
            // Logged once after either branch.
            LogMessage(HelpAndSupport.sbInstall.ToString());
        }

        /// <summary>
        /// Writes the applied updates and messages, the ignored issues and the failed and pending
        /// ones of the health check logs into Devices\ActionLog.xml.
        /// </summary>
        internal static void ConvertActionLog()
        {
            ActionsLoader loader = new ActionsLoader();
            SaveActionLogUtils saveActionLog = new SaveActionLogUtils();
            // Each loop sits inside one Run, so an exception ends the rest of that group's items
            // but not the later groups. For example, a PersistantTime that does not parse makes
            // DateTime.Parse throw and skips the remaining applied updates.
            Run("GetAppliedUpdates", () =>
            {
                foreach (ActionItem update in loader.GetAppliedUpdates())
                {
                    saveActionLog.LogSoftPaqResults(DateTime.Parse(update.PersistantTime, CultureInfo.InvariantCulture), update.Result.ToString(), update);
                }
            });
            Run("GetAppliedMessages", () =>
            {
                foreach (ActionItem message in loader.GetAppliedMessages())
                {
                    saveActionLog.AddHCSolutionToLog(message, message.PersistantTime);
                }
            });
            Run("GetDeletedActions", () =>
            {
                foreach (ActionItem deleted in loader.GetDeletedActions())
                {
                    // Each deleted item goes out as its own one-item list with its own time and
                    // activity.
                    saveActionLog.SaveIgnoredIssue(new List<ActionItem> { deleted }, deleted.PersistantTime, deleted.Activity);
                }
            });
            Run("loadActiveCheckResult", () =>
            {
                // Set before loadActiveCheckResult is called so the load sees it.
                loader.LoadPending = true;
                foreach (ActionItem issue in loader.loadActiveCheckResult())
                {
                    if (loader.IsFailedIssue(issue.Guid))
                    {
                        saveActionLog.SaveFailedIssue(issue);
                    }
                    // The two checks are independent, so an issue that is both failed and pending
                    // is saved twice.
                    if (loader.IsPendingIssue(issue.Guid))
                    {
                        saveActionLog.SavePendingIssue(issue);
                    }
                }
            });
        }

        /// <summary>
        /// Catches any exception and logs only its message, so stack traces are not kept.
        /// </summary>
        private static void Run(string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogMessage("exception in " + step + ": " + e.Message);
            }
        }
    }
}
