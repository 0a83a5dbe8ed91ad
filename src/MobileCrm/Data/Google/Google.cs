/*
 * Copies Google calendars and their events into the local database and runs the email and contact
 * services when they are enabled. Sync stops early when nothing is enabled or no Google account id
 * is stored. Otherwise it builds one shared context and runs the email, calendar and contact
 * passes in that order. The calendar pass first mirrors the calendar list into renvaren_folder
 * rows under a fixed root id, then pulls events for calendars flagged for item sync. Both steps
 * page through the API with List, which returns a sync token that is stored per folder so the next
 * run asks only for changes.
 */
namespace MobileCrm.Data.Google
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Runtime.Serialization.Json;
	using System.Text;
	using System.Xml;

	using Renvaren.Data;

	using MobileCrm.Data.Integration;
	using MobileCrm.Data.Logging.Usage;

	/// <summary>
	/// Utility methods and synchronization of Google appointments, contacts and emails to Sales CRM database.
	/// </summary>
	public partial class Google
	{
		/// <summary>
		/// Value indicating that Google is enabled in the configuration and metadata.
		/// </summary>
		public static bool IsEnabled => IsEmailEnabled || IsCalendarEnabled || IsContactEnabled;

		/// <summary>
		/// Value indicating that Google email synchronization is enabled in the configuration and metadata.
		/// </summary>
		public static bool IsEmailEnabled => Integration.Synchronization.IsEmailEnabled && Integration.Synchronization.IsEmailMetadataEnabled && Configuration.Instance.Google.Email;

		/// <summary>
		/// Value indicating that Google calendar synchronization is enabled in the configuration and metadata.
		/// </summary>
		public static bool IsCalendarEnabled => Configuration.Instance.Google.Calendar && !Configuration.Instance.Settings.IsConnectedToSalesforce;

		/// <summary>
		/// Value indicating that Google contact synchronization is enabled in the configuration and metadata.
		/// </summary>
		public static bool IsContactEnabled => Configuration.Instance.Google.Contact && !Configuration.Instance.Settings.IsConnectedToSalesforce;

		/// <summary>
		/// Returns true on every path shown, including the early exits when Google is disabled or
		/// no account with a GoogleId can be loaded.
		/// </summary>
		internal static bool Sync(IDatabase db, Func<string[], int, bool> progressCallback)
		{
			if (!IsEnabled)
				return true;

			var config = Configuration.Instance;
			var account = ServerAccount.Load<GoogleAccount>(config);
			if (account == null || string.IsNullOrEmpty(account.GoogleId))
				return true;

			// The context reports progress through this lambda and gets back the negation of
			// progressCallback. A named entity is reported at 99 with localized sent and received
			// counts, and a null entity is passed on as (null, 0).
			var syncContext = GoogleSyncContext.CreateInstance(db, account, (string entity, int received, int sent) => entity != null ?
					!progressCallback(new[] {entity, Localization.Format("FmtSyncSent", sent, received)}, 99) : !progressCallback(null, 0));

			// Each pass runs only when its own flag is set. All three share the same syncContext.
			if (IsEmailEnabled)
				GoogleEmailService.Sync(syncContext);

			if (IsCalendarEnabled)
				GoogleCalendarService.Sync(syncContext);

			if (IsContactEnabled)
				GoogleContactService.Sync(syncContext);

			return true;
		}
	}

	class GoogleCalendarService : GoogleServiceBase
	{
		/// <summary>
		/// Fixed key for the folder row that stores the calendar-list sync token. It is also the
		/// parent id of every calendar folder row.
		/// </summary>
		readonly Guid CalendarRootId = new Guid("8528aac7-44c2-4ac1-8d19-f89a80930f55");

		GoogleCalendarService(GoogleSyncContext context) : base(context)
		{
			this.SyncTitle = "Google: Appointments";
		}

		/// <summary>
		/// SyncCalendars must run before SyncEvents, because SyncEvents reads the calendar folder
		/// rows that WriteCalendar creates.
		/// </summary>
		public static void Sync(GoogleSyncContext context)
		{
			UsageLogger.LogFeature("GoogleSync", "appointment");
			var serv = new GoogleCalendarService(context);
			context.SetTitle(serv.SyncTitle);
			serv.SyncCalendars();
			serv.SyncEvents();
		}

		void SyncCalendars()
		{
			var sourceId = m_context.SourceId;
			var db = m_context.Database;
			var baseUrl = "https://www.googleapis.com/calendar/v3/users/me/calendarList?maxResults=250";
			var folder = new Folder();
			// The root row's stored token is handed to List so only calendar-list changes since
			// the last run are requested.
			folder.SyncState = (string)db.ExecuteScalar("SELECT [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ? AND [renvaren_folderid] = ?", sourceId, CalendarRootId);
			// Deleted calendars are gathered per page and removed in one batch for that page,
			// while the other calendars are upserted one at a time.
			var syncState = List(folder, baseUrl, calendars =>
				{
					var deleted = new List<string>();
					foreach (var calendar in calendars)
					{
						var id = JsonFactory.GetPropertyValue<string>(calendar, "id");
						if (JsonFactory.GetPropertyValue<bool>(calendar, "deleted"))
							deleted.Add(id);
						else
							WriteCalendar(id, calendar);
					}
					if (deleted.Count > 0)
						DeleteCalendars(deleted);
				});

			// The token is written only when it changed. The UPDATE is tried first, and the root
			// row is inserted, with null id, parent and class, only if no row was updated.
			if (folder.SyncState != syncState)
			{
				if (db.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_sourceid] = ? AND [renvaren_folderid] = ?", syncState, sourceId, CalendarRootId) == 0)
					db.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_source], [renvaren_sourceid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate]) VALUES (?, ?, ?, NULL, NULL, NULL, NULL, NULL, ?)", CalendarRootId, Source.Google, sourceId, syncState);
			}
		}

		/// <summary>
		/// Maps Google calendar ids to local folder ids, then deletes the linked appointments, the
		/// folder items and the folders. That order matters because the appointment delete finds
		/// its rows through renvaren_folderitem. If no local folder matches, nothing is deleted.
		/// </summary>
		void DeleteCalendars(List<string> calendars)
		{
			var sourceId = m_context.SourceId;
			var db = m_context.Database;
			var ids = new List<object>();

			// One placeholder per Google id follows the sourceId argument. For three ids the
			// clause is IN (?,?,?).
			var selectSql = string.Format("SELECT [renvaren_folderid] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ? AND [renvaren_id] IN ({0})", string.Join(",", Enumerable.Repeat("?", calendars.Count)));
			var selectArgs = new List<object> { sourceId };
			selectArgs.AddRange(calendars);
			using (var reader = db.ExecuteReader(selectSql, selectArgs.ToArray()))
			{
				// Together with the loop below, this collects every matching folder id.
				if (reader.Read())
				{
					ids.Add(reader.GetGuid(0));
					while (reader.Read())
						ids.Add(reader.GetGuid(0));
				}
			}

			if (ids.Count > 0)
			{
				// Builds one placeholder per folder id. With three ids, Insert(1, ",?", 2) turns
				// "?" into "?,?,?".
				var param = new StringBuilder("?");
				if (ids.Count > 1)
					param.Insert(1, ",?", ids.Count - 1);

				var args = ids.ToArray();
				var meta = Metadata.Entities["appointment"];
				// The same args array serves all three statements, because each takes only the
				// folder id placeholders.
				db.ExecuteSingleNonQuery(string.Format("DELETE FROM [appointment] WHERE [{0}] IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderid] IN ({1}))", meta.PrimaryKeyName, param), args);
				db.ExecuteSingleNonQuery(string.Format("DELETE FROM [renvaren_folderitem] WHERE [renvaren_folderid] IN ({0})", param), args);
				db.ExecuteSingleNonQuery(string.Format("DELETE FROM [renvaren_folder] WHERE [renvaren_folderid] IN ({0})", param), args);
			}
		}

		/// <summary>
		/// The title prefers summaryOverride over summary. An existing row only gets its parent and
		/// display name refreshed, so its class and sync type keep their stored values. A new row
		/// is created with class "calendar!" and SyncType.Items for the primary calendar, and with
		/// "calendar" and SyncType.None for any other.
		/// </summary>
		void WriteCalendar(string id, IDictionary<string, object> calendar)
		{
			var title = JsonFactory.GetPropertyValue<string>(calendar, "summaryOverride") ?? JsonFactory.GetPropertyValue<string>(calendar, "summary");
			var primary = JsonFactory.GetPropertyValue<bool>(calendar, "primary");

			var sourceId = m_context.SourceId;
			var db = m_context.Database;
			if (db.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_parentid] = ?, [renvaren_displayname] = ? WHERE [renvaren_sourceid] = ? AND [renvaren_id] = ?", CalendarRootId, title, sourceId, id) == 0)
			{
				var folderId = Guid.NewGuid();
				var synctype = primary ? SyncType.Items : SyncType.None;
				var cls = "calendar";
				if (primary)
					cls += "!";

				db.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_source], [renvaren_sourceid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, NULL)", folderId, Source.Google, sourceId, id, CalendarRootId, title, cls, synctype);
			}
		}

		IList<Folder> LoadCalendars()
		{
			var sourceId = m_context.SourceId;
			var db = m_context.Database;
			var list = new List<Folder>();
			// Reads only the calendar folders under the root row. Sync type and sync state may be
			// null.
			using (var reader = db.ExecuteReader("SELECT [renvaren_folderid], [renvaren_id], [renvaren_synctype], [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ? AND [renvaren_parentid] = ?", sourceId, CalendarRootId))
			{
				while (reader.Read())
				{
					list.Add(new Folder
					    {
					        FolderId = reader.GetGuid(0),
					        Id = reader.GetString(1),
					        SyncType = (SyncType?) reader.GetSafeInt32(2),
					        SyncState = reader.GetSafeString(3)
					    });
				}
			}
			return list;
		}

		void SyncEvents()
		{
			var db = m_context.Database;
			var meta = Metadata.Entities["appointment"];
			var repository = DynamicRepository.GetInstance(meta);
			foreach (var calendar in LoadCalendars())
			{
				// Events are pulled only for calendars whose inherited sync type includes Items.
				if (calendar.InheritedSyncType.HasFlag(SyncType.Items))
				{
					// list events created since the last sync
					var uri = string.Format("https://www.googleapis.com/calendar/v3/calendars/{0}/events?maxResult=500&singleEvents=true&showDeleted=true", Uri.EscapeDataString(calendar.Id ?? string.Empty));
					// The day limit applies only to a full sync, when there is no stored token. A
					// value below zero means no limit. For example, 30 days gives a timeMin of
					// midnight thirty days before today.
					if (calendar.SyncState == null)
					{
						int days = Configuration.Instance.Google.CalendarDaysToSync;
						if (days > -1)
						{
							// apply a configured limit on the events retrieved in the initial (full) sync
							uri += String.Format("&timeMin={0:yyyy-MM-ddT00:00:00Z}", DateTime.Today.AddDays(-days));
						}
					}

					var syncState = List(calendar, uri, events =>
						{
							// Existing appointments are matched by renvaren_externalid, which
							// holds the Google event id written by CopyFields.
							var selectSql = $"SELECT [{meta.PrimaryKeyName}] FROM [appointment] WHERE [renvaren_externalid] = ?";
							foreach (var _event in events)
							{
								// find existing record by external id
								var id = JsonFactory.GetStringProperty(_event, "id");
								var entityid = db.ExecuteScalar(selectSql, id);
								if (entityid == null)
								{
									entityid = CreateEvent(repository, _event);
								}
								else
								{
									UpdateEvent(repository, (Guid)entityid, _event);
								}

								//we need to find out if the folderItem even exists, not all appointments that are created are associated with a folder
								//for example the ones that are created by SyncTracking
								var exists = db.ExecuteSingleScalar("SELECT 1 FROM [renvaren_folderitem] WHERE [renvaren_entityname] = ? AND [renvaren_folderid] = ? AND [renvaren_itemid] = ? LIMIT 1", meta.Name, calendar.FolderId, entityid);
								if (exists == null)
								{
									db.ExecuteSingleNonQuery("INSERT INTO [renvaren_folderitem] ([renvaren_folderitemid], [renvaren_entityname], [renvaren_folderid], [renvaren_itemid]) VALUES (?, ?, ?, ?)", Guid.NewGuid(), meta.Name, calendar.FolderId, entityid);
								}

								// Counts each event as received for the progress report.
								m_context.Received();
							}
						});

					// Saves the calendar's new token so the next run is incremental.
					if (calendar.SyncState != syncState)
						db.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", syncState, calendar.FolderId);
				}
			}
		}

		/// <summary>
		/// Prefers "dateTime" and falls back to "date", setting isDateOnly only when the date form
		/// is used. The parsed value is converted with ToUniversalTime and returned boxed, or null
		/// when neither property is present.
		/// </summary>
		object GetDateTime(IDictionary<string, object> item, string field, out bool isDateOnly)
		{
			isDateOnly = false;
			var d = JsonFactory.GetPropertyValue<Dictionary<string, object>>(item, field);
			if (d != null)
			{
				var val = JsonFactory.GetStringProperty(d, "dateTime");
				if (val == null)
				{
					val = JsonFactory.GetStringProperty(d, "date");
					isDateOnly = val != null;
				}
				if (val != null)
					return DateTime.Parse(val).ToUniversalTime();
			}
			return null;
		}

		/// <summary>
		/// Creates a new event record from a Google event.
		/// </summary>
		Guid CreateEvent(DynamicRepository repository, IDictionary<string, object> _event)
		{
			// New records are marked as local Google items and saved untracked.
			var entity = repository.CreateNewInstance();
			CopyFields(entity, _event);
			entity.TrySetValue("renvaren_source", Source.Google);
			entity.TrySetValue("renvaren_islocal", true);
			entity.IsTracked = false; // to prevent loop
			EmailService.SaveEntity(m_context.Database, entity);
			return entity.Id;
		}

		/// <summary>
		/// Updates an existing event records with data from a Google event.
		/// </summary>
		void UpdateEvent(DynamicRepository repository, Guid entityid, IDictionary<string, object> _event)
		{
			var entity = repository.LoadInstanceById(entityid);
			CopyFields(entity, _event);
			// Updated records stay tracked only when they are not external.
			entity.IsTracked = !entity.IsExternal; // to prevent loop
			EmailService.SaveEntity(m_context.Database, entity);
		}

		/// <summary>
		/// Copies fields from a Google event to a CRM event record.
		/// </summary>
		void CopyFields(DynamicEntity entity, IDictionary<string, object> _event)
		{
			// Each text field is passed with a limit of 200.
			entity.TrySetStringValue(entity.Meta.PrimaryFieldName, JsonFactory.GetStringProperty(_event, "summary"), 200);
			entity.TrySetStringValue("location", JsonFactory.GetStringProperty(_event, "location"), 200);
			entity.TrySetStringValue("description", JsonFactory.GetStringProperty(_event, "description"), 200);

			bool isAllDayEvent;
			var start = GetDateTime(_event, "start", out isAllDayEvent);
			// The second call overwrites isAllDayEvent, so the all-day flag follows the end value
			// only.
			var end = GetDateTime(_event, "end", out isAllDayEvent);
			entity.TrySetValue("scheduledstart", start);
			entity.TrySetValue("scheduledend", end);
			entity.TrySetValue("isalldayevent", isAllDayEvent);

			// A present organizer replaces the whole party list with one entry. An absent
			// organizer clears the field.
			var organizerDic = JsonFactory.GetPropertyValue<Dictionary<string, object>>(_event, "organizer");
			if (organizerDic != null)
			{
				var organizer = entity.TryGetValue<ActivityPartyList>("organizer");
				if (organizer != null)
				{
					organizer.Clear();
					m_context.AddParty(organizer, JsonFactory.GetStringProperty(organizerDic, "email"), JsonFactory.GetStringProperty(organizerDic, "displayName"));
				}
			}
			else
			{
				entity.TrySetValue("organizer", null);
			}

			var attendeesColl = JsonFactory.GetArrayProperty<Dictionary<string, object>>(_event, "attendees");
			if (attendeesColl != null)
			{
				var attendees = entity.TryGetValue<ActivityPartyList>("requiredattendees");
				if (attendees != null)
				{
					attendees.Clear();
					foreach (var at in attendeesColl)
					{
						// Attendees flagged as organizer are skipped, so the organizer is not
						// listed again as a required attendee.
						if (!JsonFactory.GetPropertyValue<bool>(at, "organizer"))
							m_context.AddParty(attendees, JsonFactory.GetStringProperty(at, "email"), JsonFactory.GetStringProperty(at, "displayName"));
					}
				}
			}
			else
			{
				entity.TrySetValue("requiredattendees", null);
			}

			// Order decides the result: cancelled always gives 4, then a past end gives 3 even for
			// a confirmed event, then tentative gives 2 and confirmed gives 5. Anything else stays
			// 1.
			int statusCode = 1;
			var state = JsonFactory.GetStringProperty(_event, "status");
			if (state == "cancelled")
				statusCode = 4; // cancelled
			else if (end != null && (DateTime)end < DateTime.Now)
				statusCode = 3; // completed
			else if (state == "tentative")
				statusCode = 2; // tentative
			else if (state == "confirmed")
				statusCode = 5; // confirmed
			entity.TrySetValue("statuscode", statusCode);

			// Storing the Google id lets the next sync find this record through the external id
			// lookup.
			entity.TrySetValue("modifiedon", DateTime.Now);
			entity.TrySetValue("renvaren_externalid", JsonFactory.GetStringProperty(_event, "id"));
		}

		/// <summary>
		/// The sync token is added to the base URL and a page token is added per request. The
		/// consumer sees each page as it arrives, so writes happen before listing finishes.
		/// nextSyncToken is read only from the last page, the one without nextPageToken. The result
		/// is the new token, or the old one if no page supplied a token.
		/// </summary>
		string List(Folder folder, string baseUrl, Action<IEnumerable<Dictionary<string, object>>> consumer)
		{
			var syncState = folder.SyncState;
			for (int i = 0; i < 2; i++)
			{
				try
				{
					var uri = baseUrl;
					if (syncState != null)
						uri += "&syncToken=" + syncState;

					string pageToken = null;
					do
					{
						var nextpage = uri;
						if (pageToken != null)
							nextpage += "&pageToken=" + pageToken;

						var req = CreateRequest(nextpage);
						req.Method = "GET";
						using (var resp = req.GetResponse())
						using (var stream = resp.GetResponseStream())
						using (var reader = JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
						{
							// Steps into the root element that the JSON reader wraps around the
							// response object before it is parsed.
							reader.ReadStartElement();
							var json = JsonFactory.ParseAsDictionary(reader);
							pageToken = JsonFactory.GetPropertyValue<string>(json, "nextPageToken");
							if (pageToken == null)
								syncState = JsonFactory.GetPropertyValue<string>(json, "nextSyncToken");

							var items = JsonFactory.GetArrayProperty<Dictionary<string, object>>(json, "items");
							if (items != null)
								consumer(items);
						}
					} while (pageToken != null);
				}
				catch (System.Net.HttpException ex)
				{
					// retry on 410 http status - Gone, restart the sync from scratch
					if (ex.StatusCode != 410)
						throw;

					// Dropping the token makes the second attempt a full listing. If that attempt
					// also returns 410, the loop ends and null is returned without throwing.
					syncState = null;
					continue;
				}
				break;
			}
			return syncState;
		}
	}
}
