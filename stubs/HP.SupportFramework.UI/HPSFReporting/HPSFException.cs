// Stand-in for the support framework's HPSFException: an error a program reports; here it goes to
// the debug log.
using System;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SupportFramework.HPSFReporting.AppExceptionReporting
{
    public class HPSFException
    {
        public enum SeverityLevel { MEDIUM, Error }

        public enum ExceptionType { GENERAL_EXCEPTION, Application }

        private readonly SeverityLevel _severity;
        private readonly ExceptionType _type;
        private readonly Exception _exception;

        public HPSFException(SeverityLevel severity, ExceptionType type, Exception exception)
        {
            _severity = severity;
            _type = type;
            _exception = exception;
        }

        public void ReportExceptionData()
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[HPSFException] " + _severity + " " + _type + ": " + _exception);
        }
    }
}
