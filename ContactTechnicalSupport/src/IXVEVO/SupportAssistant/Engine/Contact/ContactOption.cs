/*
 * Describes one way of contacting support, such as a phone number, web page or local program, and
 * decides whether it is open right now. InWorkingHours is true when a recorded remaining open time
 * has not run out, or else when the support center's current time, derived from Zone, falls inside
 * the WorkingHoursGroup schedule and not on an ExclusionsGroup date. Run opens Command as a URL or
 * starts it as a program, and CompareTo orders options by their numeric Sort value.
 * ContactOptionType holds the string codes used for Type.
 */
using System;
using System.Web;
using System.Diagnostics;
using System.Windows;
using System.Globalization;
using IXVEVO.SupportFramework.Common.Config;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.HPSFReporting.AppExceptionReporting;

namespace IXVEVO.SupportAssistant.Engine.Contact
{
    [Serializable]
    public class ContactOption : IComparable
    {
        string _serviceName;
        string _countryCode;
        string _displayName;
        string _time;
        string _zone;
        string _description;
        string _description2;
        string _expiration;
        string _phones;
        string _command;
        bool _internet;
        string _type;
        string _queue;
        string _raServiceURL;
        string _path;
        string _iconLocation;
        string _discFileLocation;
        string _sessionTimeout;
        string _section;
        string _sort;
        string _languageCd;
        string _languageName;
        bool _caseOptional;
        string _supersede;
        string _workingHoursGroup;
        string _exclusionsGroup;
        /// <summary>
        /// minutes
        /// </summary>
        int _remainingOpenTime;
        /// <summary>
        /// Time the remaining open time was recorded; MinValue means it was never set, and
        /// HasRemainingOpenTime then returns false.
        /// </summary>
        DateTime _cclsQueryTime = DateTime.MinValue;

        public string Expiration
        {
            set { _expiration = value; }
            get { return _expiration; }
        }

        public string ServiceName
        {
            set { _serviceName = value; }
            get { return _serviceName; }
        }

        public string CountryCode
        {
            set { _countryCode = value; }
            get { return _countryCode; }
        }

        public string DisplayName
        {
            set { _displayName = value; }
            get { return _displayName; }
        }

        public string Time
        {
            set { _time = value; }
            get { return _time; }
        }

        public string Zone
        {
            set { _zone = value; }
            get { return _zone; }
        }

        public string Description
        {
            set { _description = value; }
            get { return _description; }
        }

        public string Description2
        {
            set { _description2 = value; }
            get { return _description2; }
        }

        public string Phones
        {
            set { _phones = value; }
            get { return _phones; }
        }

        public string Command
        {
            set { _command = value; }
            get { return _command; }
        }

        public bool Internet
        {
            set { _internet = value; }
            get { return _internet; }
        }

        public string Type
        {
            set { _type = value; }
            get { return _type; }
        }

        public string Queue
        {
            set { _queue = value; }
            get { return _queue; }
        }

        public string RAServiceURL
        {
            set { _raServiceURL = value; }
            get { return _raServiceURL; }
        }

        public string Path
        {
            set { _path = value; }
            get { return _path; }
        }

        public string IconLocation
        {
            set { _iconLocation = value; }
            get { return _iconLocation; }
        }

        public string DiscFileLocation
        {
            set { _discFileLocation = value; }
            get { return _discFileLocation; }
        }

        /// <summary>
        /// Computed from the clock on every read, so two reads can differ; having no setter, it is
        /// not written by XmlSerializer.
        /// </summary>
        public bool InWorkingHours
        {
            get
            {
                return ServiceIsOpen();
            }
        }

        /// <summary>
        /// Whole hours as text; ActiveSessionManager converts it with Convert.ToInt32 and adds it
        /// to a session's creation time to decide expiry.
        /// </summary>
        public string SessionTimeout
        {
            get
            {
                return _sessionTimeout;
            }
            set
            {
                _sessionTimeout = value;
            }
        }

        public string Section
        {
            get
            {
                return _section;
            }
            set
            {
                _section = value;
            }
        }

        /// <summary>
        /// Numeric text read by CompareTo; a null value compares as 0.
        /// </summary>
        public string Sort
        {
            get
            {
                return _sort;
            }
            set
            {
                _sort = value;
            }
        }

        public string LanguageCode
        {
            get
            {
                return _languageCd;
            }
            set
            {
                _languageCd = value;
            }
        }

        public string LanguageName
        {
            get
            {
                return _languageName;
            }
            set
            {
                _languageName = value;
            }
        }

