/*
 * Holds one action-log entry as plain settable properties with no logic of its own. The loader
 * fills it and the save helpers read it. Times and return codes stay as text, while result, type,
 * source and importance are enums.
 */
namespace InstallDORDALIO.ActionLogConversion
{
    /// <summary>
    /// One issue, update or message as the action logs hold it.
    /// </summary>
    class ActionItem
    {
        /// <summary>
        /// Program writes Result through ToString, so renaming a member changes the text stored in
        /// the action log.
        /// </summary>
        public enum IssueResult
        {
            SuccessNoReboot,
            SuccessReboot,
            FailUnknownReturnCode
        }

        public enum ActionTypeEnum
        {
            Alert,
            Message,
            Update,
            Tip,
            CustomAction
        }

        public enum ActionSourceEnum
        {
            ActiveCheck
        }

        public enum ActionImportanceEnum
        {
            Critical,
            Recommended,
            Optional,
            Tip
        }

        /// <summary>
        /// Program asks the loader by this value whether an issue failed or is pending.
        /// </summary>
        public string Guid { get; set; }
        public string Symptom { get; set; }
        public string SymptomUS { get; set; }
        /// <summary>
        /// For applied updates Program parses this with the invariant culture, so it must be in a
        /// culture-neutral form there. Messages and ignored issues pass it on as text.
        /// </summary>
        public string PersistantTime { get; set; }
        public string Activity { get; set; }
        public string AdditionalInfo { get; set; }
        public string APInfoUrl { get; set; }
        public string AutoSolution { get; set; }
        public string SilentInstallString { get; set; }
        public string UrlResult { get; set; }
        public string CustomActionType { get; set; }
        public string CustomActionIcon { get; set; }
        public string CustomActionResource { get; set; }
        public string SPId { get; set; }
        public string SPName { get; set; }
        public string SPType { get; set; }
        public string SPVersion { get; set; }
        public string SPSize { get; set; }
        public string NoRebootSuccessReturnCode { get; set; }
        public string RebootSuccessReturnCode { get; set; }
        public string NoRebootFailureReturnCode { get; set; }
        public string NoRebootCancelReturnCode { get; set; }
        public bool ExceptionSP { get; set; }
        public IssueResult Result { get; set; }
        public ActionTypeEnum ActionType { get; set; }
        public ActionSourceEnum ActionSource { get; set; }
        public ActionImportanceEnum ActionImportance { get; set; }
    }
}
