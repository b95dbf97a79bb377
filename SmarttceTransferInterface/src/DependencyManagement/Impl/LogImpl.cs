/*
 * Writes log entries of every level into one file through LoggingEngine, with no level filtering.
 * Each method builds one line starting with a level tag and passes it to LoggingEngine.WriteLine,
 * which adds a timestamp. Overloads taking an exception then add a second line with no timestamp
 * that holds only the exception's Message. The format overloads use string.Format, so a format
 * whose placeholders outnumber its arguments throws FormatException out of the logging call.
 */
using System;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl
{
    /// <summary>
    /// LogManager.GetLogger shares one instance of this class across the process, so every class
    /// writes into the same file.
    /// </summary>
    internal class LogImpl : ILog
    {
        /// <summary>
        /// Supplied by LogManager; this class only calls WriteLine and WriteLineNoTime on it and
        /// never opens or closes the file itself.
        /// </summary>
        private LoggingEngine _engine;

        public LogImpl(LoggingEngine logEngine)
        {
            _engine = logEngine;
        }

        /// <summary>
        /// Always true, so each Is...Enabled property reports true.
        /// </summary>
        private bool EnableLog
        {
            get { return true; }
        }

        #region ILOG (Members)

        #region Properties

        /// <summary>
        /// Gets a value indicating whether debug messages are logged.
        /// </summary>
        /// <value>
        /// <c>true</c> if debug messages are logged; otherwise, <c>false</c>.
        /// </value>
        public bool IsDebugEnabled
        {
            get { return EnableLog; }
        }

        /// <summary>
        /// Gets a value indicating whether error messages are logged.
        /// </summary>
        /// <value>
        /// <c>true</c> if error messages are logged; otherwise, <c>false</c>.
        /// </value>
        public bool IsErrorEnabled
        {
            get { return EnableLog; }
        }

        /// <summary>
        /// Gets a value indicating whether fatal error messages are logged.
        /// </summary>
        /// <value>
        /// <c>true</c> if fatal error messages are logged; otherwise, <c>false</c>.
        /// </value>
        public bool IsFatalEnabled
        {
            get { return EnableLog; }
        }

        /// <summary>
        /// Gets a value indicating whether informational messages are logged.
        /// </summary>
        /// <value>
        /// <c>true</c> if informational messages are logged; otherwise, <c>false</c>.
        /// </value>
        public bool IsInfoEnabled
        {
            get { return EnableLog; }
        }

        /// <summary>
        /// Gets a value indicating whether warning are logged.
        /// </summary>
        /// <value>
        /// <c>true</c> if warning are logged; otherwise, <c>false</c>.
        /// </value>
        public bool IsWarnEnabled
        {
            get { return EnableLog; }
        }

        #endregion Properties


        #region Methods

        /// <summary>
        /// message.ToString() throws NullReferenceException when message is null, so every
        /// non-format method here needs a non-null message.
        /// </summary>
        public void Debug(object message)
        {
            _engine.WriteLine("DEBUG " + message.ToString());
        }

        /// <summary>
        /// Written as two engine calls, so the file is opened and closed once per line. Only
        /// exception.Message is recorded, not the stack trace or inner exceptions, and exception
        /// must be non-null.
        /// </summary>
        public void Debug(object message, Exception exception)
        {
            _engine.WriteLine("DEBUG " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }


        /// <summary>
        /// With exactly one argument, C# overload resolution picks this overload over the params
        /// form; both produce the same output.
        /// </summary>
        public void DebugFormat(string format, object arg0)
        {
            _engine.WriteLine("DEBUG " + string.Format(format, arg0));
        }

        /// <summary>
        /// DebugFormat("{0} of {1}", 3, 5) binds to the two-argument overload below. This params
        /// form is taken only for four or more arguments or an explicit array.
        /// </summary>
        public void DebugFormat(String format, params Object[] args)
        {
            _engine.WriteLine("DEBUG " + string.Format(format, args));
        }

        /// <summary>
        /// The provider sets culture-specific formatting, e.g. {0:F1} of 2.5 gives "2,5" with a
        /// German CultureInfo and "2.5" with the invariant culture.
        /// </summary>
        public void DebugFormat(IFormatProvider provider, string format, params Object[] args)
        {
            _engine.WriteLine("DEBUG " +  string.Format(provider, format, args));
        }

        public void DebugFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("DEBUG " +  string.Format(format, arg0, arg1));
        }

        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("DEBUG " +  string.Format(format, arg0, arg1, arg2));
        }

        /// <summary>
        /// Same shape as Debug, with the "ERROR " tag.
        /// </summary>
        public void Error(object message)
        {
            _engine.WriteLine("ERROR " + message.ToString());
        }

        /// <summary>
        /// As with Debug, the exception's Message goes on its own untimestamped line.
        /// </summary>
        public void Error(object message, Exception exception)
        {
            _engine.WriteLine("ERROR " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }


        public void ErrorFormat(string format, object arg0)
        {
            _engine.WriteLine("ERROR " + string.Format(format, arg0));
        }

        public void ErrorFormat(string format, params Object[] args)
        {
            _engine.WriteLine("ERROR " + string.Format(format, args));
        }

        public void ErrorFormat(IFormatProvider provider, string format, params Object[] args)
        {
            _engine.WriteLine("ERROR " + string.Format(provider, format, args));
        }

        public void ErrorFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("ERROR " + string.Format(format, arg0, arg1));
        }

        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("ERROR " + string.Format(format, arg0, arg1, arg2));
        }

        /// <summary>
        /// Written like every other level; nothing here stops the process.
        /// </summary>
        public void Fatal(object message)
        {
            _engine.WriteLine("FATAL " + message.ToString());
        }

        public void Fatal(object message, Exception exception)
        {
            _engine.WriteLine("FATAL " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }


        public void FatalFormat(string format, object arg0)
        {
            _engine.WriteLine("FATAL " + string.Format(format, arg0));
        }

        public void FatalFormat(string format, params Object[] args)
        {
            _engine.WriteLine("FATAL " + string.Format(format, args));
        }

        public void FatalFormat(IFormatProvider provider, string format, params Object[] args)
        {
            _engine.WriteLine("FATAL " + string.Format(provider, format, args));
        }

        public void FatalFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("FATAL " + string.Format(format, arg0, arg1));
        }

        public void FatalFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("FATAL " + string.Format(format, arg0, arg1, arg2));
        }

        /// <summary>
        /// INFO and WARN tags carry two spaces so every tag is six characters wide. Info("Started")
        /// therefore appears as "[timestamp] - INFO  Started", aligned with "[timestamp] - ERROR
        /// Failed".
        /// </summary>
        public void Info(object message)
        {
            _engine.WriteLine("INFO  " + message.ToString());
        }

        public void Info(object message, Exception exception)
        {
            _engine.WriteLine("INFO  " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }


        public void InfoFormat(string format, object arg0)
        {
            _engine.WriteLine("INFO  " + string.Format(format, arg0));
        }

        public void InfoFormat(string format, params Object[] args)
        {
            _engine.WriteLine("INFO  " + string.Format(format, args));
        }

        public void InfoFormat(IFormatProvider provider, string format, params Object[] args)
        {
            _engine.WriteLine("INFO  " + string.Format(provider, format, args));
        }

        public void InfoFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("INFO  " + string.Format(format, arg0, arg1));
        }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("INFO  " + string.Format(format, arg0, arg1, arg2));
        }

        public void Warn(object message)
        {
            _engine.WriteLine("WARN  " + message.ToString());
        }

        /// <summary>
        /// Both message and exception must be non-null, as each is dereferenced unconditionally.
        /// </summary>
        public void Warn(object message, Exception exception)
        {
            _engine.WriteLine("WARN  " + message.ToString());
            _engine.WriteLineNoTime("System.Exception: " + exception.Message);
        }

        public void WarnFormat(string format, object arg0)
        {
            _engine.WriteLine("WARN  " + string.Format(format, arg0));
        }

        /// <summary>
        /// The same FormatException rule applies: "{0} {1}" with a single argument throws.
        /// </summary>
        public void WarnFormat(string format, params Object[] args)
        {
            _engine.WriteLine("WARN  " + string.Format(format, args));
        }

        public void WarnFormat(IFormatProvider provider, string format, params Object[] args)
        {
            _engine.WriteLine("WARN  " + string.Format(provider, format, args));
        }

        public void WarnFormat(string format, object arg0, object arg1)
        {
            _engine.WriteLine("WARN  " + string.Format(format, arg0, arg1));
        }

        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        {
            _engine.WriteLine("WARN  " + string.Format(format, arg0, arg1, arg2));
        }

        #endregion Methods

        #endregion ILOG (Members)
    }
}
