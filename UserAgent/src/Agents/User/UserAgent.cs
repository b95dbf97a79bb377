/*
 * Reads the agent's last saved state, gets the current Windows user name, and hands a new user
 * record to the collector only when the name differs from the saved one or the saved record was
 * not published. The state file may hold a UserState wrapper or, failing that, a bare
 * UserDataClass, which is then treated as already published. When a record is collected, the new
 * state is written back through FileVersioning before Collect is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.DataClasses.User;
using log4net;

namespace IXVEVO.ActiveHealth.Agents.User
{
    public class UserAgent : Agent
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(UserAgent));

        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            // Default when deserializing yields null or neither format parses: unpublished with no
            // record, so any non-empty user name gets collected.
            var state = new UserState()
            {
                DataClass = null,
                Published = false
            };
            try
            {
                state = DataClassUtils.DeserializeFromJson<UserState>(agentStateFile) ?? state;
            }
            catch (Exception e)
            {
                LOG.Debug("Unable to deserealize UserState, will try to deserealize a UserDataClass instead", e);
                try
                {
                    var dataClass = DataClassUtils.DeserializeFromJson<UserDataClass>(agentStateFile);
                    state = new UserState
                    {
                        Published = true,
                        DataClass = dataClass
                    }; 
                }
                catch (Exception e2)
                {
                    LOG.Debug("Unable to deserealize a UserDataClass", e2);
                }
            }
            var newDataClass = new UserDataClass();
            try
            {
                // A failure here is logged and written to the Windows event log, and the pass ends
                // without touching the state file.
                newDataClass.Username = GetUsername();
            }
            catch (Exception e)
            {
                var msg = "Error while fetching Username: " + e.Message;
                LOG.Error(msg, e);
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error, WindowsEventCodes.User);
                return;
            }
            newDataClass.DateTime = DateTime.Now;
            // Published is true when the DORDALIO mode is off or Lighthouse is installed; an
            // unpublished record is offered again on the next pass.
            var published = !ActiveHealthContext.Instance.IsDordalio || LighthouseInformation.Installed;
            // Example: saved Published=true with user A and current user A means nothing happens;
            // with Published=false the same record is saved and collected again. Only Username is
            // compared, so a new DateTime alone is no change.
            if (!state.Published || !newDataClass.Equals(state.DataClass))
            {
                // A null or empty name is never saved or collected.
                if (!string.IsNullOrEmpty(newDataClass.Username))
                {
                    FileVersioning.Instance.AddJsonSerializable(agentStateFile, new UserState
                    {
                        DataClass = newDataClass,
                        Published = published
                    });
                    collector.Collect(this, newDataClass, published);
                }
            }
        }
        /// <summary>
        /// Return the username
        /// </summary>
        /// <returns>A string representation of the username</returns>
        protected virtual string GetUsername()
        {
            // Name of the Windows identity the calling thread or process runs under.
            return WindowsIdentity.GetCurrent().Name;
        }

        public override string Name
        {
            get { return "User"; }
        }

        public override Type DataClassType
        {
            get { return typeof(UserDataClass); }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.User; }
        }
    }

    /// <summary>
    /// Shape written to the state file: the last record and whether it was published.
    /// </summary>
    internal class UserState
    {
        public bool Published { get; set; }
        public UserDataClass DataClass { get; set; }
    }
}
