using System;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public static class ManufactureDateUtils
    {
        /// <summary>
        /// The date code of a CT label: the last digit of the year, then a letter for each
        /// two-week period (A for weeks 1-2, B for weeks 3-4, ... Z for weeks 51-52). The result is
        /// the period's first week as TimeUtils dates it from a serial number; a code that isn't
        /// one gives the same default as an invalid CT label.
        /// </summary>
        public static DateTime GetDateTimeForManufactureWeekCode(string weekCode)
        {
            if (weekCode != null && weekCode.Length == 2 && char.IsDigit(weekCode[0]))
            {
                char period = char.ToUpperInvariant(weekCode[1]);
                if (period >= 'A' && period <= 'Z')
                {
                    int week = (period - 'A') * 2 + 1;
                    DateTime? date = TimeUtils.DecodeManufactureDateTimeFromSerialNumber($"CT0{weekCode[0]}{week:00}0");
                    if (date.HasValue)
                    {
                        return date.Value;
                    }
                }
            }
            return new DateTime(2000, 1, 3);
        }
    }
}