        /// <summary>
        /// true: case optional; false: case mandatory
        /// </summary>
        public bool CaseOptional
        {
            get
            {
                return _caseOptional;
            }
            set
            {
                _caseOptional = value;
            }
        }

        /// <summary>
        /// whether the option can be overwritten by supersede option
        /// </summary>
        public string Supersede
        {
            get
            {
                return _supersede;
            }
            set
            {
                _supersede = value;
            }
        }

        /// <summary>
        /// Semicolon-separated schedules, each "months,days,HHMM-HHMM" with months and days given
        /// as space-separated numbers or ranges; null or empty means always inside working hours.
        /// </summary>
        public string WorkingHoursGroup
        {
            get
            {
                return _workingHoursGroup;
            }
            set
            {
                _workingHoursGroup = value;
            }
        }

        /// <summary>
        /// Semicolon-separated dates written as month/day with an optional ",year"; a date without
        /// a year applies every year.
        /// </summary>
        public string ExclusionsGroup
        {
            get
            {
                return _exclusionsGroup;
            }
            set
            {
                _exclusionsGroup = value;
            }
        }

        /// <summary>
        /// Minutes after CCLSQueryTime during which the option counts as open whatever its
        /// working-hours schedule says.
        /// </summary>
        public int RemainingOpenTime
        {
            get
            {
                return _remainingOpenTime;
            }
            set
            {
                _remainingOpenTime = value;
            }
        }

        public DateTime CCLSQueryTime
        {
            get { return _cclsQueryTime; }
            set { _cclsQueryTime = value; }
        }

        public void Run()
    {
        if (string.IsNullOrEmpty(_command))
        {
            return;
        }
        try
        {
            if (_command.ToLower().StartsWith("http") || _command.ToLower().StartsWith("www"))
            {
                string url = _command;
                if (_command.ToLower().StartsWith("www"))
                {
                    url = @"http://" + url;
                }
                Process.Start(url);
            }
            else
            {
                string executeFile = null;
                if (string.IsNullOrEmpty(_path))
                {
                    executeFile = IXVEVO.SupportFramework.Common.AppProperties.SupportAssistantCommon.MainAppPath + @"Resources\" + IXVEVO.SupportFramework.Common.Config.Configuration.GetExecutableName(_command);
                }
                else
                {
                    executeFile = IXVEVO.SupportFramework.Common.Config.Configuration.GetExecutablePath(_path) + IXVEVO.SupportFramework.Common.Config.Configuration.GetExecutableName(_command);
                }

                // The program is started through Validation.VerifyRun, with the arguments parsed
                // from the command passed as a single array element.
                Validation.VerifyRun(executeFile, new string[] { IXVEVO.SupportFramework.Common.Config.Configuration.GetExecutableArguments(_command) });
            }
        }
        catch (Exception ex)
        {
            HPSFException hpsfExecuteContactsException = new HPSFException(HPSFException.SeverityLevel.MEDIUM, HPSFException.ExceptionType.GENERAL_EXCEPTION, ex);
            hpsfExecuteContactsException.ReportExceptionData();
        }
    }

        /// <summary>
        /// Orders options by Sort parsed as an integer, lowest first. A null Sort counts as 0 and
        /// non-numeric text throws FormatException; an argument that is not a ContactOption also
        /// throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is ContactOption)
            {
                ContactOption other = obj as ContactOption;
                int thisVal = Convert.ToInt32(this.Sort);
                int objVal = Convert.ToInt32(other.Sort);

                return thisVal.CompareTo(objVal);
            }
            throw new NotImplementedException("obj is not a ContactOption");
        }



