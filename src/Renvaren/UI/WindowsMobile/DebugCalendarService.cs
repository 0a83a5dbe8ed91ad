/*
 * Keeps calendars and their events in memory and stores them in a semicolon-separated text file.
 * The file sits under the application data folder, in the subfolder named after -r on the command
 * line, or MobileCRM by default. The constructor loads that file; if it is missing, it seeds one
 * calendar with ten events and writes the file. The nested DebugCalendar objects read and change
 * the service's event list directly. The service's own create, remove and move methods call
 * Commit, which rewrites the whole file each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;
using System.IO;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	class DebugCalendarService : ICalendarService, IDisposable
	{
		string FilePath;

		/// <summary>
		/// One flat list holds the events of every calendar; each event points to its calendar, and
		/// Commit and GetItems filter by that reference.
		/// </summary>
		List<DebugCalendar> m_calendars;
		List<DebugEvent> m_events;

		public DebugCalendarService()
		{
			string DBPath = "MobileCRM";
			string[] args = Environment.GetCommandLineArgs();

			// The argument after -r names the data subfolder; without the switch the default
			// stays.
			int index = args.IndexOf(delegate(string s) { return s == "-r"; });
			if (index >= 0)
			{
				DBPath = args[index + 1];
			}
			m_calendars = new List<DebugCalendar>();
			m_events = new List<DebugEvent>();

			FilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DBPath), "DebugCalendar.cal");
			if (File.Exists(FilePath))
			{
				DebugCalendar cal = null;
				using (StreamReader reader = new StreamReader(FilePath))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						// An empty line returns from the constructor, so no lines after it are
						// read.
						if (string.IsNullOrEmpty(line))
							return;
						// A line starting with ! opens a calendar as !id;name. Each following line
						// up to the next ! is an event of that calendar, and event lines before
						// any calendar line are skipped.
						if (line[0] == '!')
						{
							string[] spl = line.Substring(1).Split(';');
							cal = new DebugCalendar(this, spl[0], spl[1]);
							m_calendars.Add(cal);
						}
						else
						{
							if (cal != null)
							{
								string[] spl = line.Split(';');
								int n = spl.Length;
								// Event lines are id;title;start;end;url, and only the first field
								// and the last three are fixed. A title containing semicolons is
								// rebuilt by joining the middle fields: for id;a;b;S;E;U, n is 6
								// and the title is the 2 fields from index 1, a;b.
								DebugEvent evt = new DebugEvent(cal, spl[0], string.Join(";", spl, 1, n - 4), DateTime.Parse(spl[n - 3]), DateTime.Parse(spl[n - 2]), spl[n - 1]);
								m_events.Add(evt);
							}
						}
					}
				}
			}
			else
			{
				DebugCalendar cal = new DebugCalendar(this, Guid.NewGuid().ToString(), "Private Test");
				m_calendars.Add(cal);
				// Ten one-hour events starting today at 08:00 through 17:00.
				for (int i = 0; i < 10; i++)
				{
					DateTime start = DateTime.Today.AddHours(8+i);
					cal.CreateEvent("Hello World " + i, start, start.AddHours(1), "http://www.sample-site.example");
				}
				// CreateEvent only adds to the list, so the seeded data reaches disk only through
				// this call.
				Commit();
			}
		}

		#region ICalendarService Members

		public ICalendarEvent GetEvent(string eventId)
		{
			return m_events.FirstOrDefault(delegate(DebugEvent x) { return x.ItemId == eventId; });
		}

		public ICalendar GetCalendar(string calendarId)
		{
			return m_calendars.FirstOrDefault(delegate(DebugCalendar x) { return x.CalendarId == calendarId; });
		}

		public IEnumerable<ICalendar> GetCalendars()
		{
			return m_calendars.Cast<ICalendar>();
		}

		public ICalendar CreateCalendar(string calendarName)
		{
			DebugCalendar cal = new DebugCalendar(this, Guid.NewGuid().ToString(), calendarName);
			m_calendars.Add(cal);
			Commit();
			return cal;
		}

		/// <summary>
		/// Events of the calendar go first, then the calendar. The file is rewritten even when
		/// nothing matched, and the result is true only if a calendar with that id existed.
		/// </summary>
		public bool RemoveCalendar(string calendarID)
		{
			m_events.RemoveAll(delegate(DebugEvent x) { return x.Calendar.CalendarId == calendarID; });
			bool bRes = (m_calendars.RemoveAll(delegate(DebugCalendar x) { return x.CalendarId == calendarID; }) > 0);
			Commit();
			return bRes;
		}

		/// <summary>
		/// Writes every calendar followed by its events, in list order. Dates use the round-trip o
		/// format so DateTime.Parse in the constructor reads them back. Events are matched to
		/// calendars by reference, so an event whose calendar is not in m_calendars is not written.
		/// </summary>
		public void Commit()
		{
			using (StreamWriter writer = new StreamWriter(FilePath))
			{
				foreach (DebugCalendar cal in m_calendars)
				{
					writer.Write('!');
					writer.Write(cal.CalendarId);
					writer.Write(';');
					writer.WriteLine(cal.CalendarName);
					foreach (DebugEvent evt in m_events.Where(delegate(DebugEvent x) { return x.Calendar == cal; }))
					{
						writer.Write(evt.ItemId);
						writer.Write(';');
						writer.Write(evt.Title);
						writer.Write(';');
						writer.Write(evt.Start.ToString("o"));
						writer.Write(';');
						writer.Write(evt.End.ToString("o"));
						writer.Write(';');
						writer.WriteLine(evt.Url);
					}
				}
			}
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion

		#region ICalendarService Members


        /// <summary>
        /// No dialog is shown; the callback runs at once.
        /// </summary>
        public void ShowEventDialog(string eventId, Action refreshCallBack)
		{
            refreshCallBack();
		}

		/// <summary>
		/// An unknown id changes nothing and does not rewrite the file.
		/// </summary>
		public void MoveEvent(string eventId, DateTime startDate, DateTime endDate)
		{
			DebugEvent evt = m_events.FirstOrDefault(delegate(DebugEvent e) { return e.ItemId == eventId; });
			if (evt != null)
			{
				evt.Move(startDate, endDate);
				Commit();
			}
		}

        public void ShowNewEventDialog(string title, DateTime start, DateTime end, string url, Action refreshCallBack)
		{
		}

		#endregion

		public class DebugCalendar : ICalendar
		{
            DebugCalendarService m_service;

			public DebugCalendar(DebugCalendarService service, string calendarId, string calendarName)
			{
				m_service = service;
				CalendarId = calendarId;
				CalendarName = calendarName;
			}

			#region ICalendar Members

			public string CalendarId
            {
                get;
                private set;
			}

			public string CalendarName
            {
                get;
                private set;
			}

			public IEnumerable<ICalendarEvent> GetItems(DateTime start, DateTime end)
			{
				// Overlap test: an event from 9:00 to 10:00 is returned for 8:00 to 9:00, since it
				// may start at the range end. It is not returned for 10:00 to 11:00, because its
				// end must lie strictly after the range start.
				return m_service.m_events.Where(delegate(DebugEvent e) { return e.Calendar == this && e.Start <= end && e.End > start; }).Cast<ICalendarEvent>();
			}

			/// <summary>
			/// Adds to the service's shared list without Commit, so the event reaches disk only if
			/// a later Commit runs.
			/// </summary>
			public ICalendarEvent CreateEvent(string title, DateTime start, DateTime end, string url)
			{
				DebugEvent evt = new DebugEvent(this, Guid.NewGuid().ToString(), title, start, end, url);
				m_service.m_events.Add(evt);
				return evt;
            }

            public ICalendarEvent CreateEvent(string title, DateTime start, DateTime end, string url, string description)
            {
                return null;
            }

			/// <summary>
			/// True when an event of this calendar had the id; the file is not rewritten here.
			/// </summary>
			public bool RemoveEvent(string itemID)
			{
                return m_service.m_events.RemoveAll(delegate(DebugEvent x)
                {
                    return x.Calendar == this && x.ItemId == itemID;
                }) > 0;
			}
			#endregion
		}

		public class DebugEvent : ICalendarEvent
		{
			public DebugEvent(ICalendar calendar, string id, string title, DateTime start, DateTime end, string url)
			{
				Calendar = calendar;
				ItemId = id;
				Title = title;
				Start = start;
				End = end;
				Url = url;
			}
            #region ICalendarEvent Members
          
			public ICalendar Calendar
            {
                get;
                private set;
			}

			public string Title
            {
                get;
                private set;
			}

			public DateTime Start
            {
                get;
                private set;
			}

			public DateTime End
            {
                get;
                private set;
			}

			public string ItemId
            {
                get;
                private set;
			}

			public string Url
            {
                get;
                private set;
			}

            public string Description
            {
                get;
                private set;
            }

            #endregion

			public void Move(DateTime startDate, DateTime endDate)
			{
				Start = startDate;
				End = endDate;
			}
		}
	}
}
