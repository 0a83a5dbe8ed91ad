/*
 * Reads reminder definitions from a line-based configuration and turns each into FetchXml queries
 * for alerts or calendar events. OpenConfiguration picks the source: a bare header when task
 * reminders are off, an external UI config file when one opens, or the built-in default.
 * LoadReminderNames and LoadReminders walk the same record layout, the first keeping only enabled
 * entity names, the second building full Reminder objects that then add their own date filters,
 * sort and row cap.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;

namespace MobileCrm.Controllers
{
	class Reminder
	{
		/// <summary>
		/// Version 1 layout, per record: entity name, start field, end field, description field and
		/// a one-line fetch filtering on state and the current user as owner.
		/// </summary>
		const string DefaultReminderConfig =
			"V1\r\n" +
			"appointment\r\n" +
			"scheduledstart\r\n" +
			"scheduledend\r\n" +
			"description\r\n" +
			"<fetch><entity name='appointment'><filter><condition attribute='statecode' operator='eq' value='3'/><condition attribute='ownerid' operator='eq-userid'/></filter></entity></fetch>\r\n" +
			"task\r\n" +
			"scheduledstart\r\n" +
			"scheduledend\r\n" +
			"description\r\n" +
			"<fetch><entity name='task'><filter><condition attribute='statecode' operator='eq' value='0'/><condition attribute='ownerid' operator='eq-userid'/></filter></entity></fetch>\r\n";
		
		public const int IntegrationReminder = 0;
		public const int IntegrationCalendarExport = 1;
        public const int IntegrationCalendarSync = 2;

		private Reminder() { }

        
		public static IList<string> LoadReminderNames()
		{
			List<string> entityNames = new List<string>();
			using (TextReader tr = OpenConfiguration())
			{
				// Formats 1 to 3 are accepted; version 2 puts an integration line before the
				// entity name and version 3 puts an id line before that.
				int version = ViewParser.TryParseVersion(tr.ReadLine());
				if (version < 1 || version > 3)
					throw new InvalidOperationException("Invalid Reminders file format " + version);

				string entityName;
				while ((entityName = tr.ReadLine()) != null)
				{
                    // The loop's first read is the id in version 3 and the integration value in
                    // version 2, so these extra reads advance to the entity name.
                    if (version >= 3)
                        entityName = tr.ReadLine();
                    if (version >= 2)
                        entityName = tr.ReadLine();

					if (Metadata.IsEntityEnabled(entityName))
						entityNames.Add(entityName);

					// Skips the start, end, description and fetch lines so the next loop read
					// lands on the next record.
					tr.ReadLine();
					tr.ReadLine();
					tr.ReadLine();
					tr.ReadLine();
				}
			}
			return entityNames;
		}

		static TextReader OpenConfiguration()
		{
			// A lone header passes the version check but holds no records, so both loaders return
			// empty lists.
			if (!AppSettings.Instance.HasTaskReminder)
				return new StringReader("V1");

			var config = Configuration.Instance;
			if (!string.IsNullOrEmpty(config.ExternalConfiguration))
			{
				StreamReader sr = config.OpenUIConfig(null, "Controllers\\ReminderCollection", true);
				if (sr != null)
					return sr;
			}
			return new StringReader(DefaultReminderConfig);
		}

		public static List<Reminder> LoadReminders()
		{
			List<Reminder> reminders = new List<Reminder>();
			using (TextReader writer = OpenConfiguration())
			{
				int version = ViewParser.TryParseVersion(writer.ReadLine());
				if (version < 1 || version > 3)
					throw new InvalidOperationException("Invalid Reminders file format " + version);

				string entityName;
				while ((entityName = writer.ReadLine()) != null)
				{
					Reminder currentReminder = new Reminder();
                    if (version >= 3)
                    {
                        currentReminder.Id = entityName;
                        entityName = writer.ReadLine();
                    }
					if (version >= 2)
					{
						currentReminder.Integration = int.Parse(entityName);
						entityName = writer.ReadLine();
					}
                    // Before version 3 the id falls back to the entity name, e.g. a version 2 task
                    // record gets the id task.
                    if (string.IsNullOrEmpty(currentReminder.Id))
                        currentReminder.Id = entityName;

					currentReminder.EntityName = entityName;
					currentReminder.StartDateField = writer.ReadLine();
					currentReminder.EndDateField = writer.ReadLine();
					currentReminder.DescriptionField = writer.ReadLine();
					currentReminder.FetchQuery = writer.ReadLine();

					if (Metadata.IsEntityEnabled(currentReminder.EntityName))
						reminders.Add(currentReminder);

				}
			}
			return reminders;
		}

		public Fetch MakeReminderFetch()
		{
			Fetch fetch;
			if (!string.IsNullOrEmpty(FetchQuery))
				fetch = Fetch.Deserialize(this.FetchQuery);
			else
				fetch = new Fetch(this.EntityName);

			fetch.Entity.AddAttributes();

			// Filters on the end field when one is configured, else on the start field, keeping
			// rows due within the next 168 hours; the result is capped at 10 rows.
			string dateField = StartDateField;
			if (!string.IsNullOrEmpty(EndDateField))
				dateField = EndDateField;

			fetch.Entity.Filter.Where(dateField, "not-null", null);
			fetch.Entity.Filter.Where(dateField, "next-x-hours", 168 /* 7 days*/);

			fetch.Entity.OrderBy(StartDateField, false);
			fetch.Count = "10";
			return fetch;
		}

		public Fetch MakeCalendarFetch()
		{
			Fetch fetch;
			if (!string.IsNullOrEmpty(FetchQuery))
				fetch = Fetch.Deserialize(this.FetchQuery);
			else
				fetch = new Fetch(this.EntityName);

			fetch.Entity.AddAttributes();

			fetch.Entity.Filter.Where(StartDateField, "not-null", null);

			DateTime today = DateTime.Today.ToUniversalTime();
			// Window end is the first of the month two months on: on 15 March it becomes 1 May,
			// covering the rest of this month and all of the next.
			DateTime end = new DateTime(today.Year, today.Month, 1).AddMonths(2).ToUniversalTime();

			string dateField = StartDateField;
			if (!string.IsNullOrEmpty(EndDateField))
				dateField = EndDateField;

			// Rows must end after today (or start after it when no end field is set) and start
			// before the window end, so items already running are kept.
			fetch.Entity.Filter.Where(dateField, "gt", today);
			fetch.Entity.Filter.Where(StartDateField, "lt", end);

			fetch.Entity.OrderBy(StartDateField, false);
			fetch.Count = "200";
			return fetch;
		}

		public string Id { get; private set; }
		public string EntityName { get; private set; }
		public string StartDateField { get; private set; }
		public string EndDateField { get; private set; }
		public string DescriptionField { get; private set; }
		public string FetchQuery { get; set; }
		public int Integration { get; set; }
	}
}