        /// <summary>
        /// The remaining open time is checked first, so an option inside that window is open even
        /// outside its schedule or on an excluded date.
        /// </summary>
        private bool ServiceIsOpen()
        {
            if (HasRemainingOpenTime())
            {
                return true;
            }

            if (IsInsideWorkingHours())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the schedules in order and stops at the first whose month, weekday and time of day
        /// all match the support center time. Example: "1-12,1-5,0900-1700" at 10:30 on a Wednesday
        /// gives a month in 1-12, day 3 in 1-5 and 10:30 within 09:00-17:00, so it is inside. An
        /// exclusion whose month and day equal today's, with no year or today's year, then turns
        /// the result to false. Any exception, such as a schedule with fewer than three fields,
        /// makes the method return true.
        /// </summary>
        private bool IsInsideWorkingHours()
        {
            try
            {
                if (string.IsNullOrEmpty(_workingHoursGroup))
                {
                    return true;
                }

                bool isInside = false;

                //Current Support center time
                DateTime supportCenterTime = GetSupportCenterTime();

                string[] workingHoursGroups = _workingHoursGroup.Split(';');
                foreach (string workingHours in workingHoursGroups)
                {
                    // Only whole schedules are trimmed, so spaces after a semicolon are dropped
                    // while the fields are used as given.
                    string tmpWorkingHours = workingHours.Trim();
                    string[] workingHourDetails = tmpWorkingHours.Split(',');
                    string range = workingHourDetails[0];
                    string daysOfWeek = workingHourDetails[1];
                    string workingHoursOfDay = workingHourDetails[2];

                    //1. check month
                    bool monthMatch = IsInRange(range, supportCenterTime.Month);

                    bool dayOfWeekMatch = IsInRange(daysOfWeek, CurrentDayOfWeekMap(supportCenterTime.DayOfWeek));

                    bool dayTimeMatch = CheckDatetime(workingHoursOfDay, supportCenterTime);

                    if (monthMatch)
                    {
                        if (dayOfWeekMatch)
                        {
                            if (dayTimeMatch)
                            {
                                isInside = true;
                                break;
                            }
                        }
                    }
                }

                if (isInside)
                {
                    if (string.IsNullOrEmpty(_exclusionsGroup))
                    {
                        return true;
                    }

                    string[] exclusionGroups = _exclusionsGroup.Split(';');

                    foreach (string exclusion in exclusionGroups)
                    {
                        string[] exclusionItem = exclusion.Split(',');
                        int specificYear = 0;
                        if (1 < exclusionItem.Length)
                        {
                            specificYear = Convert.ToInt32(exclusionItem[1]);
                        }

                        // The date part must be month then day; a missing day or non-numeric part
                        // throws and reaches the catch, which returns true.
                        string[] monthDay = exclusionItem[0].Split('/');
                        int month = Convert.ToInt32(monthDay[0]);
                        int day = Convert.ToInt32(monthDay[1]);

                        // All exclusions are checked without stopping; any match sets the result
                        // to false and nothing sets it back.
                        if (month == supportCenterTime.Month && day == supportCenterTime.Day)
                        {
                            //Not specific the year, so it's applied to all the year
                            if (specificYear == 0)
                            {
                                isInside = false;
                            }
                            else if (specificYear == supportCenterTime.Year)
                            {
                                isInside = false;
                            }
                        }
                    }
                }

                return isInside;
            }
            catch (Exception)
            {
                //Right now if the hp time format not match, won't filter the contact method
                return true;
            }
        }

        /// <summary>
        /// Reports whether the option is still within a remaining-open window recorded at
        /// CCLSQueryTime. Without a query time it is false; with a query time but an empty Time, or
        /// with the value 1440, it is true. Otherwise the window runs RemainingOpenTime minutes
        /// from the query time: queried at 14:00 with 30 minutes, it is open until just before
        /// 14:30.
        /// </summary>
        private bool HasRemainingOpenTime()
        {
            if (_cclsQueryTime == DateTime.MinValue)
            {
                return false;
            }
            if (string.IsNullOrEmpty(_time))
            {
                return true;
            }
            if(_remainingOpenTime == 1440)
            {
                return true;
            }

            DateTime cclsExpiredTime = _cclsQueryTime.AddMinutes(_remainingOpenTime);
            if (DateTime.Now < cclsExpiredTime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the support center's current clock by applying Zone to UTC; with no Zone, or when
        /// Zone cannot be parsed, it falls back to the machine's local time.
        /// </summary>
        private DateTime GetSupportCenterTime()
        {
            DateTime supportCenterTime = Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            try
            {
                DateTime utcTime = Convert.ToDateTime(DateTime.UtcNow, new CultureInfo("en-US"));
                if (!string.IsNullOrEmpty(_zone))
                {
                    // Offset format like -0700
                    int zoneHour = Convert.ToInt32(_zone.Substring(_zone.Length - 4, 2));
                    int zoneMinute = Convert.ToInt32(_zone.Substring(_zone.Length - 2, 2));

                    //Negative offset
                    if (_zone.Substring(0, 1) == "-")
                    {
                        zoneHour = -zoneHour;
                        zoneMinute = -zoneMinute;
                    }

                    // Example: Zone "-0700" gives hour 7 and minute 0, negated to -7 and 0, so the
                    // result is UTC minus seven hours; "+0530" has no leading minus and adds 5
                    // hours 30 minutes.
                    supportCenterTime = utcTime.AddHours(zoneHour);
                    supportCenterTime = supportCenterTime.AddMinutes(zoneMinute);

                    return supportCenterTime;
                }
            }
            catch (Exception)
            {
                //return local time if exception happens
            }

            return supportCenterTime;
        }

        /// <summary>
        /// Numbers weekdays Monday 1 through Sunday 7, the numbering the schedule's day ranges use,
        /// so "1-5" means Monday to Friday.
        /// </summary>
        private int CurrentDayOfWeekMap(DayOfWeek dayofWeek)
        {
            switch (dayofWeek)
            {
                case DayOfWeek.Sunday:
                    {
                        return 7;
                    }
                case DayOfWeek.Monday:
                    {
                        return 1;
                    }
                case DayOfWeek.Tuesday:
                    {
                        return 2;
                    }
                case DayOfWeek.Wednesday:
                    {
                        return 3;
                    }
                case DayOfWeek.Thursday:
                    {
                        return 4;
                    }
                case DayOfWeek.Friday:
                    {
                        return 5;
                    }
                case DayOfWeek.Saturday:
                    {
                        return 6;
                    }
                default:
                    {
                        return 1;
                    }
            }
        }

        /// <summary>
        /// check if compareNumber is in the ranges.
        /// For example: ranges="7 1-3", compareNumber=1, return true
        /// </summary>
        /// <param name="ranges">ranges like: "7 1-3 5-6", seperate by spaces</param>
        /// <param name="compareNumber">check the number</param>
        /// <returns>true/false</returns>
        private bool IsInRange(string ranges, int compareNumber)
        {
            // Tokens are split on single spaces and parsed with Convert.ToInt32; a token that is
            // not a number throws, which IsInsideWorkingHours catches and treats as inside. Range
            // bounds are inclusive: "5-6" matches both 5 and 6.
            string[] rangeStrs = ranges.Split(' ');

            foreach (string rangeStr in rangeStrs)
            {
                string[] rangeValues = rangeStr.Split('-');

                if (rangeValues.Length == 1)
                {
                    //Only one value, like 5
                    int rangeValue = Convert.ToInt32(rangeValues[0]);
                    if (compareNumber == rangeValue)
                    {
                        return true;
                    }
                }
                else
                {
                    //like 6-7
                    int rangeValue1 = Convert.ToInt32(rangeValues[0]);
                    int rangeValue2 = Convert.ToInt32(rangeValues[1]);
                    if (rangeValue1 <= compareNumber && compareNumber <= rangeValue2)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// check if current time in range
        /// </summary>
        /// <param name="workingHoursOfDay">eg: 1000-2200</param>
        /// <returns>true/false</returns>
        private bool CheckDatetime(string workingHoursOfDay, DateTime currentTime)
        {
            // Both bounds are four-digit HHMM values on the current date and are inclusive, so
            // "1000-2200" matches from 10:00:00 through 22:00:00. An end hour of 24 becomes 00 on
            // the next day, so "0800-2400" covers until midnight. A malformed range returns false
            // instead of throwing, so that schedule simply does not match.
            try
            {
                if (string.IsNullOrEmpty(workingHoursOfDay))
                {
                    return false;
                }
                string[] workingTime = workingHoursOfDay.Split('-');

                // A value without a dash has only one part and cannot form a range.
                if (1 >= workingTime.Length)
                {
                    return false;
                }

                int hour = Convert.ToInt32(workingTime[0].Substring(0, 2));
                int minute = Convert.ToInt32(workingTime[0].Substring(2, 2));
                DateTime beginTime = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, hour, minute, 0);

                hour = Convert.ToInt32(workingTime[1].Substring(0, 2));
                minute = Convert.ToInt32(workingTime[1].Substring(2, 2));

                DateTime endTime;

                if (hour == 24)
                {
                    hour = 0;
                    endTime = currentTime.AddDays(1);
                }
                else
                {
                    endTime = currentTime;
                }

                DateTime rangeEndTime = new DateTime(endTime.Year, endTime.Month, endTime.Day, hour, minute, 0);

                if (beginTime <= currentTime && currentTime <= rangeEndTime)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception in CheckDatetime: " + ex.Message,
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.INDENT_NONE);
                }
                return false;
            }
        }

    }

    /// <summary>
    /// String codes for ContactOption.Type, which ActiveSessionManager also uses as part of each
    /// group's key.
    /// </summary>
    public class ContactOptionType
    {
        public static readonly string OTHER = "0";
        public static readonly string PHONE = "1";
        public static readonly string CHAT = "2";
        public static readonly string CALL_WITH_DATA = "3";
        public static readonly string CALL_ME = "6";
    }
}
