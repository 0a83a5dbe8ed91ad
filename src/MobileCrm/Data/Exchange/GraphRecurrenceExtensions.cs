using System;
using System.Collections.Generic;
using Microsoft.Graph.Models;

namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// Maps the Graph recurrence of a series master to the recurrence fields of the local recurring record
	/// (RecurrencePatternType, DaysOfWeek mask, week index First 1 ... Fourth 4, Last 5).
	/// </summary>
	static class GraphRecurrenceExtensions
	{
		public static RecurrencePatternType? GetRecurrencePatternType(this Microsoft.Graph.Models.RecurrencePatternType? type)
		{
			switch (type)
			{
				case Microsoft.Graph.Models.RecurrencePatternType.Daily: return RecurrencePatternType.Daily;
				case Microsoft.Graph.Models.RecurrencePatternType.Weekly: return RecurrencePatternType.Weekly;
				case Microsoft.Graph.Models.RecurrencePatternType.AbsoluteMonthly: return RecurrencePatternType.Monthly;
				case Microsoft.Graph.Models.RecurrencePatternType.RelativeMonthly: return RecurrencePatternType.RelativeMonthly;
				case Microsoft.Graph.Models.RecurrencePatternType.AbsoluteYearly: return RecurrencePatternType.Yearly;
				case Microsoft.Graph.Models.RecurrencePatternType.RelativeYearly: return RecurrencePatternType.RelativeYearly;
				default: return null;
			}
		}

		/// <summary>
		/// The last day of a series that ends by date; null for a series without end date.
		/// </summary>
		public static DateTime? GetPatternEndDate(this PatternedRecurrence recurrence)
		{
			var range = recurrence.Range;
			if (range == null || range.Type != RecurrenceRangeType.EndDate || range.EndDate == null)
				return null;
			return range.EndDate.Value.DateTime;
		}

		public static DaysOfWeek? GetDaysOfWeekObjectMask(this List<DayOfWeekObject?> days)
		{
			if (days == null)
				return null;
			var mask = DaysOfWeek.None;
			foreach (var day in days)
				if (day != null)
					mask |= (DaysOfWeek)(1 << (int)day.GetSystemDayOfWeek());
			return mask;
		}

		/// <summary>
		/// Sunday when no day is given.
		/// </summary>
		public static DayOfWeek GetSystemDayOfWeek(this DayOfWeekObject? day)
		{
			switch (day)
			{
				case DayOfWeekObject.Monday: return DayOfWeek.Monday;
				case DayOfWeekObject.Tuesday: return DayOfWeek.Tuesday;
				case DayOfWeekObject.Wednesday: return DayOfWeek.Wednesday;
				case DayOfWeekObject.Thursday: return DayOfWeek.Thursday;
				case DayOfWeekObject.Friday: return DayOfWeek.Friday;
				case DayOfWeekObject.Saturday: return DayOfWeek.Saturday;
				default: return DayOfWeek.Sunday;
			}
		}

		public static DayOfWeek? GetDayOfTheWeek(this DayOfWeekObject? day)
		{
			return day == null ? (DayOfWeek?)null : day.GetSystemDayOfWeek();
		}

		public static int? GetDayOfTheWeekIndex(this WeekIndex? index)
		{
			switch (index)
			{
				case WeekIndex.First: return 1;
				case WeekIndex.Second: return 2;
				case WeekIndex.Third: return 3;
				case WeekIndex.Fourth: return 4;
				case WeekIndex.Last: return 5;
				default: return null;
			}
		}
	}
}
