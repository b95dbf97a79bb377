// Stand-in for the support framework's CustomerFeedback: the launcher of the feedback program,
// BririDex. It starts BririDex.exe from the framework's Modules folder with the command line
// BririDex's Application_Startup reads: HPTCE <feedback type> <source id> <target id> <context id>
// <context revision>, each value URI-encoded.
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SupportFramework
{
    public class CustomerFeedback
    {
        private static string FeedbackProgramPath
        {
            get { return SupportAssistantCommon.FrameworkPath + @"Modules\BririDex.exe"; }
        }

        /// <summary>
        /// True when the feedback program is installed, so the caller may ask the user for feedback
        /// about the named part ("contact").
        /// </summary>
        public bool ShowFeedbackPrompt(string source)
        {
            bool installed = File.Exists(FeedbackProgramPath);
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[CustomerFeedback] prompt for " + source + ": " + installed);
            return installed;
        }

        /// <summary>
        /// Starts the survey the user agreed to (a prompted feedback, context revision -1) about the
        /// caller's page. As with every program the framework starts, only a file signed by IXVEVO
        /// is started.
        /// </summary>
        public void LaunchCustomerFeedback(int pageIndex)
        {
            string path = FeedbackProgramPath;
            if (!Validation.VerifyHPSignature(path))
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[CustomerFeedback] not started, no valid signature: " + path);
                return;
            }
            string[] values = { "1", pageIndex.ToString(), "SysConfig", "HPSF_" + SupportAssistantCommon.ApplicationVersion, "-1" };
            Process.Start(path, "HPTCE " + string.Join(" ", Array.ConvertAll(values, Uri.EscapeDataString)));
        }
    }
}
