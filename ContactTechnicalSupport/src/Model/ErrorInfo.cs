namespace ContactTechnicalSupport.Model
{
    /// <summary>
    /// Message may be null on success and on time-out; callers decide from ErrorCode, not Message.
    /// </summary>
    public class ErrorInfo
    {
        public string Message
        {
            get;
            set;
        }

        public string ErrorCode
        {
            get;
            set;
        }

        //The message will show to the user In Official build for the internal user
        public bool ShowMessageInOfficialRelease
        {
            get;
            set;
        }

        /// <summary>
        /// Argument order is message first, then code, the reverse of the property order above.
        /// </summary>
        public ErrorInfo(string message, string errorCode, bool showMessageInOfficialRelease)
        {
            this.Message = message;
            this.ErrorCode = errorCode;
            this.ShowMessageInOfficialRelease = showMessageInOfficialRelease;
        }

        public ErrorInfo()
        { 
        }
    }
}
