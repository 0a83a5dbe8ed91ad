/*
 * Wraps one Android calendar, identified by its calendar id, for reading, queuing and deleting
 * events through the calendar content provider. GetItems queries events inside a time window and
 * turns each provider row into a CalendarEvent. CreateEvent writes nothing itself: it appends an
 * insert operation and a matching CalendarEvent to two lists handed in by the constructor, so the
 * owner of those lists must apply the operations as a batch and can then give each event its id
 * through SetCommitId. RemoveEvent deletes a row at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Provider;

namespace Renvaren.UI.MonoDroid
{
	public class Calendar : ICalendar
	{
		private Activity _activity;

		/// <summary>
		/// Shared with the constructor's caller, which holds the same list, so queued inserts are
		/// visible there without any further call.
		/// </summary>
		private List<ContentProviderOperation> _operations;

		/// <summary>
		/// CreateEvent appends here in the same step as it appends to _operations, so the entries
		/// it adds stay paired by position.
		/// </summary>
		private List<CalendarEvent> _eventsToCommit;

		public string CalendarId { get; private set; }
		public string CalendarName { get; private set; }
		public string DisplayName { get; private set; }

		public Calendar(string id, string name, string displayName, Activity activity, List<ContentProviderOperation> op, List<CalendarEvent> events)
		{
			this.CalendarId = id;
			this.CalendarName = name;
			this.DisplayName = displayName;

			this._activity = activity;
			this._operations = op;
			this._eventsToCommit = events;
		}


		public IEnumerable<ICalendarEvent> GetItems(DateTime start, DateTime end)
		{
			var eventsList = new List<CalendarEvent>();

			var projectionEvents = new[] { "_id", "title", "dtstart", "dtend", "allDay", "description" };

			// Milliseconds since the Unix epoch in UTC, the unit the provider stores in dtstart
			// and dtend; a start of one day past the epoch in UTC gives 86400000.
			double intStartTime = (start.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
			double longEndTime = (end.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

			// Both bounds are strict: an event starting exactly at start, or running past end, is
			// left out. Invariant formatting keeps '.' as the decimal separator whatever the
			// device culture.
			string selectionEvents = "calendar_id=? and " + CalendarContract.Events.InterfaceConsts.Dtstart + ">" + intStartTime.ToString(CultureInfo.InvariantCulture) +
									" and " + CalendarContract.Events.InterfaceConsts.Dtend + "<" + longEndTime.ToString(CultureInfo.InvariantCulture);

				using (var eventCursor = this._activity.ContentResolver.Query(ContentUri.EventContentUri, projectionEvents, selectionEvents, new string[] { CalendarId }, null))
				{
					if (eventCursor != null)
					{
						while (eventCursor.MoveToNext())
						{
							// Column indexes follow projectionEvents: 0 id, 1 title, 2 dtstart, 3
							// dtend, 4 allDay, 5 description.
							DateTime startTime = DateTimeExtension.DateFromMilliseconds(eventCursor.GetDouble(2));
							DateTime endTime = DateTimeExtension.DateFromMilliseconds(eventCursor.GetDouble(3));

							// All-day rows are cut to whole dates; if start and end land on the
							// same date the end moves to the next midnight, so 10:00 to 18:00 on
							// one day becomes midnight to the following midnight.
							if (eventCursor.GetInt(4) == 1)
							{
								startTime = new DateTime(startTime.Year, startTime.Month, startTime.Day);
								endTime = new DateTime(endTime.Year, endTime.Month, endTime.Day);
								if (endTime.Equals(startTime))
								{
									endTime = endTime.AddDays(1);
								}
							}
							CalendarEvent calEvent = new CalendarEvent(eventCursor.GetString(0), eventCursor.GetString(1), startTime, endTime, eventCursor.GetString(5));

							eventsList.Add(calEvent);
						}

						// Closed here, inside the loop's null check, before the list is returned.
						eventCursor.Close();
					}
					return eventsList;
				}
		}


		public ICalendarEvent CreateEvent(string title, DateTime start, DateTime end, string url)
		{
			return CreateEvent(title, start, end, url, null);
		}
		public ICalendarEvent CreateEvent(string title, DateTime start, DateTime end, string url, string description)
		{
			using (ContentValues eventValue = new ContentValues())
			{
				String syncId = Guid.NewGuid().ToString();
				eventValue.Put("calendar_id", CalendarId);
				eventValue.Put("title", title);

				// Only hours and minutes are tested, so a start and end both at midnight mark the
				// event all-day; any other time leaves allDay unset.
				if (start.Hour == 0 && start.Minute == 0 && end.Hour == 0 && end.Minute == 0)
					eventValue.Put("allDay", true);


				eventValue.Put("dtstart", DateTimeExtension.MillisecondsFromDateTime(start));
				eventValue.Put("dtend", DateTimeExtension.MillisecondsFromDateTime(end));
				eventValue.Put("hasAlarm", 1);
				// The generated GUID is stored as original_sync_id.
				eventValue.Put("original_sync_id", syncId);
				// The event is tagged with the device's local time zone id.
				eventValue.Put("eventTimezone", TimeZoneInfo.Local.Id);

				if (!string.IsNullOrEmpty(description))
					eventValue.Put("description", description);

				using (ContentProviderOperation.Builder opBuildEvent = ContentProviderOperation.NewInsert(ContentUri.EventContentUri).WithValues(eventValue))
				{
					ContentProviderOperation opEvents = opBuildEvent.Build();
					_operations.Add(opEvents);
					// The row has no provider id yet, so the event starts with an empty ItemId
					// until SetCommitId supplies one.
					CalendarEvent evnet = new CalendarEvent(string.Empty, title, start, end, description);
					_eventsToCommit.Add(evnet);
					return evnet;
				}
			}
		}

		/// <summary>
		/// True only when exactly one row was deleted; the calendar_id clause means an id from
		/// another calendar deletes nothing and yields false.
		/// </summary>
		public bool RemoveEvent(string itemID)
		{
			return this._activity.ContentResolver.Delete(ContentUri.EventContentUri,
							 "calendar_id=? and _id=?",
							 new string[] { CalendarId, itemID }) == 1;
		}
	}

	/// <summary>
	/// Immutable once built, except ItemId, which SetCommitId can replace after a batch is applied.
	/// </summary>
	public class CalendarEvent : ICalendarEvent
	{
		public string Title { get; private set; }
		public DateTime Start { get; private set; }
		public DateTime End { get; private set; }
		public string ItemId { get; private set; }
		public string Description { get; private set; }

		public CalendarEvent(string id, string title, DateTime dtStart, DateTime dtEnd, string description)
		{
			this.ItemId = id;
			this.Title = title;
			this.Start = dtStart;
			this.End = dtEnd;
			this.Description = description;
		}

		public void SetCommitId(string id)
		{
			this.ItemId = id;
		}
	}
}
