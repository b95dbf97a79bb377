/*
 * Writes entries to the Windows Application event log under a fixed source, using a
 * WindowsEventCodes member as the event ID, and never lets an exception escape to the caller.
 */
using System;
using System.Diagnostics;
using IXVEVO.ActiveHealth.Commons.Objects;
using log4net;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class EventLogUtils
    {
        private const String LOG_NAME = "Application";

        private const String SOURCE_NAME = "IXVEVO Active Health";

        /// <summary>
        /// EVENT_LOG is shared by all callers, so a change made to it in the retry path affects
        /// every later write.
        /// </summary>
        private static EventLog EVENT_LOG;

        private static readonly ILog LOG;

        static EventLogUtils()
        {
            LOG = LogManager.GetLogger(typeof(EventLogUtils));
            EVENT_LOG = new EventLog();
            EVENT_LOG.Source = SOURCE_NAME;
            EVENT_LOG.Log = LOG_NAME;
        }

        public static void WriteEntryInEvents(String msg, EventLogEntryType entryType, WindowsEventCodes code)
        {
            int codeNumber = (int)code;

            try
            {
                EVENT_LOG.WriteEntry(msg, entryType, codeNumber);
            }
            catch (ArgumentException e)
            {
                LOG.Error("Error writing to the windows event log. Will try to ignore Log name.", e);
                // An ArgumentException, which also covers an event ID outside 0 to 65535, leads to
                // one retry with Log cleared, and the cleared name stays for all later writes.
                EVENT_LOG.Log = "";
                try
                {
                    EVENT_LOG.WriteEntry(msg, entryType, codeNumber);
                }
                catch (Exception ee)
                {
                    try
                    {
                        LOG.Error("Unable to write even ignoring log name. ", ee);
                    }
                    catch (Exception){}
                }
            }
            catch (Exception e)
            {
                try
                {
                    LOG.Error("Error writing to the windows event log. ", e);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
