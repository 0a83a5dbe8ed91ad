using System;
using System.Globalization;

namespace Renvaren.Data
{
    /// <summary>
    /// Week arithmetic on dates. A week rule given as int is a System.Globalization.CalendarWeekRule value;
    /// a missing first day of the week is the current culture's.
    /// </summary>
    public static class DateTimeExt
    {
        public static DateTime SpecifyKind(this DateTime value, DateTimeKind kind)
        {
            return DateTime.SpecifyKind(value, kind);
        }

        /// <summary>
        /// The date as a JSON string value (quoted ISO 8601 round-trip form).
        /// </summary>
        public static string ToJson(this DateTime value)
        {
            return "\"" + value.ToString("o", CultureInfo.InvariantCulture) + "\"";
        }

        /// <summary>
        /// The midnight that starts the week holding date.
        /// </summary>
        public static DateTime StartOfWeek(DateTime date, DayOfWeek? firstDay = null)
        {
            DayOfWeek first = firstDay ?? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            int diff = ((int)date.DayOfWeek - (int)first + 7) % 7;
            return date.Date.AddDays(-diff);
        }

        public static int GetWeekOfYear(this DateTime date, int weekRule)
        {
            return GetWeekOfYear(date, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek, (CalendarWeekRule)weekRule);
        }

        public static int GetWeekOfYear(this DateTime date, DayOfWeek firstDay, CalendarWeekRule rule)
        {
            return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(date, rule, firstDay);
        }

        /// <summary>
        /// The first day of the given week (1-based) of the year.
        /// </summary>
        public static DateTime GetDateFromYearAndWeek(int year, int week, DayOfWeek firstDay, CalendarWeekRule rule)
        {
            // Week 1 starts in the week holding 1 January, or the week after it when that week belongs
            // to the previous year under the rule.
            DateTime start = StartOfWeek(new DateTime(year, 1, 1), firstDay);
            if (GetWeekOfYear(start.AddDays(6), firstDay, rule) != 1)
                start = start.AddDays(7);
            return start.AddDays((week - 1) * 7);
        }
    }
}
