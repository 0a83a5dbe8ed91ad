/*
 * Reads reminder definitions from a line-based text configuration and turns each one into FetchXml
 * queries for upcoming reminders or calendar entries. The configuration comes from the external UI
 * configuration when one is set. Otherwise a built-in default is used, and an empty list results
 * when task reminders are turned off. Both loaders parse the same record layout: optional id and
 * integration lines, then entity, start-date, end-date and description fields, then a fetch query.
 * Records whose entity is not enabled in metadata are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MobileCrm;
using MobileCrm.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
	class Reminder
	{
        /// <summary>
        /// Values for Integration. Version 1 files have no integration line, so their reminders
        /// keep the default 0, IntegrationReminder.
        /// </summary>
        public const int IntegrationReminder = 0;
        public const int IntegrationCalendarExport = 1;
        public const int IntegrationCalendarSync = 2;

		/// <summary>
		/// Instances are created only by LoadReminders.
		/// </summary>
		private Reminder()
		{
		}

		/// <summary>
		/// Reads only the entity name of each record and skips the other lines. It must stay in
		/// step with the record layout that LoadReminders parses.
		/// </summary>
		public static IList<string> LoadReminderNames()
		{
            List<string> names = new List<string>();
            using (TextReader reader = OpenConfiguration())
            {
                int version = ViewParser.TryParseVersion(reader.ReadLine());
                if (version != 1 && version != 2 && version != 3)
                    throw new InvalidOperationException("Invalid Reminders file format " + version);
                String sLine;
                while ((sLine = reader.ReadLine()) != null)
                {
                    // In version 3 the loop's first line is the id, so these two reads land on the
                    // integration line and then the entity name.
                    if (version >= 3)
                        sLine = reader.ReadLine(); //id

                    if (version >= 2)
                        sLine = reader.ReadLine(); //integration

                    if (Metadata.IsEntityEnabled(sLine))
                        names.Add(sLine);

                    reader.ReadLine(); //StartDateField
                    reader.ReadLine(); //EndDateField
                    reader.ReadLine(); //DescriptionField
                    reader.ReadLine(); //FetchQuery
                }
            }
            return names;
		}

        /// <summary>
        /// Version 1 layout with two records, appointments and tasks, each filtered to the current
        /// user.
        /// </summary>
        const string DefaultReminderConfig =
@"V1
appointment
scheduledstart
scheduledend
description
<fetch><entity name='appointment'><filter><condition attribute='statecode' operator='eq' value='3'/><condition attribute='ownerid' operator='eq-userid'/></filter></entity></fetch>
task
scheduledstart
scheduledend
description
<fetch><entity name='task'><filter><condition attribute='statecode' operator='eq' value='0'/><condition attribute='ownerid' operator='eq-userid'/></filter></entity></fetch>
";

        static TextReader OpenConfiguration()
        {
            // A bare version header parses as a valid file with no records, so both loaders return
            // empty lists.
            if (!AppSettings.Instance.HasTaskReminder)
                return new StringReader("V1"); //v1 with no items
            Configuration conf = Configuration.Instance;
            if (!string.IsNullOrEmpty(conf.ExternalConfiguration))
            {
                // If no UI configuration stream comes back, the method falls through to the
                // built-in default.
                StreamReader reader = conf.OpenUIConfig(null, "Controllers\\ReminderCollection", true);
                if (reader != null)
                    return reader;
            }
            return new StringReader(DefaultReminderConfig);
        }

        public static List<Reminder> LoadReminders()
		{
            List<Reminder> reminders = new List<Reminder>();
            using (TextReader reader = OpenConfiguration())
            {
                int version = ViewParser.TryParseVersion(reader.ReadLine());
                if (version != 1 && version != 2 && version != 3)
                    throw new InvalidOperationException("Invalid Reminders file format " + version);
                String sLine;
                while ((sLine = reader.ReadLine()) != null)
                {
                    Reminder reminder = new Reminder();
                    if (version >= 3)
                    {
                        // In version 3 the first line of a record is its id.
                        reminder.id = sLine;
                        sLine = reader.ReadLine();
                    }
						
                    if (version >= 2)
                    {
                        // int.Parse throws a FormatException when the integration line is not a
                        // number.
                        reminder.integration = int.Parse(sLine);
                        sLine = reader.ReadLine();
                    }

                    // With no id line (versions 1 and 2), the id becomes the entity name. The
                    // entity name is assigned on every record, whatever the version.
                    if (string.IsNullOrEmpty(reminder.id))
                        reminder.id = sLine;
                            reminder.entityName = sLine;
							reminder.startDateField = reader.ReadLine();
							reminder.endDateField = reader.ReadLine();
							reminder.descriptionField = reader.ReadLine();
							reminder.fetchQuery = reader.ReadLine();

                    if (Metadata.IsEntityEnabled(reminder.entityName))
                        reminders.Add(reminder);
				}
			}
            return reminders;
        }

        public string Id { get { return id; } }
        public string EntityName { get { return entityName; } }
        public string StartDateField { get { return startDateField; } }
        public string EndDateField { get { return endDateField; } }
        public string DescriptionField { get { return descriptionField; } }
		public string FetchQuery
        {
            get { return fetchQuery; }
            set { fetchQuery = value; }
        }
        public int Integration
        {
            get { return integration; }
            set { integration = value; }
        }

        /// <summary>
        /// Looks for records in the next week, 168 hours. It filters on the end date when one is
        /// configured and on the start date otherwise, and returns at most 10 rows.
        /// </summary>
        public Fetch MakeReminderFetch()
        {
            Fetch fetch;
            // A configured fetch query is the base, so its own filters stay in place and the date
            // conditions are added to them.
            if (!string.IsNullOrEmpty(fetchQuery))
                fetch = Fetch.Deserialize(fetchQuery);
            else 
                fetch = new Fetch(entityName);
            fetch.Entity.AddAttributes();
            string filterDateField = startDateField;
            if (!string.IsNullOrEmpty(endDateField))
                filterDateField = endDateField;
            fetch.Entity.Filter.Where(filterDateField, "not-null", null);
            fetch.Entity.Filter.Where(filterDateField, "next-x-hours", 7 * 24); //Next Week 168 hours
            fetch.Entity.OrderBy(startDateField, false);
            fetch.Count = "10";
            return fetch;
        }

        public Fetch MakeCalendarFetch()
        {
            Fetch fetch;
            if (!string.IsNullOrEmpty(fetchQuery))
                fetch = Fetch.Deserialize(fetchQuery);
            else 
                fetch = new Fetch(entityName);
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where(startDateField, "not-null", null);

            DateTime today = DateTime.Today.ToUniversalTime();
            // First day of the current month plus two months. On 15 March this is 1 May, so the
            // window covers the rest of March and all of April.
            DateTime monthStart = new DateTime(today.Year, today.Month, 1).AddMonths(2).ToUniversalTime();
            string filterDateField = startDateField;
            if (!string.IsNullOrEmpty(endDateField))
                filterDateField = endDateField;
            // The lower bound is on the end date when one is configured, so items that started
            // before today but are still running are kept.
            fetch.Entity.Filter.Where(filterDateField, "gt", today);
            fetch.Entity.Filter.Where(startDateField, "lt", monthStart);
            fetch.Entity.OrderBy(startDateField, false);
            // Returns at most 200 calendar rows.
            fetch.Count = "200";
            return fetch;
        }

        private string id, entityName, startDateField, endDateField, descriptionField, fetchQuery;
        private int integration;
    }
}
