/*
 * Turns one recurring master record into unsaved occurrence entities. The constructor reads the
 * master's resume date and parses its exception lines. ExpandNextInstances walks the requested
 * days one by one, asks Matches whether each day fits the pattern, skips days that have an
 * exception, and builds each hit with CreateInstance. Because it is an iterator,
 * NextExpansionInstanceDate moves forward only once the caller has enumerated it to the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// Expands a stored series master (renvaren_recurring) into appointment occurrences, window by window,
	/// from its recurrence fields (RecurrencePatternType, DaysOfWeek mask, week index 1-4 or 5 for the last). Exceptions (moved or
	/// deleted occurrences, one "original start;server item id" line each in exceptionslist) are not created
	/// here: the server's own items stand for them.
	/// </summary>
	class ExchangeRecurrence
	{
		/// <summary>
		/// OriginalStart is in UTC; ItemId is null when the line has no second part or the second
		/// part is empty.
		/// </summary>
		public class RecurrenceException
		{
			public DateTime OriginalStart;
			public string ItemId;
		}

		static readonly string[] CopiedFields = { "location", "description", "prioritycode", "isalldayevent", "isonlinemeeting", "renvaren_source" };
		static readonly string[] PartyFields = { "organizer", "requiredattendees", "optionalattendees" };

		readonly DynamicRepository m_repository;
		readonly DynamicEntity m_master;

		public ExchangeRecurrence(DynamicRepository repository, DynamicEntity master)
		{
			m_repository = repository;
			m_master = master;
			NextExpansionInstanceDate = master.TryGetValue<DateTime?>("nextexpansioninstancedate");
			Exceptions = new List<RecurrenceException>();
			var list = master.TryGetValue<string>("exceptionslist");
			if (!string.IsNullOrEmpty(list))
			{
				// Trim drops a trailing carriage return. A line whose first part does not parse as
				// a date is silently skipped.
				foreach (var line in list.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					var parts = line.Trim().Split(';');
					DateTime start;
					// A date without an offset is taken as UTC, and one with an offset is
					// converted to UTC, so the exact comparison with the UTC occurrence start in
					// ExpandNextInstances can match.
					if (DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start))
						Exceptions.Add(new RecurrenceException { OriginalStart = start, ItemId = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null });
				}
			}
		}

		/// <summary>
		/// The first day not expanded yet (null: nothing expanded).
		/// </summary>
		public DateTime? NextExpansionInstanceDate { get; private set; }

		public List<RecurrenceException> Exceptions { get; private set; }

		int? Int(string name)
		{
			object value;
			// Returns null when the field is missing or null; Convert accepts any boxed numeric
			// type.
			return m_master.TryGetValue(name, out value) && value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : (int?)null;
		}

		/// <summary>
		/// New occurrences (not saved) of the days from the later of start and NextExpansionInstanceDate to end;
		/// past ones are completed when markPastAsCompleted.
		/// </summary>
		public IEnumerable<DynamicEntity> ExpandNextInstances(DateTime start, DateTime end, bool markPastAsCompleted)
		{
			var masterStart = m_master.TryGetValue<DateTime?>("scheduledstart");
			var masterEnd = m_master.TryGetValue<DateTime?>("scheduledend");
			var patternType = Int("recurrencepatterntype");
			// Without a start or a pattern type nothing is yielded, and the resume date stays
			// unchanged because the loop below is never reached.
			if (masterStart == null || patternType == null)
				yield break;
			var localStart = masterStart.Value.ToLocalTime();
			// A master without an end gives zero-length occurrences.
			var duration = (masterEnd ?? masterStart.Value) - masterStart.Value;
			var patternStart = (m_master.TryGetValue<DateTime?>("patternstartdate") ?? localStart).Date;
			var patternEnd = m_master.TryGetValue<DateTime?>("patternenddate");

			var day = start.Date;
			if (NextExpansionInstanceDate != null && NextExpansionInstanceDate.Value > day)
				day = NextExpansionInstanceDate.Value.Date;
			if (day < patternStart)
				day = patternStart;
			var last = end.Date;
			if (patternEnd != null && patternEnd.Value.Date < last)
				last = patternEnd.Value.Date;

			for (; day <= last; day = day.AddDays(1))
			{
				if (!Matches(patternType.Value, patternStart, day))
					continue;
				// Adds the master's local clock time to the day and then converts to UTC, so
				// occurrences keep the same local time when the UTC offset changes.
				var occurrenceStart = DateTime.SpecifyKind(day + localStart.TimeOfDay, DateTimeKind.Local).ToUniversalTime();
				if (Exceptions.Exists(e => e.OriginalStart == occurrenceStart))
					continue;
				yield return CreateInstance(occurrenceStart, occurrenceStart + duration, markPastAsCompleted);
			}
			// Runs only after full enumeration. It never moves the date back: with end on the
			// 10th, the next run resumes on the 11th.
			if (end.Date.AddDays(1) > (NextExpansionInstanceDate ?? DateTime.MinValue))
				NextExpansionInstanceDate = end.Date.AddDays(1);
		}

		internal bool Matches(int patternType, DateTime patternStart, DateTime day)
		{
			// An interval of zero or less counts as 1.
			int interval = Math.Max(1, Int("interval") ?? 1);
			// Whole calendar months between the two dates: a March start and a January day of the
			// following year give 12 + 1 - 3 = 10.
			int months = (day.Year - patternStart.Year) * 12 + day.Month - patternStart.Month;
			switch ((RecurrencePatternType)patternType)
			{
				case RecurrencePatternType.Daily:
					return (day - patternStart).Days % interval == 0;
				case RecurrencePatternType.Weekly:
					var firstDay = (DayOfWeek)(Int("firstdayofweek") ?? 0);
					// Bit n stands for DayOfWeek n, with Sunday as bit 0. Without a mask, only the
					// start's weekday matches.
					int mask = Int("daysofweekmask") ?? (1 << (int)patternStart.DayOfWeek);
					if ((mask & (1 << (int)day.DayOfWeek)) == 0)
						return false;
					// Counts whole weeks between week starts. With a Wednesday start, Monday as
					// first day and an interval of 2, a Monday 12 days later sits two weeks on and
					// matches.
					var weeks = (WeekStart(day, firstDay) - WeekStart(patternStart, firstDay)).Days / 7;
					return weeks % interval == 0;
				case RecurrencePatternType.Monthly:
				case RecurrencePatternType.RelativeMonthly:
					return months % interval == 0 && MatchesDayOfMonth(day, patternStart, patternType == (int)RecurrencePatternType.RelativeMonthly);
				case RecurrencePatternType.Yearly:
				case RecurrencePatternType.RelativeYearly:
					// Yearly patterns also require the start's month.
					return day.Month == patternStart.Month && (day.Year - patternStart.Year) % interval == 0 && MatchesDayOfMonth(day, patternStart, patternType == (int)RecurrencePatternType.RelativeYearly);
				default:
					return false;
			}
		}

		/// <summary>
		/// Relative: the n-th (5: last) given weekday; else the day of month (the month's last day for a shorter
		/// month).
		/// </summary>
		bool MatchesDayOfMonth(DateTime day, DateTime patternStart, bool relative)
		{
			if (relative)
			{
				int index = Int("dayoftheweekindex") ?? 1;
				if ((int)day.DayOfWeek != (Int("dayoftheweek") ?? (int)patternStart.DayOfWeek))
					return false;
				// Index 5 means the weekday whose date a week later falls in the next month.
				// Otherwise, day 15 gives (14 / 7) + 1 = 3, the third.
				return index == 5 ? day.AddDays(7).Month != day.Month : (day.Day - 1) / 7 + 1 == index;
			}
			int dayOfMonth = Int("dayofmonth") ?? patternStart.Day;
			// A dayofmonth of 31 matches the 30th in a 30-day month.
			return day.Day == Math.Min(dayOfMonth, DateTime.DaysInMonth(day.Year, day.Month));
		}

		static DateTime WeekStart(DateTime day, DayOfWeek firstDay)
		{
			// For a Wednesday (3) with Monday (1) as first day, (3 - 1 + 7) % 7 = 2, so it steps
			// back two days.
			return day.AddDays(-(((int)day.DayOfWeek - (int)firstDay + 7) % 7));
		}

		DynamicEntity CreateInstance(DateTime start, DateTime end, bool markPastAsCompleted)
		{
			var instance = m_repository.CreateNewInstance();
			instance.TrySetValue(instance.Meta.PrimaryFieldName, m_master.TryGetValue<string>(m_master.Meta.PrimaryFieldName));
			foreach (var field in CopiedFields)
			{
				object value;
				if (m_master.TryGetValue(field, out value))
					instance.TrySetValue(field, value);
			}
			foreach (var field in PartyFields)
			{
				var source = m_master.TryGetValue<ActivityPartyList>(field);
				var target = instance.TryGetValue<ActivityPartyList>(field);
				// Parties are appended only when both lists exist; the target list is the one the
				// new instance already holds.
				if (source != null && target != null)
					foreach (ActivityParty party in source)
						target.Add(party);
			}
			instance.TrySetValue("scheduledstart", start);
			instance.TrySetValue("scheduledend", end);
			instance.TrySetValue("seriesid", m_master.Id);
			instance.TrySetValue("renvaren_islocal", true);
			// end is in UTC here, so it is compared directly with DateTime.UtcNow.
			if (markPastAsCompleted && end < DateTime.UtcNow)
				instance.TrySetValue("statuscode", 3);
			// Occurrences come from the server's series: saving them must not send them back.
			instance.IsTracked = false;
			return instance;
		}
	}
}
