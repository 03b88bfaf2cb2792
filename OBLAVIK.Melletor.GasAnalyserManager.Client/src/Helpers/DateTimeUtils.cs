using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Each day (its date) from the first time's day to the last time's day, both included.
        /// </summary>
        public static IEnumerable<DateTime> GetDaysFromTimespan(DateTime from, DateTime to)
        {
            for (var day = from.Date; day <= to.Date; day = day.AddDays(1)) yield return day;
        }
    }
}
