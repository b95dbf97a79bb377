using log4net;
using System;
using System.Windows;

namespace IXVEVO.ActiveHealth.Commons.Objects
{
    /// <summary>
    /// Holds the application-wide context, such as the source of the collected data.
    /// </summary>
    public class ActiveHealthContext
    {

        /// <summary>
        /// Created eagerly when the class is first used, so every caller shares this one instance.
        /// </summary>
        private static readonly ActiveHealthContext instance = new ActiveHealthContext();
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ActiveHealthContext));

        // Private constructor to prevent instance creation
        private ActiveHealthContext()
        { }

        public static ActiveHealthContext Instance
        {
            get
            {
                return instance;
            }
        }

        /**
         * Repository to identify from where data comes from (DORDALIO or CMS)
         */
        public string SourceName { get; set; }

        public bool IsDordalio
        {
            get
            {
                // Exact, case-sensitive match; a null SourceName yields false rather than
                // throwing.
                return "DORDALIO".Equals(SourceName);
            }
        }

    }
}
