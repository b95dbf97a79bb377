/*
 * Holds one support case record: its case ID, creation time, problem description and the contact
 * option it was opened through. ActiveSessionManager keeps these inside groups and writes them to
 * XML, which needs the public parameterless constructor and the public read/write properties.
 * DateSessionCreated plus the contact option's SessionTimeout, in hours, decides when the manager
 * drops the session as expired.
 */
using System;

namespace IXVEVO.SupportAssistant.Engine.Contact
{
    public class ActiveSession
    {
        string _caseID;
        DateTime _dateSessionCreated;
        string _problemDescription;
        ContactOption _contactOptionInfo = null;

        public ActiveSession()
        {
        }

        /// <summary>
        /// The sessionID argument is stored as CaseID.
        /// </summary>
        public ActiveSession(string sessionID, DateTime dateCreated, string problemDescription, ContactOption contactOption)
        {
            _caseID = sessionID;
            _dateSessionCreated = dateCreated;
            _problemDescription = problemDescription;
            _contactOptionInfo = contactOption;
        }

        public string CaseID
        {
            get
            {
                return _caseID;
            }
            set
            {
                _caseID = value;
            }
        }

        public DateTime DateSessionCreated
        {
            get
            {
                return _dateSessionCreated;
            }
            set
            {
                _dateSessionCreated = value;
            }
        }

        public string ProblemDescription
        {
            get
            {
                return _problemDescription;
            }
            set
            {
                _problemDescription = value;
            }
        }

        public ContactOption ContactOptionInfo
        {
            get
            {
                return _contactOptionInfo;
            }
            set
            {
                _contactOptionInfo = value;
            }
        }
    }
}
