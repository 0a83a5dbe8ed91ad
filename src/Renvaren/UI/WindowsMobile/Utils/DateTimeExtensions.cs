using System;

namespace Renvaren.UI.WindowsMobile.Utils
{
	internal static class DateTimeExtensions
	{
		/// <summary>
		/// Returns the date (midnight) of the week's first day on or before dt, for a week that
		/// starts on weekStartDay.
		/// </summary>
		public static DateTime GetWeekStartDay(this DateTime dt, DayOfWeek weekStartDay)
		{
			int diff = ((int)dt.DayOfWeek - (int)weekStartDay + 7) % 7;
			return dt.Date.AddDays(-diff);
		}
	}
}
