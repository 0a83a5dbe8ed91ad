/*
 * Mirrors CRM records that match the active reminders into a device calendar and a reminder
 * service, and writes edits made to tracked calendar events back into those records. Schedule runs
 * the calendar pass first and hands its result to the reminder pass, so reminders the calendar
 * already covers are not also added as alarms. Each pass that gets its service removes what the
 * previous run created, using ids kept in two storage files, and then recreates everything. The
 * calendar file holds a "V1" header, the calendar id, and then one
 * "entityId;reminderId;modifiedOn;eventId" line per tracked event, which
 * SyncChangedEventsFromCalendar reads back. The cached reminder names and the IgnoreSchedule flag
 * are static state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Renvaren.UI;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
    internal class ReminderScheduler
    {
        // static so we do not have to pass it in every method
        private static IList<string> m_activeReminders;

        /// <summary>
        /// Holds one entity id per line, one line for each alarm added to the reminder service.
        /// </summary>
        private const string RemindersFile = "Reminders.txt";
        private const string CalendarFile = "CalendarReminders.txt";

        public ReminderScheduler()
        {
        }

        /// <summary>
        /// Reschedules only when the modified entity's name is in the active reminder list, so
        /// edits to other entities cost nothing.
        /// </summary>
        public static void CheckAndSchedule(EntityModifiedEventArgs args)
        {
            if (ActiveReminderNames.IndexOf(args.EntityName) >= 0)
            {
                Schedule();
            }
        }

        private static IList<string> ActiveReminderNames
        {
            get
            {
                return m_activeReminders ?? (m_activeReminders = Reminder.LoadReminderNames());
            }
        }

        public static void RefreshAndScheduleReminders()
        {
            // Reloads the names instead of using the cache, so reminders added or removed since
            // the first load are taken into account.
            m_activeReminders = Reminder.LoadReminderNames();
            Schedule();
        }

        // Schedules the reminders in the device calendar and in the reminder service, if they are available.
        public static void Schedule()
        {
            // Set while SyncChangedEventsFromCalendar saves entities, so any reschedule reached
            // during those saves returns at once.
            if (IgnoreSchedule)
                return;

            // Calendar first to update the references
            bool hasCalendarIntegration = CalendarSchedule();
            // true if the calendar service took care of the reminders that use calendar integration

            // Reminder service last
            ReminderSchedule(hasCalendarIntegration);
        }

        public static string LoadReminderCalendarId()
        {
            return LoadCalendarFile(null);
        }

        /// <summary>
        /// Returns null when the file does not exist. When items is given, every line after the
        /// header and calendar id is appended to it. A file whose first line is not "V1", including
        /// an empty file, throws.
        /// </summary>
        private static string LoadCalendarFile(List<string> items)
        {
            string calId = null;
            const string file = CalendarFile;
            var cfg = Configuration.Instance;

            if (cfg.FileExists(file))
            {
                using (var reader = cfg.OpenStorageReader(file))
                {
                    if (reader.ReadLine() != "V1")
                        throw new Exception("Version of Calendar file is different.");

                    calId = reader.ReadLine();

                    if (items != null)
                    {
                        string key;
                        while ((key = reader.ReadLine()) != null)
                        {
                            items.Add(key);
                        }
                    }
                }
            }

            return calId;
        }

        // Schedule period events in the device calendar, add a line in calendarfile with the calendar id and the event ids
        // Returns true if the calendar service handled the reminders that use calendar integration
        private static bool CalendarSchedule()
        {
            bool hasReminders = ActiveReminderNames.Count > 0;

            // previously created calendar where we created events
            string prevCalId = LoadCalendarFile(null);

            // With no previous calendar there is nothing to remove, so no reminders means nothing
            // to do. Returning false lets the reminder pass handle everything.
            if (string.IsNullOrEmpty(prevCalId) && !hasReminders)
            {
                // No reminders and no previous calendar to remove
                return false;
            }

            ICalendarService calService = null;
            try
            {
                if (!string.IsNullOrEmpty(prevCalId))
                {
                    // Without a calendar service the file is left as it is. Returning false makes
                    // the reminder pass schedule every reminder, including the calendar-integrated
                    // ones.
                    if (!CreateCalendarService(ref calService))
                        return false;

                    // Remove the calendar the file refers to
                    calService.RemoveCalendar(prevCalId);
                }

                // Starts empty, and the header is added only with the first event. If no record
                // matches, Save deletes the file instead of writing a header with no calendar.
                var items = new List<string>();

                if (hasReminders)
                {
                    ICalendar newCal = null;
                    List<Reminder> alerts = Reminder.LoadReminders();

                    var events = new Dictionary<string, ICalendarEvent>();

                    foreach (var r in alerts)
                    {
                        // Reminders with Integration 0 never get calendar events and are left to
                        // the reminder pass.
                        if (r.Integration == 0)
                            continue;

                        Fetch fetch = r.MakeCalendarFetch();

                        var dynEntities = DynamicRepository.ExecuteFetch(fetch, false);

                        foreach (var dynEnt in dynEntities)
                        {
                            // The calendar is created only when the first matching record is
                            // found, so no empty calendar is left on the device.
                            if (newCal == null)
                            {
                                if (calService == null && !CreateCalendarService(ref calService))
                                    return false;

                                newCal = calService.CreateCalendar("CRM Events");
                                // Returning false here makes the reminder pass schedule all
                                // reminders as alarms.
                                if (newCal == null)
                                    return false;

                                items.Add("V1"); // should contain version of this CalendarFile
                                items.Add(newCal.CalendarId);
                            }

                            DateTime? startValue = (DateTime?)dynEnt[r.StartDateField];
                            DateTime? end = (DateTime?)dynEnt[r.EndDateField];
                            // An end-only record is placed at its end date, as in the reminder path.
                            if (startValue == null && end == null)
                                continue;
                            // Example: start null and end 10:00 gives start 10:00 and end null, so
                            // the event below runs 10:00–10:15.
                            DateTime start = startValue ?? end.Value;
                            if (startValue == null)
                                end = null;
                            string guid = "mobilecrm://open?" + dynEnt.EntityName + ';' + dynEnt.Id;
                            // mobilecrm://open?lead;635c3160-9510-4f61-9a51-4e5e6adf1f20

                            var calEvent = newCal.CreateEvent(dynEnt.PrimaryName ?? "Untitled", start, end ?? start.AddMinutes(15), guid);
                            // Only Integration 2 events are recorded in the file, and only those
                            // can be synced back into their records.
                            if (calEvent != null && r.Integration == 2)
                            {
                                DateTime date = dynEnt.TryGetValue<DateTime>("modifiedon"); // is DateTime.MinValue for new items
                                string modDate = date.ToUniversalTime().ToString("O");
                                // The stored modifiedon is later compared by UpdateEntity to tell
                                // whether the record was edited after the event was made.
                                string key = dynEnt.Id + ";" + r.Id + ';' + modDate + ';';
                                events[key] = calEvent; // in DateTime "O" format = "yyyy-MM-ddTHH:mm:ss.fffffffzzz"
                            }
                        }
                    }

                    if (calService != null)
                    {
                        // Event ids are read from the events only after Commit. Each line gets its
                        // id appended after the key's trailing ';', giving the four-part line
                        // format.
                        calService.Commit(); // Calendar service is not the same instance as new calendar

                        foreach (var e4 in events)
                        {
                            string s1 = e4.Key + e4.Value.ItemId;
                            items.Add(s1);
                        }
                    }
                }

                // Rewrites the file with the new calendar id and events, or deletes it when items
                // is empty.
                Save(items, CalendarFile);
            }
            finally
            {
                if (calService != null)
                    calService.Dispose();
            }

            // Also returned when no records matched, because the calendar side was still handled.
            return true;
        }

        /// <summary>
        /// Reuses a service that already exists and asks the platform only when none does. Returns
        /// false if the platform has no calendar service.
        /// </summary>
        private static bool CreateCalendarService(ref ICalendarService service)
        {
            if (service == null)
            {
                service = Platform.GetService<ICalendarService>();
                if (service == null)
                    return false;
            }

            return true;
        }

        // Look in the calendarfile and compare with the calendar, if an item has changed make changes in corresponding entity
        public static void SyncChangedEventsFromCalendar()
        {
            if (ActiveReminderNames.Count == 0)
                return;

            var items = new List<string>();
            string prevCalId = LoadCalendarFile(items);

            // After LoadCalendarFile, items holds only the event lines, because the header and
            // calendar id are already consumed.
            if (items.Count == 0)
                return;

            using (var calService = Platform.GetService<ICalendarService>())
            {
                if (calService == null)
                    return;

                var alerts = Reminder.LoadReminders();
                var events = new Dictionary<string, Reminder>();

                foreach (var a in alerts)
                {
                    // Only Integration 2 reminders are synced back. They are keyed by reminder id
                    // to match the second field of each line.
                    if (a.Integration == 2)
                        events[a.Id] = a;
                }

                if (events.Count == 0)
                    return;

                IgnoreSchedule = true;
                try
                {
                    // Splitting into at most 4 parts keeps everything after the third ';' as the
                    // event id in v[3].
                    var sep = new[] { ';' };
                    bool changed = false;
                    for (int i = 0; i < items.Count; i++)
                    {
                        var s = items[i];
                        string[] v;
                        Reminder reminder;

                        // Lines whose reminder is no longer an Integration 2 reminder are kept
                        // unchanged in the file.
                        if ((v = s.Split(sep, 4)) != null && events.TryGetValue(v[1], out reminder))
                        {
                            Guid entId = new Guid(v[0]);
                            DateTime modDate = DateTime.Parse(v[2]);
                            var calEvent = calService.GetEvent(v[3]);

                            if (calEvent != null)
                            {
                                // On success UpdateEntity replaces modDate with the record's new
                                // modifiedon.
                                if (UpdateEntity(reminder, calEvent, entId, ref modDate))
                                {
                                    // Stores the refreshed timestamp, so on the next sync the
                                    // record is not treated as edited since the event was made.
                                    v[2] = modDate.ToUniversalTime().ToString("O");
                                    items[i] = string.Join(";", v);
                                    changed = true;
                                }
                            }
                        }
                    }
                    if (changed)
                    {
                        items.Insert(0, "V1"); // items[] loaded from the file so we insert the first two items at indexes 0 and 1 if there were any changes
                        items.Insert(1, prevCalId);
                        Save(items, CalendarFile);
                    }
                }
                finally
                {
                    // Cleared in finally, so a failure during sync does not leave scheduling
                    // switched off.
                    IgnoreSchedule = false;
                }
            }
        }

        /// <summary>
        /// Copies the event's start, end and title into the record only if the record's modifiedon
        /// is no later than the stored one. Example: stored 10:00 and record 10:00 means update;
        /// record 11:00 means an edit made in CRM wins, and nothing changes.
        /// </summary>
        private static bool UpdateEntity(Reminder r, ICalendarEvent calendarEvent, Guid id, ref DateTime modDate)
        {
            bool changed = false;

            var repo = DynamicRepository.GetInstance(r.EntityName);
            var ent = repo.LoadInstanceById(id);
            if (ent != null)
            {
                DateTime date = ent.TryGetValue<DateTime>("modifiedon");

                if (date <= modDate)
                {
                    ent[r.StartDateField] = calendarEvent.Start;
                    ent[r.EndDateField] = calendarEvent.End;
                    ent[ent.Meta.PrimaryFieldName] = calendarEvent.Title;

                    // Read before Save, so an event whose values match the record returns false
                    // and leaves its file line as it is.
                    changed = ent.IsDirty;
                    ent.Save(true);
                    // Reloaded after the save, so the caller can write the new timestamp to the
                    // file.
                    modDate = ent.TryGetValue<DateTime>("modifiedon");
                }
            }

            return changed;
        }

        // Schedule all period events as reminders, generate a Reminders.txt file with their ids
        private static void ReminderSchedule(bool hasCalendarIntegration)
        {
            // Any reminders that don't sync with a device calendar, should be scheduled as a reminder
            bool hasReminders = ActiveReminderNames.Count > 0;
            List<string> prevCalendarEvents = Load(RemindersFile);

            if (prevCalendarEvents.Count == 0 && !hasReminders)
                return;

            // Without a reminder service the file is kept, so the previous ids can still be
            // removed by a later run.
            var service = Platform.GetService<IReminderService>();
            if (service == null)
                return;

            // remove previous reminders
            foreach (var ev in prevCalendarEvents)
            {
                service.Remove(ev);
            }
            // The list is reused to collect the ids scheduled in this run.
            prevCalendarEvents.Clear();

            if (hasReminders)
            {
                var alerts = Reminder.LoadReminders();

                foreach (var r in alerts)
                {
                    // Calendar-integrated reminders are skipped only when the calendar pass
                    // reported that it handled them.
                    if (hasCalendarIntegration && r.Integration != 0)
                        continue;
                    
                    Fetch fetch = r.MakeReminderFetch();

                    var dynEntities = DynamicRepository.ExecuteFetch(fetch, false);

                    foreach (var dynEnt in dynEntities)
                    {
                        string guid = dynEnt.Id.ToString();
                        string url = "reminder=" + dynEnt.EntityName + ';' + guid;

                        // The id is recorded before the date check, so it is stored even when the
                        // record is skipped below.
                        prevCalendarEvents.Add(guid);

                        DateTime? start = dynEnt.TryGetValue<DateTime?>(r.StartDateField);
                        var end = (DateTime?) dynEnt[r.EndDateField];

                        string description = string.Empty;
                        if (!string.IsNullOrEmpty(r.DescriptionField))
                        {
                            description = (string) dynEnt[r.DescriptionField] ?? string.Empty;
                        }

                        // we can have start == null and end != null (but not start != null and end == null)
                        // if both start==null and end==null we should skip
                        if (start == null && end == null)
                            continue;
                        else if (start == null && end != null)
                        {
                            start = end;
                            end = null;
                        }
                        // With no end, the alarm is given a 15-minute span, as calendar events
                        // are.
                        service.Add(guid, url, dynEnt.PrimaryName, description, start.Value, end ?? start.Value.AddMinutes(15));
                    }
                }
            }

            // An empty list deletes the file, so a missing file means no alarms are outstanding.
            Save(prevCalendarEvents, RemindersFile);
        }

        /// <summary>
        /// Returns an empty list when the file does not exist, so callers treat that as nothing
        /// stored.
        /// </summary>
        private static List<string> Load(string file)
        {
            var list = new List<string>();
            var cfg = Configuration.Instance;

            if (cfg.FileExists(file))
            {
                using (var reader = cfg.OpenStorageReader(file))
                {
                    string key;
                    while ((key = reader.ReadLine()) != null)
                    {
                        list.Add(key);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// An empty list deletes the file instead of writing an empty one. Otherwise the file is
        /// overwritten, not appended to.
        /// </summary>
        private static void Save(List<string> list, string file)
        {
            var cfg = Configuration.Instance;

            if (list.Count == 0)
            {
                if (cfg.FileExists(file))
                    cfg.DeleteFile(file);
            }
            else
            {
                using (StreamWriter w = cfg.OpenStorageWriter(file, false))
                {
                    foreach (string s in list)
                    {
                        w.WriteLine(s);
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all calls because every member is static. Only SyncChangedEventsFromCalendar
        /// sets it.
        /// </summary>
        private static bool IgnoreSchedule = false;
    }
}
