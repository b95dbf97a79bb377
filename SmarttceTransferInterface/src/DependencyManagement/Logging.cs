using System;
using System.Linq;
using System.Reflection;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement
{
    /// <summary>
    /// Chooses the logging backend once per process. It uses log4net when that assembly is already
    /// loaded in the AppDomain, and otherwise falls back to the local file logger.
    /// </summary>
    internal class Logging
    {
        private static Type _log4netManager;
        private static Type _log4netILogInterface;
        private static Type _log4netWrapper;

        /// <summary>
        /// This scans only assemblies already loaded when the type is first touched. If log4net
        /// loads later, this process keeps the file logger.
        /// </summary>
        static Logging()
        {
            //Find path of existing log4net 
            _log4netManager = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("log4net.LogManager"))
                .FirstOrDefault(type => type != null);

            //Find Interface for log4Net
            _log4netILogInterface = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("log4net.ILog"))
                .FirstOrDefault(type => type != null);

            //Wrapper which uses the external log4net to expose the log functions
            _log4netWrapper = Type.GetType("IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl.Log4NetWrapper");
        }

        /// <summary>
        /// Each call asks log4net for a fresh logger named after forClass.
        /// </summary>
        public static ILog GetLogger(Type forClass)
        {
            if (_log4netManager != null)
            {
                //Retrieve the Method for Creating a Logger
                MethodInfo logGetter = _log4netManager.GetMethod("GetLogger", new[] { typeof(Type) });
                // GetLogger is static, so the target passed to Invoke is null.
                object externalLogInstance = logGetter.Invoke(null, new Object[] { forClass });

                //Creation of Log4NetWrapper
                ConstructorInfo constructorInfo = _log4netWrapper.GetConstructor(new[] { _log4netILogInterface });

                // The constructor is looked up by the log4net.ILog type found earlier. If that
                // type is missing while LogManager exists, this lookup has nothing to match.
                return (ILog)constructorInfo.Invoke(new object[] { externalLogInstance });
            }

            // In the fallback the name is ignored, and every class shares one file logger.
            return LogManager.GetLogger(forClass.FullName);
        }
    }
}
