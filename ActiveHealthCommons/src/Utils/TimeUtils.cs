/*
 * Time helpers: a Unix-epoch timestamp, a manufacture date decoded from a serial number, and exact
 * parsing against a list of formats.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using IXVEVO.ActiveHealth.Commons.Objects;
using log4net;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class TimeUtils
    {
        public static Int64 UtcNowTimestamp()
        {
            // Whole seconds since the Unix epoch; the cast truncates any fraction.
            return (Int64) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static DateTime? DecodeManufactureDateTimeFromSerialNumber(String serialNumber)
        {
            // Skips three characters, reads one year digit and a two-digit week, and needs at
            // least one more character; for example "ABC615X" gives year digit 6 and week 15.
            var regex = new System.Text.RegularExpressions.Regex(@".{3}(\d)(\d\d).+");

            var match = regex.Match(serialNumber);
            if (match.Success)
            {
                int year = int.Parse(match.Groups[1].ToString());
                int week = int.Parse(match.Groups[2].ToString());

                if (week > 52) // In 2016 we have week 53
                    return null;

                DateTime now = DateTime.UtcNow;

                int decade = (int)Math.Floor(now.Year/10.0);
                // The digit picks a year in the current decade, or the previous decade if that
                // year is still ahead: in a year ending in 4, digit 6 falls back ten years.
                int productionYear = decade*10 + year; //Years 0-9 

                // but if production year is still in the future we went back one decade

                if (decade*10 + year > now.Year)
                    productionYear -= 10;

                var dateTime = new DateTime(productionYear, 1, 1);

                // If the year's first day is a Thursday, it steps back to the Wednesday before it,
                // in the prior year; otherwise it moves forward to the first Wednesday. Week N
                // then adds N-1 weeks, so week 00 lands a week earlier.
                if (dateTime.DayOfWeek == DayOfWeek.Thursday)
                    dateTime = dateTime.AddDays(-1);

                //move to first Wednesday of the year
                while (dateTime.DayOfWeek != DayOfWeek.Wednesday)
                {
                    dateTime = dateTime.AddDays(1);
                }

                //Move to the desired week
                dateTime = dateTime.AddDays((week-1)*7);
                return dateTime;


            }

            EventLogUtils.WriteEntryInEvents("Invalid SerialNumber for manufacture date", EventLogEntryType.Warning, WindowsEventCodes.ManufactureDate);
            return null;
        }

        public static DateTime ParseDateTime(String dateTime, String[] dateFormats)
        {
            // Every '.' is removed before parsing, so formats must contain no dots; input without
            // an offset is taken as local time, and a mismatch throws FormatException.
            return DateTime.ParseExact(dateTime.Replace(".", ""), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
        }


    }
}
