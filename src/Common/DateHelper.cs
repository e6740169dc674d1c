using System;

namespace TelnoVex.R1Engine.Common.Utils
{
    /// <summary>
    /// Week and month bounds of a date. Weeks start on Monday; every result is a date at 00:00.
    /// </summary>
    public static class DateHelper
    {
        public static DateTime FirstDayOfWeek(DateTime data)
        {
            return data.Date.AddDays(-(((int)data.DayOfWeek + 6) % 7));
        }

        public static DateTime LastDayOfWeek(DateTime data)
        {
            return FirstDayOfWeek(data).AddDays(6);
        }

        public static DateTime FirstDayOfMonth(DateTime data)
        {
            return new DateTime(data.Year, data.Month, 1);
        }

        public static DateTime LastDayOfMonth(DateTime data)
        {
            return FirstDayOfMonth(data).AddMonths(1).AddDays(-1);
        }
    }
}
