using System;
using System.Globalization;
using System.Web;
using System.Windows;

using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BririDex.Model
{
    /// <summary>
    /// The native feedback form's actions: the online privacy page, and the answers, which go with
    /// the values saved from the command line through the same usage report as the web survey.
    /// </summary>
    class CfProcessing
    {
        /// <summary>
        /// Opens the online privacy statement, as the web survey's Privacy button does.
        /// </summary>
        public void ShowOnlinePrivacy()
        {
            SharedCommon.LaunchRedirector("hpprivacy");
        }

        /// <summary>
        /// Saves the form's answers with the command-line values and writes what would be sent to
        /// the debug log.
        /// </summary>
        public void ShowTempSave(CustomerFeedbackVM input)
        {
            var app = Application.Current as App;
            SaveInput(input, app.saveData, app._modelInfo);
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Feedback to send: " + GetQueryString(app.saveData));
        }

        /// <summary>
        /// Sends the answers in the usage report (as a submit of the web survey does) and closes.
        /// </summary>
        public void SendInputData(CustomerFeedbackVM input)
        {
            var app = Application.Current as App;
            SaveInput(input, app.saveData, app._modelInfo);

            Report.SubmitClicked = true;
            Report.DynamicQuery = GetQueryString(app.saveData);
            Report.NeedToSendReport = false;
            Report.PostIISLogAsync();

            Application.Current.Shutdown();
        }

        /// <summary>
        /// The chosen option ("yes1", "yes2", "no1" to "no5", empty when none), the comment, the
        /// model and the time (UTC, in the Gregorian calendar) go into the saved values.
        /// </summary>
        internal static void SaveInput(CustomerFeedbackVM input, PayloadVM saved, string model)
        {
            string answer = "";
            if (input.RadioYes1IsCheck) answer = "yes1";
            else if (input.RadioYes2IsCheck) answer = "yes2";
            else if (input.RadioNo1IsCheck) answer = "no1";
            else if (input.RadioNo2IsCheck) answer = "no2";
            else if (input.RadioNo3IsCheck) answer = "no3";
            else if (input.RadioNo4IsCheck) answer = "no4";
            else if (input.RadioNo5IsCheck) answer = "no5";

            saved.QuestionaireInfo = answer;
            saved.Comments = input.CommentsText;
            saved.ModelNumber = model;
            saved.DateCollected = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "&amp;key=value" pairs appended to the usage report's query, each value URL-encoded.
        /// </summary>
        internal static string GetQueryString(PayloadVM saved)
        {
            return "&FeedbackType=" + HttpUtility.UrlEncode(saved.FeedbackType)
                + "&SourceId=" + HttpUtility.UrlEncode(saved.SourceId)
                + "&PcTargetId=" + HttpUtility.UrlEncode(saved.PcTargetId)
                + "&Model=" + HttpUtility.UrlEncode(saved.ModelNumber)
                + "&Answer=" + HttpUtility.UrlEncode(saved.QuestionaireInfo)
                + "&Comments=" + HttpUtility.UrlEncode(saved.Comments)
                + "&Date=" + HttpUtility.UrlEncode(saved.DateCollected);
        }
    }
}
