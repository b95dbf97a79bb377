/*
 * Adapts a log4net logger to the project's ILog so that callers log through log4net when it is
 * loaded. Each method forwards its arguments unchanged to the log4net method of the same name.
 * Level filtering, formatting and output are left to log4net's own configuration.
 * Logging.GetLogger creates instances by reflection.
 */
using System;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;


namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl
{
    internal class Log4NetWrapper : ILog
    {

        /// <summary>
        /// The wrapped log4net logger, fixed at construction and used by every method.
        /// </summary>
        private log4net.ILog _log4NetLog;

        /// <summary>
        /// Logging.GetLogger looks this constructor up by reflection with exactly one log4net.ILog
        /// parameter. Changing its signature makes that lookup find nothing, and logger creation
        /// then fails.
        /// </summary>
        public Log4NetWrapper(log4net.ILog log4NetLog)
        {
            _log4NetLog = log4NetLog;
        }
    
        public void Debug(object message)
        {
            _log4NetLog.Debug(message);
        }
        
        public void Debug(object message, Exception exception)
        {
            _log4NetLog.Debug(message, exception);
        }
        
        /// <summary>
        /// The argument array is passed through as is, so log4net itself fills the placeholders.
        /// </summary>
        public void DebugFormat(string format, params object[] args)
        {
            _log4NetLog.DebugFormat(format, args);
        }

        public void Error(object message)
        {
            _log4NetLog.Error(message);
        }

        public void Error(object message, Exception exception)
        {
            _log4NetLog.Error(message, exception);
        }
        
        public void ErrorFormat(string format, params object[] args)
        {
            _log4NetLog.ErrorFormat(format, args);
        }

        public void Fatal(object message)
        {
            _log4NetLog.Fatal(message);
        }

        public void Fatal(object message, Exception exception)
        {
            _log4NetLog.Fatal(message, exception);
        }
        
        public void FatalFormat(string format, params object[] args)
        {
            _log4NetLog.FatalFormat(format, args);
        }

        public void Info(object message)
        {
            _log4NetLog.Info(message);
        }

        public void Info(object message, Exception exception)
        {
            _log4NetLog.Info(message, exception);
        }
        
        public void InfoFormat(string format, params object[] args)
        {
            _log4NetLog.InfoFormat(format, args);
        }

        public void Warn(object message)
        {
            _log4NetLog.Warn(message);
        }

        public void Warn(object message, Exception exception)
        {
            _log4NetLog.Warn(message, exception);
        }
        
        public void WarnFormat(string format, params object[] args)
        {
            _log4NetLog.WarnFormat(format, args);
        }

    }
}
