/*
 * Provides the file-based logger used when log4net is not loaded. The static constructor fixes the
 * log path once, under the user's application-data folder and the entry assembly's name. GetLogger
 * hands every caller the same LogImpl writing to that file.
 */
using System;
using System.Reflection;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl
{
    public class LogManager
    {
        private static string CurrentDirectory;

        private static string CurrentDateTime;

        private static LoggingEngine _logEngine;
        private static ILog _logInstance;

        static LogManager()
        {
            var assemblyName = Assembly.GetEntryAssembly().GetName().Name;
            CurrentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                 @"\ExampleVendor\" + assemblyName;
            // The date is taken once at type initialization, so a process running past midnight
            // keeps writing to its first day's wta_yyMMdd.log.
            CurrentDateTime = DateTime.Now.ToString("yyMMdd");
            string logFilePath = CurrentDirectory + @"\Logs\wta_" + CurrentDateTime + ".log";

            _logEngine = new LoggingEngine(logFilePath);
        }

        /// <summary>
        /// loggerName is not used; the single instance is created on first call and returned
        /// thereafter.
        /// </summary>
        public static ILog GetLogger(string loggerName)
        {
            if (_logInstance == null)
            {
                _logInstance = new LogImpl(_logEngine);
            }
            return _logInstance;
        }

    }
}
