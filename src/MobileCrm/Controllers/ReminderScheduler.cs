/*
 * Keeps the platform calendar and reminder alerts in step with the CRM records chosen by the
 * reminder configuration. Schedule rebuilds both from scratch: it removes the stored calendar and
 * alerts, re-runs each reminder's fetch, creates fresh entries and records their ids in two
 * storage files. SyncChangedEventsFromCalendar goes the other way, copying edits on synced
 * calendar events back into their records. IgnoreSchedule and the cached active entity names are
 * static state shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;

using MobileCrm.Data;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
	class ReminderScheduler
	{
		/// <summary>
		/// Set while calendar edits are written back, so Schedule calls made during those saves
		/// return at once instead of rebuilding the calendar.
		/// </summary>
		static bool IgnoreSchedule;

		public static void CheckAndSchedule(EntityModifiedEventArgs args)
		{
			// Rebuilds only when the modified entity type is one that an enabled reminder covers.
			if (ActiveReminderNames.IndexOf(args.EntityName) >= 0)
			{
				Schedule();
			}
		}

		static IList<string> ActiveReminderNames
		{
			get {
				// Loaded on first use and kept until RefreshAndScheduleReminders reloads it.
				return (m_activeReminders ?? (m_activeReminders = Reminder.LoadReminderNames()));
			}
		}
		static IList<string> m_activeReminders;

		/// <summary>
		/// Refreshes the reminders and updates the notification service.
		/// </summary>
        public static void RefreshAndScheduleReminders()
        {
            m_activeReminders = Reminder.LoadReminderNames();
            Schedule();
        }

		#region Schedule Adapter

		public static void Schedule()
		{
			if (IgnoreSchedule)
				return;

			// The calendar pass runs first; its result tells the alert pass whether
			// calendar-integrated reminders are already covered and can be skipped.
			ReminderSchedule(CalendarSchedule());
		}

		const string RemindersFile = "Reminders.txt";
		const string CalendarFile = "CalendarReminders.txt";


		public static string LoadReminderCalendarId()
		{
			return LoadCalendarFile(null);
		}

		// the first line is version, second is calendar id
		static string LoadCalendarFile(List<string> items)
		{
			string calendarId = null;
			string fileName = CalendarFile;
			var config = Configuration.Instance;
			if (config.FileExists(fileName))
			{
				using (StreamReader reader = config.OpenStorageReader(fileName))
				{
					// Any first line other than V1 throws; the id is the second line, and later
					// lines go to items only when a list is passed.
					if (reader.ReadLine() != "V1")
						throw new Exception("Version of Calendar file is different.");

					calendarId = reader.ReadLine();
					if (items != null)
					{
						string line;
						while ((line = reader.ReadLine()) != null)
							items.Add(line);
					}
				}
			}
			return calendarId;
		}

		/// <summary>
		/// Returns false when there is nothing to do, no calendar service, or calendar creation
		/// fails; true once the calendar file has been saved or deleted.
		/// </summary>
		static bool CalendarSchedule()
		{
			bool hasReminders = (ActiveReminderNames.Count > 0);

			string calendarId = LoadCalendarFile(null);
			if (string.IsNullOrEmpty(calendarId) && !hasReminders)
				return false;

			ICalendarService calService = null;
			try
			{
				if (!string.IsNullOrEmpty(calendarId))
				{
					if (!CreateCalendarService(ref calService))
						return false;
					// The old calendar is deleted outright; every run recreates all events rather
					// than updating them.
					calService.RemoveCalendar(calendarId);
				}

				List<string> calendarList = new List<string>();
				if (hasReminders)
				{
					ICalendar calendar = null;

					List<Reminder> reminders = Reminder.LoadReminders();
					Dictionary<string, ICalendarEvent> guidToCalendarItem = new Dictionary<string, ICalendarEvent>();
					foreach (Reminder reminder in reminders)
					{
						if (reminder.Integration == Reminder.IntegrationReminder)
							continue;

						MobileCrm.Data.FetchXml.Fetch fetch = reminder.MakeCalendarFetch();
						foreach (DynamicEntity entity in DynamicRepository.ExecuteFetch(fetch, false))
						{
							// The calendar is created only when the first row comes back, so a run
							// with no matching rows leaves no calendar and an empty list.
							if (calendar == null)
							{
								if (!CreateCalendarService(ref calService))
									return false;
								calendar = calService.CreateCalendar("CRM Events");
								if (calendar == null)
									return false;
								calendarList.Add("V1");
								calendarList.Add(calendar.CalendarId);
							}

							DateTime start = entity.TryGetValue<DateTime>(reminder.StartDateField);
							if (start == DateTime.MinValue) start = DateTime.Now;
							DateTime? end =entity.TryGetValue<DateTime?>(reminder.EndDateField);

							string url = "mobilecrm://open?" + entity.EntityName + ";" + entity.Id.ToString();

							string description = entity.TryGetValue<string>(reminder.DescriptionField);

							ICalendarEvent calendarEvent =
								calendar.CreateEvent(entity.PrimaryName ?? "Untitled", start, end ?? start.AddMinutes(15), url, description);

							// Only sync reminders are tracked, keyed as record id;reminder
							// id;modified-on in round-trip format; with the event item id appended
							// after the trailing semicolon.
							if (calendarEvent != null && reminder.Integration == Reminder.IntegrationCalendarSync)
							{
								DateTime modifiedOn = entity.TryGetValue<DateTime>("modifiedon");
								string idString = entity.Id.ToString() + ";" + reminder.Id + ";" + modifiedOn.ToUniversalTime().ToString("O") + ";";
								guidToCalendarItem[idString] = calendarEvent;
							}
						}
					}

					if (calService != null)
					{
						// Commit also runs when only a removal happened, e.g. a stored calendar
						// but no matching rows.
						calService.Commit();
						foreach (KeyValuePair<string, ICalendarEvent> item in guidToCalendarItem)
						{
							string line = item.Key + item.Value.ItemId;
							calendarList.Add(line);
						}
					}
				}

				// An empty list deletes the calendar file, so a later sync or schedule starts with
				// no calendar id.
				Save(calendarList, CalendarFile);
			}
			finally
			{
				if (calService != null)
					calService.Dispose();
			}

			return true;
		}

		/// <summary>
		/// Passed by ref so the service is fetched once and reused by both the removal and the
		/// creation paths in CalendarSchedule.
		/// </summary>
		static bool CreateCalendarService(ref ICalendarService service)
		{
			if (service == null)
			{
				service = Platform.GetService<ICalendarService>();
				if (service == null)
					return false;       // no calendar service
			}
			return true;
		}

		// syncs data from Calendar. leaves still 2-way stored only in CRM, no extra fields added to CRM db.
		public static void SyncChangedEventsFromCalendar()
		{
			if (ActiveReminderNames.Count == 0) 
				return;

			List<string> calendarList = new List<string>();
			// The version and id lines are not added to calendarList; the id is returned instead.
			string calendarId = LoadCalendarFile(calendarList);
			if (calendarList.Count == 0)
				return;

			using (ICalendarService calService = Platform.GetService<ICalendarService>())
			{
				if (calService == null)
					return;

				List<Reminder> reminders = Reminder.LoadReminders();
				Dictionary<string, Reminder> idToReminder = new Dictionary<string, Reminder>();
				foreach (Reminder reminder in reminders)
				{
					if (reminder.Integration == Reminder.IntegrationCalendarSync)
						idToReminder[reminder.Id] = reminder;
				}

				if (idToReminder.Count == 0)
					return;

				// While set, any Schedule call returns at once; the finally block clears it even
				// if an update throws.
				IgnoreSchedule = true;
				try
				{
					char[] separator = new char[] { ';' };
					bool modified = false;
					for (int i = 0; i < calendarList.Count; i++)
					{
						// A stored line g;r;m;item splits into record id, reminder id, modified-on
						// and item id; the limit of four keeps any further semicolons inside the
						// item id.
						string[] parts = calendarList[i].Split(separator, 4);
						Reminder reminder;
						if (idToReminder.TryGetValue(parts[1], out reminder))
						{
							Guid recordId = new Guid(parts[0]);
							DateTime modifiedOn = DateTime.Parse(parts[2]);

							ICalendarEvent calendarEvent = calService.GetEvent(parts[3]);
							if (calendarEvent != null)
							{
								if (UpdateEntity(reminder, calendarEvent, recordId, ref modifiedOn))
								{
									// Stores the record's new modified-on so the next sync
									// compares against the value this update produced.
									parts[2] = modifiedOn.ToUniversalTime().ToString("O");
									calendarList[i] = string.Join(";", parts);

									modified = true;
								}
							}
						}
					}

					if (modified)
					{
						// The header and calendar id were stripped on load and must be restored
						// before saving.
						calendarList.Insert(0, "V1");
						calendarList.Insert(1, calendarId);
						Save(calendarList, CalendarFile);
					}
				}
				finally
				{
					IgnoreSchedule = false;
				}
			}
		}

		/// <summary>
		/// Copies an event's start, end, title and description onto the record only when the
		/// record's modifiedon is not later than the stored value, so CRM edits made since the
		/// event was written are kept. Returns whether any field changed and passes the saved
		/// modifiedon back through modDate.
		/// </summary>
		static bool UpdateEntity(Reminder r, ICalendarEvent calendarEvent, Guid id, ref DateTime modDate)
		{
			bool modified = false;

			DynamicEntity entity = DynamicRepository.GetInstance(r.EntityName, null, false).LoadInstanceById(id);
			if (entity != null && entity.TryGetValue<DateTime>("modifiedon") <= modDate)
			{		
				int ind;
				if(entity.TryGetPropertyIndex(r.StartDateField, out ind))
					entity[r.StartDateField] = calendarEvent.Start;
				if (entity.TryGetPropertyIndex(r.EndDateField, out ind))
					entity[r.EndDateField] = calendarEvent.End;
	
				if (entity.TryGetPropertyIndex(entity.Meta.PrimaryFieldName, out ind))
					entity[entity.Meta.PrimaryFieldName] = calendarEvent.Title;

				// Skipped when the description maps to the primary field, so the event title
				// written above is not overwritten.
				if (entity.Meta.PrimaryFieldName != r.DescriptionField && entity.TryGetPropertyIndex(r.DescriptionField, out ind))
					entity[r.DescriptionField] = calendarEvent.Description;

				modified = entity.IsDirty;
				entity.Save(true);
				modDate = entity.TryGetValue<DateTime>("modifiedon");
			}
			return modified;
		}
		#endregion


		#region Allert Adapter

		/// <summary>
		/// Rebuilds alerts from scratch: every id in the reminders file is removed from the
		/// service, then alerts are added for rows due in the next week and their ids saved. When
		/// the calendar pass succeeded, only reminders with the reminder integration are alerted
		/// here.
		/// </summary>
		static void ReminderSchedule(bool hasCalendarIntegration)
		{
			bool hasReminders = (ActiveReminderNames.Count > 0);
			List<string> existingReminders = Load(RemindersFile);
			if (existingReminders.Count == 0 && !hasReminders)
				return;

			IReminderService reminderService = Platform.GetService<IReminderService>();
			if (reminderService == null)
				return;

			foreach (string guid in existingReminders)
				reminderService.Remove(guid);
			existingReminders.Clear();

			if (hasReminders)
			{
				List<Reminder> reminders = Reminder.LoadReminders();
				foreach (Reminder reminder in reminders)
				{
					if (hasCalendarIntegration && reminder.Integration != Reminder.IntegrationReminder)
						continue;

					MobileCrm.Data.FetchXml.Fetch fetch = reminder.MakeReminderFetch();
					foreach (DynamicEntity entity in DynamicRepository.ExecuteFetch(fetch, false))
					{
						string guid = entity.Id.ToString();

						string url = "reminder=" + entity.EntityName + ";" + guid;
						existingReminders.Add(guid);

						DateTime? start = entity.TryGetValue<DateTime?>(reminder.StartDateField);
						DateTime? end = entity.TryGetValue<DateTime?>(reminder.EndDateField);

						string description = string.Empty;
						if (!string.IsNullOrEmpty(reminder.DescriptionField))
							description = (string)entity[reminder.DescriptionField] ?? string.Empty;

						if (start != null || end != null)
						{
							// A row with only an end date is alerted at that end, lasting 15
							// minutes.
							if (start == null && end != null)
							{
								start = end;
								end = null;
							}

							string title = entity.PrimaryName;
							if (string.IsNullOrEmpty(title))
								title = Localization.Get(entity.EntityName);

							reminderService.Add(guid, url, title, description, start.Value, end ?? start.Value.AddMinutes(15));
						}
					}
				}
			}
			Save(existingReminders, RemindersFile);
		}
		#endregion


		#region File Interface

		/// <summary>
		/// Loads the specified file
		/// </summary>
		/// <param name="file">The file to be loaded</param>
		/// <returns>The list of strings representing the lines in the specified file</returns>
		static List<string> Load(string file)
		{
			List<string> items = new List<string>();
			var config = Configuration.Instance;
			if (config.FileExists(file))
			{
				using (StreamReader reader = config.OpenStorageReader(file))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
						items.Add(line);
				}
			}
			return items;
		}

		/// <summary>
		/// Saves configuration to the specified file
		/// </summary>
		/// <param name="file">The file location to save the configuration to.</param>
		static void Save(List<string> list, string file)
		{
			var config = Configuration.Instance;
			// An empty list removes the file instead of writing an empty one, which Load then
			// reads as no entries.
			if (list.Count == 0)
			{
				if (config.FileExists(file))
					config.DeleteFile(file);
				return;
			}

			using (StreamWriter writer = config.OpenStorageWriter(file, false))
			{
				foreach (string item in list)
					writer.WriteLine(item);
			}
		}
		#endregion
	}
}
