/*
 * Mirrors the user's calendar into the local appointment table from Graph calendar-view delta
 * pages. FetchPageAsync turns each page into create or removal changes for the base class, which
 * stores single events and occurrences through CopyFields. Series masters go to renvaren_recurring
 * instead. After the delta sync, CreateRecurrenceInstances expands those masters into appointment
 * rows within a date window and refetches their exceptions. Appointments that also exist from
 * another source are matched by globalobjectid, reported as synchronized by the server, and
 * removed from the Exchange side in Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Graph;
using Microsoft.Graph.Me.Events.Item;
using Microsoft.Graph.Models;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Logging.Usage;
using Renvaren.Data;

using Event = Microsoft.Graph.Models.Event;
using Folder = MobileCrm.Data.Integration.Folder;

namespace MobileCrm.Data.Exchange
{
    /// <summary>
    /// Syncs the user's calendar view through Graph delta pages into the appointment table. Series
    /// masters go to renvaren_recurring when that table exists.
    /// </summary>
    class GraphCalendarService : GraphServiceBase<Event>
    {
        DynamicRepository m_recurringRepository;
        private bool HasOutlookFields;

        private GraphCalendarService(GraphApiSyncContext context) : base(context, 500)
        {
            SyncTitle = "Graph: Appointments";
            Meta = Metadata.Entities["appointment"];
            FolderClass = "IPF.Appointment";
            // Only when both Outlook matching columns exist in metadata is globalobjectid written
            // and the cross-source duplicate checks run.
            HasOutlookFields = Meta["globalobjectid"] != null && Meta["outlookownerapptid"] != null;

            // Without renvaren_recurring this stays null, and series masters are skipped.
            var recMeta = Metadata.TryGetEntity("renvaren_recurring");
            if (recMeta != null)
                m_recurringRepository = DynamicRepository.GetInstance(recMeta);
        }

        public static void Sync(GraphApiSyncContext context)
        {
            UsageLogger.LogFeature("GraphCalendarSync");

            var service = new GraphCalendarService(context);
            service.SyncInternal();

            // Expansion runs after SyncInternal, so it sees the masters stored by this run. It
            // runs only when a recurring table exists and DaysToExpand is positive.
            if (service.m_recurringRepository != null && context.DaysToExpand > 0)
                service.CreateRecurrenceInstances();
        }
        
        protected override async Task<DeltaPageResult<Event>> FetchPageAsync(GraphServiceClient client, Folder folder, string deltaLink, int pageSize)
        {
            BaseDeltaFunctionResponse response;
            List<Event> items;

            // No delta link means a first sync. The calendar view is requested from
            // GetCalendarViewStart to one year ahead, and the Prefer header caps the page size.
            if (string.IsNullOrEmpty(deltaLink))
            {
                var initial = await client.Me.Calendars[folder.Id].CalendarView.Delta.GetAsDeltaGetResponseAsync(config =>
                {
                    config.QueryParameters.StartDateTime = GetCalendarViewStart();
                    config.QueryParameters.EndDateTime = GetCalendarViewEnd();
                    config.Headers.Add("Prefer", "odata.maxpagesize=" + pageSize);
                });
                response = initial;
                items = initial.Value ?? new List<Event>();
            }
            else
            {
                // A stored link, whether a next-page link or a delta link, is a full URL. The
                // request builder is created from it directly and no query parameters are added.
                var builder = new Microsoft.Graph.Me.CalendarView.Delta.DeltaRequestBuilder(deltaLink, client.RequestAdapter);
                var subsequent = await builder.GetAsDeltaGetResponseAsync();
                response = subsequent;
                items = subsequent.Value ?? new List<Event>();
            }

            var changes = new List<GraphItemChange<Event>>();
            foreach (var e in items)
            {
                // Graph marks deleted events with an @removed annotation. Those become removal
                // changes carrying only the id; every other event is passed on as a Create change.
                var removed = e.AdditionalData?.ContainsKey("@removed") == true;
                changes.Add(removed 
                    ? new GraphItemChange<Event>(e.Id) 
                    : new GraphItemChange<Event>(e, GraphChangeType.Create));
            }

            // A next link means more pages remain. It is handed back as DeltaLink so the next call
            // continues paging, and the final page's delta link is kept for the next sync.
            var hasMore = response.OdataNextLink != null;
            var nextDelta = response.OdataDeltaLink ?? response.OdataNextLink;

            return new DeltaPageResult<Event> 
            { 
                Changes = changes, 
                DeltaLink = nextDelta, 
                HasMorePages = hasMore
            };
        }
        
        /// <summary>
        /// Returns the window start in round-trip ISO format: midnight UTC, CalendarDaysToSync days
        /// before today. For example, 30 gives today minus 30 days. A negative setting yields
        /// DateTime.MinValue, an unbounded past.
        /// </summary>
        private string GetCalendarViewStart()
        {
            DateTime start, start2;
            int daysToSync = m_context.CalendarDaysToSync;
            if (daysToSync >= 0)
            {
                start2 = DateTime.UtcNow;
                start = start2.Date.AddDays(-daysToSync);
            }
            else
            {
                start = DateTime.MinValue;
            }

            start2 = start;
            return start2.ToString("o");
        }

        /// <summary>
        /// The window always ends one year after today's UTC date, whatever the settings.
        /// </summary>
        private string GetCalendarViewEnd()
        {
            DateTime end, now = DateTime.UtcNow;
            end = now.Date.AddYears(1);
            return end.ToString("o");
        }

        /// <summary>
        /// Expands stored series masters into appointment rows for the window, and saves each
        /// master's next expansion date when it moves.
        /// </summary>
        private void CreateRecurrenceInstances()
        {
            IDatabase db = m_context.Database;
            GraphServiceClient graphClient = m_context.Client;
            DynamicRepository repository = DynamicRepository.GetInstance(Meta);

            DateTime dt = DateTime.UtcNow.Date;
            // The window starts CalendarDaysToSync days back, or DaysToExpand days back when that
            // setting is negative, and ends DaysToExpand days ahead. For example, 30 and 90 give
            // today-30 to today+90.
            DateTime expansionStartDate = dt.AddDays(m_context.CalendarDaysToSync < 0 ? -m_context.DaysToExpand : -m_context.CalendarDaysToSync);
            DateTime expansionEndDate = dt.AddDays(m_context.DaysToExpand);

            var masterLookup = m_recurringRepository.Fetch.Clone();
            // Only masters that have a recurrence pattern are expanded.
            masterLookup.Entity.Filter.Where("recurrencepatterntype", "not-null", null);
            // The inner join keeps only masters with a folder-item row and exposes that folder id
            // as renvaren_folderid.
            masterLookup.Entity.AddLink("renvaren_folderitem", "renvaren_itemid", "renvaren_recurringid", "inner").AddAttribute("renvaren_folderid", true).Alias = "renvaren_folderid";

            var masters = new DynamicRepository(masterLookup);
            foreach (DynamicEntity m in masters.Execute<DynamicEntity>())
            {
                IReference fld = m.TryGetValue<IReference>("renvaren_folderid");
                // A master without a folder association gets no instances, since each new instance
                // is linked to the master's folder.
                if (fld != null)
                {
                    ExchangeRecurrence recurrence = new ExchangeRecurrence(repository, m);
                    var oldDate = recurrence.NextExpansionInstanceDate;

                    foreach (var newInst in recurrence.ExpandNextInstances(expansionStartDate, expansionEndDate, m_context.MarkPastAppointmentAsCompleted))
                    {
                        // Each new instance is saved and then tied to the master's folder, so it
                        // is listed under the same folder as its master.
                        EmailService.SaveEntity(db, newInst);
                        CreateFolderItemAssociation(db, fld.Id, Meta.Name, newInst.Id);
                    }

                    // The master is written back only when expansion advanced its next expansion
                    // date, which avoids saving every master on every run. IsTracked is cleared
                    // before that save.
                    if (oldDate != recurrence.NextExpansionInstanceDate)
                    {
                        m.TrySetValue("nextexpansioninstancedate", recurrence.NextExpansionInstanceDate);
                        m.IsTracked = false;
                        EmailService.SaveEntity(db, m);
                    }

                    // Only exceptions that have a Graph item id and whose original start lies in
                    // the window are refetched. They are then stored through ProcessItems like
                    // ordinary created events.
                    List<string> exceptionIds = recurrence.Exceptions.Where(e => e.ItemId != null && expansionStartDate <= e.OriginalStart && e.OriginalStart <= expansionEndDate).Select(e => e.ItemId).ToList();
                    if (exceptionIds.Count > 0)
                    {
                        // Blocks on the async fetch because this method itself runs synchronously.
                        var fetchedEvents = FetchEventsByIdAsync(graphClient, exceptionIds).GetAwaiter().GetResult();
                        var changes = fetchedEvents.Select(e => new GraphItemChange<Event>(e, GraphChangeType.Create)).ToList();
                        ProcessItems(db, repository, fld.Id, changes, null, null);
                    }
                }
            }
        }

        private async Task<IEnumerable<Event>> FetchEventsByIdAsync(GraphServiceClient client, IEnumerable<string> ids)
        {
            // All ids are requested at once and null results are dropped. A failing request faults
            // Task.WhenAll, so its exception reaches the caller.
            var tasks = ids.Select(id => client.Me.Events[id].GetAsync());
            var results = await Task.WhenAll(tasks);
            return results.Where(e => e != null);
        }
        
        protected override void Cleanup(IDatabase db)
        {
            base.Cleanup(db);

            // Deletes Exchange-sourced appointments whose globalobjectid matches an appointment
            // from any other source. An event that exists both ways keeps only its non-Exchange
            // row. Both parameters are the Exchange source value.
            if (HasOutlookFields)
                db.ExecuteSingleNonQuery(@"
				DELETE FROM [appointment] WHERE [activityid] IN (
					SELECT [exchange].[activityid]
					FROM   [appointment] AS [exchange]
					INNER JOIN [appointment] AS [crm]
						ON  [exchange].[globalobjectid]      = [crm].[globalobjectid]
						AND [exchange].[renvaren_source]        = ?
						AND [crm].[renvaren_source]            != ?)",
                    (int)Source.Exchange, (int)Source.Exchange);
        }

        protected override bool IsSynchronizedByServer(IDatabase db, Event ev)
        {
            // Series masters are always handled here and are never treated as synchronized by the
            // server.
            if (ev.Type == EventType.SeriesMaster)
                return false;

            if (base.IsSynchronizedByServer(db, ev))
                return true;

            // Any other event counts as synchronized when a non-Exchange appointment already has
            // its ICalUId as globalobjectid, the same key Cleanup joins on.
            return HasOutlookFields && db.ExecuteSingleScalar("SELECT 1 FROM [appointment] WHERE [globalobjectid] = ? AND [renvaren_source] != ?", ev.ICalUId, (int)Source.Exchange) != null;
        }

        protected override void Delete(DynamicRepository repository, IDatabase database, string uniqueId)
        {
            // The series lookup and all deletes share one transaction, so a master and its
            // instances are removed together.
            using (ITransaction tr = database.BeginTransaction())
            {
                object recId = null;
                if (m_recurringRepository != null)
                    recId = database.ExecuteScalar("SELECT [renvaren_recurringid] FROM [renvaren_recurring] WHERE [renvaren_externalid] = ?", uniqueId);

                // An id not found in renvaren_recurring, or a missing recurring table, means a
                // single event, handled by the base delete.
                if (recId == null)
                {
                    base.Delete(repository, database, uniqueId);
                }
                else
                {
                    //delete sub-appointments and folder-item associations
                    database.ExecuteNonQuery("DELETE FROM [renvaren_folderitem] WHERE [renvaren_itemid] IN (SELECT [" + Meta.PrimaryKeyName + "] FROM [" + Meta.Name + "] WHERE [seriesid] = ?)", recId);
                    // Instances are removed only after their folder items, because that subquery
                    // needs these rows to find them.
                    database.ExecuteNonQuery("DELETE FROM [" + Meta.Name + "] WHERE [seriesid] = ?", recId);

                    //delete recurring
                    database.ExecuteNonQuery("DELETE FROM [renvaren_recurring] WHERE [renvaren_recurringid] = ?", recId);
                }
                tr.Commit();
            }
        }

        protected override object CreateOrUpdate(DynamicRepository repository, IDatabase database, Event ev)
        {
            // Single events and occurrences take the base path. A master is skipped with null when
            // there is no recurring table.
            if (ev.Type != EventType.SeriesMaster)
                return base.CreateOrUpdate(repository, database, ev);

            if (m_recurringRepository == null)
                return null;

            // A changed master replaces its old row outright. Delete also drops every expanded
            // instance and folder link, and CreateRecurrenceInstances regenerates them later.
            Delete(repository, database, ev.Id);
            return CreateEntity(m_recurringRepository, ev);
        }

        protected override void CopyFields(DynamicEntity entity, Event ev)
        {
            entity.TrySetStringValue(entity.Meta.PrimaryFieldName, ev.Subject, 200);
            entity.TrySetStringValue("location", ev.Location?.DisplayName, 200);

            entity.TrySetValue("scheduledstart", ev.Start?.ToDateTime());
            entity.TrySetValue("scheduledend", ev.End?.ToDateTime());
            entity.TrySetValue("isonlinemeeting", ev.IsOnlineMeeting);
            entity.TrySetValue("isalldayevent", ev.IsAllDay ?? false);

            if (ev.Body != null)
                entity.TrySetStringValue("description", ev.Body.Content, 2000);

            // Importance maps Low to 0, High to 2, and Normal or missing to 1.
            entity.TrySetValue("prioritycode", ev.Importance == Importance.Low ? 0 : (ev.Importance == Importance.High ? 2 : 1));

            if (ev.Organizer != null)
                m_context.AddParty(entity, "organizer", ev.Organizer);

            // Only required and optional attendees are copied, each list only when non-empty. When
            // Graph returns none, an existing party field is left unchanged.
            if (ev.Attendees?.Where(a => a.Type == AttendeeType.Required)?.ToList() is List<Attendee> requiredParties && requiredParties?.Count > 0)
                m_context.AddPartyList(entity, "requiredattendees", requiredParties);

            if (ev.Attendees?.Where(a => a.Type == AttendeeType.Optional)?.ToList() is List<Attendee> optionalParties && optionalParties?.Count > 0)
                m_context.AddPartyList(entity, "optionalattendees", optionalParties);

            // Delete looks up series masters in renvaren_recurring by this Graph id.
            entity.TrySetValue("renvaren_externalid", ev.Id);

            // Masters get pattern fields for renvaren_recurring; every other event gets status and
            // Outlook matching fields.
            if (ev.Type == EventType.SeriesMaster)
                CopyRecurrenceFields(entity, ev);
            else
                CopyRegularEventFields(entity, ev);
        }

        private void CopyRecurrenceFields(DynamicEntity entity, Event ev)
        {
            // Without recurrence data, the pattern fields are left as they are.
            if (ev.Recurrence == null)
                return;

            var pattern = ev.Recurrence.Pattern;
            var range = ev.Recurrence.Range;

            entity.TrySetValue("recurrencepatterntype", (int?)pattern?.Type.GetRecurrencePatternType());
            entity.TrySetValue("patternstartdate", range?.StartDate?.DateTime);
            // Interval defaults to 1 when Graph gives none.
            entity.TrySetValue("interval", pattern?.Interval ?? 1);
            entity.TrySetValue("patternenddate", ev.Recurrence.GetPatternEndDate());
            entity.TrySetValue("dayofmonth", pattern?.DayOfMonth);
            entity.TrySetValue("daysofweekmask", (int?)(pattern?.DaysOfWeek).GetDaysOfWeekObjectMask());
            entity.TrySetValue("firstdayofweek", (int)(pattern?.FirstDayOfWeek).GetSystemDayOfWeek());

            if (pattern?.Type == Microsoft.Graph.Models.RecurrencePatternType.RelativeMonthly || pattern?.Type == Microsoft.Graph.Models.RecurrencePatternType.RelativeYearly)
            {
                // Relative monthly and yearly patterns store only the first listed weekday,
                // together with the week index.
                entity.TrySetValue("dayoftheweek", (int?)(pattern?.DaysOfWeek?.FirstOrDefault()).GetDayOfTheWeek());
                entity.TrySetValue("dayoftheweekindex", (int?)(pattern?.Index).GetDayOfTheWeekIndex());
            }

            // The exception list is reset on each copy.
            entity.TrySetValue("exceptionslist", null);
        }

        private void CopyRegularEventFields(DynamicEntity entity, Event ev)
        {
            if (HasOutlookFields)
                entity.TrySetValue("globalobjectid", ev.ICalUId);

            // Status precedence is: cancelled 4; then already ended with
            // MarkPastAppointmentAsCompleted set 3; then tentative 2, busy 5, out of office 6;
            // else 1. For example, a busy event that already ended becomes 3, not 5, when marking
            // is on.
            int statusCode = 1;
            if (ev.IsCancelled == true)
                statusCode = 4;
            else if (ev.End?.ToDateTime() is DateTime endTime && endTime < DateTime.UtcNow && m_context.MarkPastAppointmentAsCompleted)
                statusCode = 3;
            else if (ev.ShowAs == FreeBusyStatus.Tentative)
                statusCode = 2;
            else if (ev.ShowAs == FreeBusyStatus.Busy)
                statusCode = 5;
            else if (ev.ShowAs == FreeBusyStatus.Oof)
                statusCode = 6;
            else
                statusCode = 1;

            // External entities keep their existing status code.
            if (!entity.IsExternal)
                entity.TrySetValue("statuscode", statusCode);

            // modifiedon is set to the sync time on every copy, not taken from Graph.
            entity.TrySetValue("modifiedon", DateTime.UtcNow);
        }
    }
}
