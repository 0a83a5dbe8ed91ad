/*
 * Drives the sync progress display and abort polling, and applies two kinds of server-side change
 * to the local database: records deleted or no longer accessible since the last sync, and records
 * gained or lost through sharing. The progress methods fill the two-slot m_progressTitle and call
 * ProgressCallback, whose true return aborts the sync with UserAbortException. XrmSyncDelete and
 * SyncSharedEntities rethrow that exception and log any other one. XrmSyncDelete reads a server
 * delete-tracking entity and either removes local rows or sends their ids to an access check.
 * SyncSharedEntities builds sharing queries with MakePOAFetch, and ExecutePOAFetch groups the rows
 * per entity into download and delete batches, with the Anchor recording how far each pass got.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

using Renvaren.Data;
using Renvaren.Data.SQLite;
using Renvaren.Common;

using MobileCrm.DynamicsCrm;
using CrmServices = MobileCrm.Data.WebService;
using TSql = MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		#region constructor and data members

		private List<Guid> m_attachmentsSent = new List<Guid>();

		private SyncStatus m_syncStatus = new SyncStatus();

		/// <summary>
		/// Per-sync summary text; SyncSharedEntities appends a SharedEntities element here when its
		/// pass took time or changed anything.
		/// </summary>
		private StringBuilder m_syncDetails = new StringBuilder(1000);

		/// <summary>
		/// Slot 0 holds the title line (table or phase name), slot 1 the sent/received counter
		/// line; both are passed to ProgressCallback together.
		/// </summary>
		private string[] m_progressTitle = new string[2];

		StringBuilder m_errorLog = new StringBuilder();

		/// <summary>
		/// Private, so instances are created only inside the class; the downloader choice is read
		/// from SyncEngineSetup once, at construction.
		/// </summary>
		private SyncEngine()
		{
			m_bUseDownloader = SyncEngineSetup.UseDownloader;
		}
	
		#endregion

		/// <summary>
		/// Invokes the callback unconditionally, so every caller checks ProgressCallback for null
		/// first; a true return means the user asked to stop.
		/// </summary>
		private void CallProgressCallback()
		{
			if(ProgressCallback(m_progressTitle, m_progressPercent))
				throw new UserAbortException();
		}

		/// <summary>
		/// Zeroing the next-due tick makes the throttle test in UpdateProgress pass, so the
		/// counters are shown right away.
		/// </summary>
		private void ForceUpdateProgress()
		{
			m_nextTick = 0;	// force progress update
			UpdateProgress();
		}

		/// <summary>
		/// Throttled refresh: the counter line is rebuilt and shown at most once per 1500 ms, and
		/// calls in between only poll for an abort.
		/// </summary>
		private void UpdateProgress()
		{
			if(ProgressCallback != null)
			{
				// TickCount is cast to uint so the comparison against m_nextTick stays unsigned;
				// e.g. at tick 10000 the next full refresh becomes due after 11500.
				uint nTick = (uint)Environment.TickCount;
				if(m_nextTick < nTick)
				{
					m_progressTitle[1] = Localization.Format("FmtSyncSent", m_nSent, m_nRecv);
					CallProgressCallback();
					m_nextTick = nTick + 1500;
				}
				else
				{
					// A null title with 0 percent only asks the callback whether to abort, without
					// changing the display.
					if(ProgressCallback(null, 0))
						throw new UserAbortException();
				}
			}
		}

		/// <summary>
		/// Same 1500 ms throttle as UpdateProgress, but it also replaces the title line with the
		/// table name.
		/// </summary>
		private void UpdateTableProgress(string title, int nRecv)
		{
			if(ProgressCallback != null)
			{
				uint nTick = (uint)Environment.TickCount;
				if(m_nextTick < nTick)
				{
					m_progressTitle[0] = title;
					// Large tables get their received count appended, e.g. "Contacts #3000", so
					// the user sees progress within one table.
					if(nRecv > SharedBatchSize)
						m_progressTitle[0] += " #" + nRecv;
					m_progressTitle[1] = Localization.Format("FmtSyncSent", m_nSent, m_nRecv);

					CallProgressCallback();
					m_nextTick = nTick + 1500;
				}
				else
				{
					if(ProgressCallback(null, 0))
						throw new UserAbortException();
				}
			}
		}

		internal void CheckAbort()
		{
			// Progress is refreshed only when the combined count is a multiple of 100 (e.g. 300
			// sent plus received), and even then UpdateProgress still applies its time throttle;
			// other calls only poll for an abort.
			if(ProgressCallback != null)
			{
				// abort only at selected points
				if ((m_nRecv + m_nSent) % 100 == 0)
				{
					UpdateProgress();
				}
				else
				{
					if (ProgressCallback(null, 0))
						throw new UserAbortException();
				}
			}
			
		}

		/// <summary>
		/// Polls for abort without touching the title or percentage.
		/// </summary>
		private void OnlyCheckAbort()
		{
			if(ProgressCallback != null)
			{
				if(ProgressCallback(null, 0))
					throw new UserAbortException();
			}
		}

		/// <summary>
		/// Waits in 1 ms steps so an abort request is noticed during the wait instead of after it.
		/// </summary>
		private void Sleep(int ms)
		{
			// The end tick is computed once; TickCount is cast to uint to match the unsigned
			// comparison in the loop.
			uint nEnd = (uint)(Environment.TickCount + ms);
			while ((uint)Environment.TickCount < nEnd)
			{
				OnlyCheckAbort();
				Thread.Sleep(1);
			}
	
		}

		private void SetTitle(string name)
		{
			m_progressTitle[0] = name;
			if(ProgressCallback != null)
				CallProgressCallback();
		}

		/// <summary>
		/// Formats the localized "FmtSync" pattern with the localized text for titleId, falling
		/// back to titleId itself when no text exists, and shows it as the title line.
		/// </summary>
		internal void SetSyncTitle(string titleId)
		{
			// let's see if we have special message for the id or use the name
			string fmt = Localization.Get("FmtSync");
			string text = Localization.GetTextOrDefault(titleId, titleId);
			string title = String.Format(CultureInfo.CurrentCulture, fmt, text);
			SetTitle(title);
		}

		/// <summary>
		/// Integer percentage capped at 100; e.g. value 3 of max 8 gives 300 / 8 = 37.
		/// </summary>
		private void SetProgress(int value, int max)
		{
			if(ProgressCallback != null)
			{
				m_progressPercent = (value * 100) / max;
				if(m_progressPercent > 100) m_progressPercent = 100;
				CallProgressCallback();
			}
		}

		internal void SetAttachmentProgress(int value, int max)
		{
			if(ProgressCallback != null)
			{
				// With no known total there is no percentage to show, so it falls back to the
				// throttled counter refresh.
				if(max == 0)
				{
					UpdateProgress();
					return;
				}

				m_progressPercent = (value * 100) / max;
				if(m_progressPercent > 100) m_progressPercent = 100;
				m_progressTitle[1] = Localization.Format("FmtSyncSent", m_nSent, m_nRecv);
				CallProgressCallback();
			}
		}

		/// <summary>
		/// Guarded by m_logLock so callers on other threads add to m_nRecv without losing
		/// increments.
		/// </summary>
		internal void IncrementDownloadCounter(int nDownloaded)
		{
			lock (m_logLock)
			{
				m_nRecv += nDownloaded;
			}
		}

		/// <summary>
		/// Adds to the shared counters and shows them through the throttled UpdateProgress; a call
		/// with nothing to add still polls for an abort through CheckAbort.
		/// </summary>
		private void IncrementProgressAndUpdate(int nRecv, int nSent = 0)
		{
			if (nRecv == 0 && nSent == 0)
			{
				CheckAbort();
				return;
			}
			m_nRecv += nRecv;
			m_nSent += nSent;
			UpdateProgress();
		}

		/// <summary>
		/// Upload progress is measured against the total set by InitUploadCounters plus any jobs
		/// added here; the title line shows only the sent count.
		/// </summary>
		internal void IncrementUploadCounters(int nUploaded, int nUploadJobs)
		{
			if(nUploaded != 0 || nUploadJobs != 0)
			{				
				cntUploaded += nUploaded;
				cntToBeUploaded += nUploadJobs;

				// The localized format is looked up once and cached, with "{0} Sent" as the
				// default text.
				if(fmtUploadProgress == null)
					fmtUploadProgress = Localization.GetTextOrDefault("FmtSyncSentOnly", "{0} Sent");
				m_progressTitle[1] = string.Format(CultureInfo.CurrentCulture, fmtUploadProgress, cntUploaded);
				// E.g. 30 uploaded of 120 gives 25 percent; with no known total the bar shows 100.
				if (cntToBeUploaded > 0)
				{
					m_progressPercent = (cntUploaded * 100) / cntToBeUploaded;
					if (m_progressPercent > 100)
						m_progressPercent = 100;
				}
				else
					m_progressPercent = 100;
				if(ProgressCallback != null)
					CallProgressCallback();
			}
			else
			{
				// Nothing counted, so this call only polls for an abort.
				if(ProgressCallback != null && ProgressCallback(null, 0))
					throw new UserAbortException();
			}
		}

		/// <summary>
		/// Sets the upload total to the number of pending rows in both change logs and restarts the
		/// uploaded count, so it runs before any IncrementUploadCounters call of an upload pass.
		/// </summary>
		internal void InitUploadCounters(IDatabase db)
		{
			// The boxed COUNT result is unboxed as long before narrowing to int.
			int cntEdits = (int)(long)db.ExecuteSingleScalar("SELECT COUNT(*) FROM rs_changelog");
			int cntNNrecords = (int)(long)db.ExecuteSingleScalar("SELECT COUNT(*) FROM rs_changelognn");

			cntToBeUploaded = cntEdits + cntNNrecords;
			cntUploaded = 0;
		}

		#region XRM delete

		/// <summary>
		/// Reads server delete-tracking records created since the previous run and applies them
		/// locally, entity by entity.
		/// </summary>
		void XrmSyncDelete(IDatabase db, Anchor syncAnchor, bool forSalesforce)
		{
			// The delete tracking query needs an XrmService. A compound service is checked for its
			// Renvaren Mobile service before giving up.
			CrmServices.Xrm.XrmService xrms = m_service as CrmServices.Xrm.XrmService;
			// A compound service may carry an XrmService that can answer this query.
			if(xrms == null)
			{
				if(m_service is CrmServices.ICompoundService cms)
					xrms = cms.RenvarenMobileService as CrmServices.Xrm.XrmService;
			}
			if(xrms == null)
			{
				Log("WARN: XrmSyncDelete couldn't be called, the underlying service is not XrmService.\n");
				return;
			}
			// When supported, tracking rows also carry a "data" column, which is requested and
			// used for N:N junction records.
			bool bSupportsM2MData = xrms.SupportsManyToMany;
			
			var syncBegin = DateTime.UtcNow;
			// The end of the previous run is the lower bound for the createdon filter; without
			// one, this run only records its start time as the baseline and returns.
			syncAnchor.GetTableLastSync("trackingdelete", out _, out DateTime? syncEnd);			
			if(!syncEnd.HasValue)
			{
				syncAnchor.MarkTableSynced(db, "trackingdelete", syncBegin, null);
				return;
			}

			int msStart = Environment.TickCount;
			// Paired with DelPluginClose in the finally block, which receives the start tick.
			DelPluginOpen(forSalesforce);

			#region prepare query

			var metaTags = new MetaEntity("trackingdelete", "id", null, 4567, 0, 0);
			metaTags.Add(new MetaProperty("id", CrmType.UniqueIdentifier));
			metaTags.Add(new MetaProperty("entityid", CrmType.Object));
			metaTags.Add(new MetaProperty("name", CrmType.String));
			metaTags.Add(new MetaProperty("statuscode", CrmType.Integer));
			if (bSupportsM2MData)
				metaTags.Add(new MetaProperty("data", CrmType.String));
			
			var options = new TSql.Fetch() {
				Entity = new TSql.Entity()
			};
			options.Entity.Name = metaTags.Name;
			options.Entity.Meta = metaTags;
			options.Entity.AddAttribute("id", true);
			options.Entity.AddAttribute("name", true);
			options.Entity.AddAttribute("entityid", true);			
			options.Entity.AddAttribute("statuscode", true);
			if (bSupportsM2MData)
				options.Entity.AddAttribute("data", true);
			// Sorting by entity name keeps each entity's rows together, which the per-entity
			// switch in the loop below relies on.
			options.Entity.OrderBy("name", false);
			options.NoLock = "true";
			var filter = options.Entity.Filter;
			// The local last-sync time is converted to server time before being compared with
			// createdon.
			filter.Where("createdon", "ge", CrmServices.ICrmServiceHelper.ToServerTime(xrms, syncEnd.Value));

			// Only entities accepted by TrackEntity are queried; the dictionary also maps each
			// returned name back to its metadata.
			var supportedDelTags = Metadata.Entities.Values.Where(e => TrackEntity(e)).ToDictionary(e => e.Name);
			filter.In("name", supportedDelTags.Keys, false);           

			#endregion

			var trackingMeta = new TableTester(db);
			MetaEntity metaX = null;
			string sql = null;
			bool bIsNN = false;
			List<Guid> cantDelete = new List<Guid>();
			HashSet<Guid> userChanges = null;
			 
			// Page size requested from the server for the tracking query.
			int cnt = 2500;
			
			try
			{
				using (var e = new CheckEmptyEnumerator<CrmServices.ServerEntity>(xrms.ExecuteFetch(options, new CrmServices.FetchRequestParams { PageSize = cnt })))
				{								
					// An empty result still advances the anchor, without opening a table-sync
					// scope.
					if (e.IsEmpty())
					{
						syncAnchor.MarkTableSynced(db, "trackingdelete", syncBegin, null);
						return; //empty
					}
					// The anchor for "trackingdelete" is committed only after every row has been
					// handled; an exception leaves the scope without Commit.
					using (var tsa = syncAnchor.BeginTableSync(db, "trackingdelete"))
					{
						while (e.MoveNext())
						{
							var record = e.Current;
							if (record.TryGetValue("entityid", out var oid) && record.TryGetValue("name", out var oname) && record.TryGetValue("statuscode", out var ostatus))
							{
								string entname = (string)oname;
								// Status code 2 sends the id to the access check; any other status
								// deletes the local record directly.
								bool bIsDeleted = ((int)2).Equals(ostatus);
								if (metaX == null || metaX.Name != entname)
								{   // this will execute once per entity, because delete records are sorted by entityname
									// Ids pending for the previous entity are checked with that
									// entity's metadata and user changes before both are replaced.
									if (cantDelete.Count > 0)
        								CheckEntityAccess(db, userChanges, metaX, cantDelete);
									sql = null;
									userChanges = null;
									// For a name not in the dictionary metaX becomes null, so
									// every further row of that name re-enters this branch and is
									// skipped as well.
									if (!supportedDelTags.TryGetValue(entname, out metaX))
										continue;	// non-syncable
									bIsNN = ((int)metaX.Attributes & 8) != 0;	// N:N junction table
									if (bIsNN)
										sql = CreateNNDeleteCommand(metaX);
									else
										userChanges = trackingMeta.GetChangedRecords(metaX.Name);
								}
								if (bSupportsM2MData && bIsNN && record.TryGetValue("data", out oid) && oid is string json)
								{   // N:N junction record carries its deleted data
									DeleteLocalNNRecord(db, sql, json);
								}
                                else
								{
									var id = (Guid)oid;
									if (bIsDeleted)
									{
										cantDelete.Add(id);
										// Pending ids are flushed once the list passes 500, i.e.
										// at 501 entries, bounding its size for large deletes.
										if (cantDelete.Count > 500)
											CheckEntityAccess(db, userChanges, metaX, cantDelete);
									}
									else
										DeleteLocalRecord(db, userChanges, id, metaX, false);
								}
							}
						}
						// Flushes what remains for the last entity before the anchor is committed.
						if (cantDelete.Count > 0)
							CheckEntityAccess(db, userChanges, metaX, cantDelete);
						tsa.Commit();
					}
				}
			}
			catch (UserAbortException)
			{
				// Abort requests propagate to the caller; any other failure is logged and ends the
				// pass without committing the anchor.
				throw;
			}
			catch (Exception ex)
			{
				LogException("DeletePluginError", ex);
			}
			finally
			{
				// Runs on every exit, including both early returns inside the try.
				DelPluginClose(msStart);
			}
		}

		#endregion

		#region XRM Shared

		// shall be used just for filtered shared query
		// query is based on PrincipalObjectAccess table, activitypointer is linked to resolve activity types
		private static string MakePOAFetch(List<Guid> teams, string lastRowVersion, bool before, bool onlyWithAccess = false)
		{
			const string fetch =
@"<fetch>
	<entity name='principalobjectaccess'>
		<filter>
			<condition attribute='versionnumber' operator='{0}' value='{1}'/>
			<condition attribute='principalid' operator='in' >{2}</condition>
			<condition attribute='objecttypecode' operator='in' >{3}</condition>
			{4}
		</filter>
		<attribute name='objectid'/>
		<attribute name='objecttypecode'/>
		<attribute name='accessrightsmask'/>
		<attribute name='inheritedaccessrightsmask'/>
		<order attribute='objecttypecode' />
		<link-entity name='activitypointer' from='activityid' to='objectid' link-type='outer' alias='a'>
			<attribute name='activityid'/>
			<attribute name='activitytypecode'/>
		</link-entity>
	</entity>
</fetch>";

			// With onlyWithAccess, rows are kept only when at least one of the two access masks is
			// non-zero.
			string extra = !onlyWithAccess? "": @"<filter type='or'>
					<condition attribute='accessrightsmask' operator='ne' value='0'/>
					<condition attribute='inheritedaccessrightsmask' operator='ne' value='0'/>
			</filter>";

			StringBuilder tm = new StringBuilder();
			foreach(Guid id in teams)
			{
				tm.Append("<value>").Append(id).Append("</value>");
			}

			var entities = Metadata.Entities;
			StringBuilder oc = new StringBuilder();
			foreach(MetaEntity me in entities.Values)
			{
				if(TrackEntity(me))
					oc.Append("<value>").Append(me.ObjectTypeCode.ToString(CultureInfo.InvariantCulture)).Append("</value>");
			}
			if(Metadata.Activities.Any())
				oc.Append("<value>4200</value>");	// base activitypointer table

			// Placeholders: {0} picks lt or ge against the row version, {1} is the version, {2}
			// the principal ids, {3} the object type codes of tracked entities, {4} the optional
			// access filter.
			string query = string.Format(CultureInfo.InvariantCulture, fetch, (before ? "lt" : "ge"), lastRowVersion, tm, oc, extra);
			if (lastRowVersion == null)
			{   // remove version condition
				// Cuts from the condition's start through its closing "/>" (hence the +2), so the
				// query covers every version.
				int opos = query.IndexOf("<condition attribute='versionnumber'");
				int end = query.IndexOf("/>", opos);
				query = query.Remove(opos, end - opos + 2);
			}
			return query;
		}

		private void SyncSharedEntities(IDatabase db, Anchor syncAnchor, SyncFilter syncFilter)
		{			
			// Runs only for server version 5.
			if (m_service.ServerVersion != 5)
				return;
			LoginInfo li = m_config.Settings;
			// Principals whose shares are tracked: the current user plus the user's teams.
			var teams = new List<Guid>() { li.SystemUserId };
			if (li.Teams != null)
				teams.AddRange(li.Teams);
			var tableSyncBegin = DateTime.UtcNow;
			syncAnchor.GetTableLastSync("PrincipalObjectAccess", out var lastRowVersion, out _);
			if (String.IsNullOrEmpty(lastRowVersion))
			{   // first pass - just mark what we have now
				// The anchor starts at the server's current maximum row version, and the principal
				// list is saved so later runs can detect team changes.
				lastRowVersion = m_service.GetMaxRowVersion("principalobjectaccess");
				syncAnchor.MarkTableSynced(db, "PrincipalObjectAccess", tableSyncBegin, lastRowVersion);
				li.LastSharedSyncPrincipals = teams;
				m_config.SaveSettings(true);
				return;
			}

			SetSyncTitle("Shared");
			int batchSize = 1000;

			int msStart = Environment.TickCount;
			int rec0 = m_nRecv;
			int cntPOA = 0;
			m_nDeletes = m_nConflicts = m_nFetches = 0;

			try
			{				
				// Team changes are detected by comparing the current teams with the principals
				// saved by the previous successful run.
				if (li.SyncSharedForAccessTeams && li.Teams != null && li.LastSharedSyncPrincipals != null)
				{
					var added = li.Teams.Except(li.LastSharedSyncPrincipals).ToList();
					if(added.Count > 0)
					{
						LogDetails("\n*** SyncSharedEntities: FullSync for " + added.Count + " new team(s) ***");
						int msStart1 = Environment.TickCount;

						// we had teams added 
						string queryBefore = MakePOAFetch(added, lastRowVersion, true);
						// Shares of newly joined teams older than the anchor version would be
						// missed by the incremental query below, so they are fetched with the lt
						// comparison.
						var fp = new CrmServices.FetchRequestParams { RequestMinActiveRowVersion = true, PageSize = batchSize };

						ExecutePOAFetch(queryBefore, fp, db, syncAnchor, syncFilter, ref cntPOA);

						LogDetails("\nSyncSharedEntities: FullSync for new teams done in " + (Environment.TickCount - msStart1) + "ms");
					}
					var removed = li.LastSharedSyncPrincipals.Except(teams).ToList();
					if(removed.Count > 0)
					{
						LogDetails("\n*** SyncSharedEntities: Processing " + removed.Count + " lost team(s) ***");
						int msStart2 = Environment.TickCount;
						// we had teams removed => any records related to them needs to be checked
						// we don't know anything about records shared with the teams (what would be potential candidates) other
						// then what we have in current shared records
						// => we need to iterate through ALL shared records to check if the record is shared with any of them
						string query = MakePOAFetch(removed, null, true, true);
						// Queries every share with access held by the removed teams; local copies
						// of those records are then re-checked for access.
						var fp = new CrmServices.FetchRequestParams { RequestMinActiveRowVersion = true, PageSize = batchSize };
						ExecutePOAFetch_lostTeams(query, fp, db, ref cntPOA);
						LogDetails("\nSyncSharedEntities: Lost teams processed in " + (Environment.TickCount - msStart2) + "ms");
					}
				}

				LogDetails("\n*** SyncSharedEntities ***");

				// Incremental pass: shares changed at or after the anchor version for all current
				// principals.
				string theQuery = MakePOAFetch(teams, lastRowVersion, false);
				var fprms = new CrmServices.FetchRequestParams { RequestMinActiveRowVersion = true, PageSize = batchSize };

				ExecutePOAFetch(theQuery, fprms, db, syncAnchor, syncFilter, ref cntPOA);
				
				// The row version reported by the fetch, requested through
				// RequestMinActiveRowVersion, becomes the next run's lower bound.
				syncAnchor.MarkTableSynced(db, "PrincipalObjectAccess", tableSyncBegin, fprms.MinActiveRowVersion);
				
				// The principals are saved only after a successful pass, so a failed run compares
				// against the older list again next time.
				li.LastSharedSyncPrincipals = teams;
				m_config.SaveSettings(true);
			}
			catch (UserAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				// Other failures are logged; the anchor and saved principals stay unchanged, so
				// the next run repeats this work.
				LogException("SyncSharedEntities", e);
			}
			finally
			{
				if (cntPOA > 100)
					LogDetails("Total POA records investigated: " + cntPOA);
				int msElapsed = Environment.TickCount - msStart;
				int recSync = m_nRecv - rec0;

				// A summary is written only for passes that took over 300 ms or changed data, e.g.
				// "<SharedEntities Recv=12 Del=3 TotalTim=450ms />".
				if (msElapsed > 300 || recSync > 0 || m_nConflicts > 0 || m_nDeletes > 0)
				{
					m_syncDetails.AppendLine().Append("<SharedEntities Recv=").Append(recSync);
					if (m_nDeletes > 0)
						m_syncDetails.Append(" Del=").Append(m_nDeletes);
					if (m_nConflicts > 0)
						m_syncDetails.Append(" Conflicts=").Append(m_nConflicts);
					m_syncDetails.Append(" TotalTim=").Append(msElapsed).Append("ms />");
				}
			}
		}

		private void ExecutePOAFetch_lostTeams(string query, CrmServices.FetchRequestParams fp, IDatabase db, ref int cntPOA)
		{
			// Despite its name, this map collects activity ids by concrete activity type for
			// access checks, not downloads.
			Dictionary<string, List<Guid>> shareToAdd = new Dictionary<string, List<Guid>>();
			var entities = Metadata.Entities;

			SharedEntityStats stats = new SharedEntityStats();
			stats.Reset();

			HashSet<Guid> userChanges = null;
			var list = new List<Guid>();
			MetaEntity meta = null;
			string exists = null;
			// Rows arrive ordered by object type code, so records of one entity are contiguous and
			// handled in batches.
			foreach (CrmServices.ServerEntity sse in m_service.ExecuteFetch(query, fp))
			{
				cntPOA++;
				var id = (Guid)sse["objectid"];
				MetaEntity metaX = null;
				string metaName = (string)sse["objecttypecode"];
				bool isActivityPointer = metaName == "activitypointer";
				if (isActivityPointer)
				{ // special activitypointer case
					if (!sse.TryGetValue("a.activitytypecode", out object at))
						continue; // regarding activity?? anyways, not supported 
					metaName = (string)at;
				}
				if (metaX != null || entities.TryGetValue(metaName, out metaX))
				{
					// The pending batch is passed to the access check with the previous entity's
					// metadata before meta is switched, or when it reaches SharedBatchSize.
					if ((meta != null && meta != metaX && list.Count > 0) || list.Count >= SharedBatchSize)
					{   // un-shared records processed
						stats.dtDel += DeleteSharedEntities(db, ref userChanges, meta, list);
						stats.cntDel += list.Count;
					}

					// On an entity switch the previous entity's stats are closed, the existence
					// query is rebuilt and the cached user changes are dropped.
					if (meta != metaX)
					{
						if (meta != null)
							stats.CloseEntity(this, meta.Name);
						meta = metaX;
						exists = MakeExistsSql(meta);
						userChanges = null;
					}

					// Only records present locally can have lost access; the rest are counted as
					// fine.
					if (db.ExecuteSingleScalar(exists, id) != null)
					{   // the record exists locally, its access must be checked
						if (isActivityPointer)
						{
							HandleSharedActivity(metaName, id, shareToAdd);
						}
						else
						{
							list.Add(id);
						}
					}
					else
						stats.cntOk++;
				}
			}
			// Handles the batch left for the last entity seen.
			if (meta != null)
			{
				if (list.Count > 0)
				{   // un-shared records
					stats.dtDel += DeleteSharedEntities(db, ref userChanges, meta, list);
					stats.cntDel += list.Count;
				}
				stats.CloseEntity(this, "LostAccessTeamsFor_" + meta.Name);
			}

			// handle shares
			stats.Reset();
			// Activity ids are checked per concrete type, in chunks.
			foreach (var sh in shareToAdd)
			{
				var metaX = Metadata.Entities[sh.Key];
				var ids = sh.Value;
				int max = ids.Count;
				userChanges = null;
				for (int pos = 0; pos < max;)
				{
					int cnt = max - pos;
					// Remaining counts up to 1100 go in one chunk, e.g. 1050 ids in a single call;
					// larger ones are split into SharedBatchSize pieces.
					if (cnt > 1100)
						cnt = SharedBatchSize;
					list = ids.GetRange(pos, cnt);
					pos += cnt;
					stats.dtDel += DeleteSharedEntities(db, ref userChanges, metaX, list);
					stats.cntDel += cnt;
				}
			}
			stats.CloseEntity(this, "LostAccessTeamsFor_Activities");
		}

		private void ExecutePOAFetch(string query, CrmServices.FetchRequestParams fp, IDatabase db, Anchor syncAnchor, SyncFilter syncFilter, ref int cntPOA)
		{
			// Activity rows are grouped by concrete type: shareToAdd for download, unshared for
			// access checks.
			Dictionary<string, List<Guid>> shareToAdd = new Dictionary<string, List<Guid>>();
			Dictionary<string, List<Guid>> unshared = new Dictionary<string, List<Guid>>();
			
			List<Guid> marketingLists = null; // any added/updated list entities encountered will be added to this array
			var entities = Metadata.Entities;

			SharedEntityStats stats = new SharedEntityStats();
			stats.Reset();	
			
			HashSet<Guid> userChanges = null;			
			var toDownload = new List<Guid>();
			var toDelete = new List<Guid>();

			MetaEntity meta = null;
			string exists = null;
			foreach (CrmServices.ServerEntity sse in m_service.ExecuteFetch(query, fp))
			{
				cntPOA++;
				var id = (Guid)sse["objectid"];
				// A record counts as accessible when either the direct or the inherited access
				// mask is non-zero.
				int flags = (int)sse["accessrightsmask"] | (int)sse["inheritedaccessrightsmask"];
				MetaEntity metaX = null;
				string metaName = (string)sse["objecttypecode"];
				bool isActivityPointer = metaName == "activitypointer";
				if (isActivityPointer)
				{ // special activitypointer case
					if (!sse.TryGetValue("a.activitytypecode", out object at))
						continue; // regarding activity?? anyways, not supported 
					metaName = (string)at;
				}
				if (metaX != null || entities.TryGetValue(metaName, out metaX))
				{
					// Each pending batch is processed with the previous entity's metadata before
					// meta is switched, or once it reaches SharedBatchSize.
					if ((meta != null && meta != metaX && toDownload.Count > 0) || toDownload.Count >= SharedBatchSize)
					{   // chunk download shared records
						stats.dtAdd += DownloadSharedEntities(db, syncAnchor, syncFilter, meta, toDownload, ref marketingLists);
						stats.cntAdd += toDownload.Count;
					}
					if ((meta != null && meta != metaX && toDelete.Count > 0) || toDelete.Count >= SharedBatchSize)
					{   // un-shared records processed
						stats.dtDel += DeleteSharedEntities(db, ref userChanges, meta, toDelete);
						stats.cntDel += toDelete.Count;
					}					
					// Switching entity closes its stats, rebuilds the existence query and drops
					// the cached user changes.
					if (meta != metaX)
					{   // last entity is done/closed
						if (meta != null)
							stats.CloseEntity(this, meta.Name);
						meta = metaX;
						exists = MakeExistsSql(meta);
						userChanges = null;
					}					

					// Four cases: missing locally with access is downloaded, present locally
					// without access is access-checked, and the other two need no action.
					bool bExists = db.ExecuteSingleScalar(exists, id) != null;
					if (!bExists && flags != 0)
					{
						if (isActivityPointer)
						{
							HandleSharedActivity(metaName, id, shareToAdd);
						}
						else
						{	// need to sync the record
							toDownload.Add(id);
						}
					}
					else if (bExists && flags == 0)
					{
						if (isActivityPointer)
						{
							HandleSharedActivity(metaName, id, unshared);
						}
						else
						{
							toDelete.Add(id);
						}
					}
					else
						stats.cntOk++;
				}
			}
			// Processes the batches left for the last entity seen.
			if (meta != null)
			{
				if (toDownload.Count > 0)
				{   // last chunk
					stats.dtAdd += DownloadSharedEntities(db, syncAnchor, syncFilter, meta, toDownload, ref marketingLists);
					stats.cntAdd += toDownload.Count;
				}
				if (toDelete.Count > 0)
				{   // un-shared records
					stats.dtDel += DeleteSharedEntities(db, ref userChanges, meta, toDelete);
					stats.cntDel += toDelete.Count;
				}
				stats.CloseEntity(this, meta.Name);
			}

			// handle shares
			stats.Reset();
			// Grouped activity ids are downloaded per concrete type, in the same chunking as the
			// deletes below.
			foreach (var sh in shareToAdd)
			{
				var metaX = Metadata.Entities[sh.Key];
				var ids = sh.Value;
				int max = ids.Count;
				for (int pos = 0; pos < max;)
				{
					int cnt = max - pos;
					if (cnt > 1100)
						cnt = SharedBatchSize;
					toDownload = ids.GetRange(pos, cnt);
					pos += cnt;
					stats.dtAdd += DownloadSharedEntities(db, syncAnchor, syncFilter, metaX, toDownload, ref marketingLists);
					stats.cntAdd += cnt;
				}
			}
			// The user-change cache is reset per activity type because DeleteSharedEntities loads
			// it for the entity it is given.
			foreach (var un in unshared)
			{
				var metaX = Metadata.Entities[un.Key];
				var ids = un.Value;
				int max = ids.Count;
				userChanges = null;
				for (int pos = 0; pos < max;)
				{
					int cnt = max - pos;
					if (cnt > 1100)
						cnt = SharedBatchSize;
					toDelete = ids.GetRange(pos, cnt);
					pos += cnt;
					stats.dtDel += DeleteSharedEntities(db, ref userChanges, metaX, toDelete);					
					stats.cntDel += cnt;
				}
			}
			stats.CloseEntity(this, "Activities");

			// Members of marketing lists downloaded above are synced within a table-sync scope for
			// "list".
			if (marketingLists != null)
			{   // shared marketing lists were downloaded, resync their members
				using (var trackingAnchorX = syncAnchor.BeginTableSync(db, "list"))
					DownloadMarketingListMembers(db, trackingAnchorX, syncFilter, marketingLists);
			}
		}

		/// <summary>
		/// Adds an activity id to the list for its type, creating the list on first use.
		/// </summary>
		private void HandleSharedActivity(string entityName, Guid id, Dictionary<string, List<Guid>> shares)
		{
			if (!shares.TryGetValue(entityName, out var plist))
			{
				plist = new List<Guid>();
				shares[entityName] = plist;
			}
			// Adds while the count is at most MaxSharedActivities, so each list holds at most one
			// more than the maximum; e.g. with a maximum of 3 the fourth id is kept, the warning
			// is logged once, and later ids are dropped.
			if (plist.Count <= MaxSharedActivities)
			{
				plist.Add(id);
				if (plist.Count > MaxSharedActivities)
					Log("WARN: Max " + MaxSharedActivities + " shares for activity " + entityName + " processed; the rest is ignored\n");
			}
		}

		/// <summary>
		/// Builds a parameterized existence check, e.g. "SELECT 1 FROM [contact] WHERE
		/// [contactid]=?"; callers treat a null scalar as "not stored locally".
		/// </summary>
		private static string MakeExistsSql(MetaEntity meta)
		{
			return "SELECT 1 FROM [" + meta.Name + "] WHERE [" + meta.PrimaryKeyName + "]=?";
		}

		/// <summary>
		/// Loads the entity's local user changes only when the caller's cache is null, so later
		/// batches of the same entity reuse them; returns the elapsed milliseconds.
		/// </summary>
		private int DeleteSharedEntities(IDatabase db, ref HashSet<Guid> userChanges, MetaEntity meta, List<Guid> accessCheck)
		{
			int msStart = Environment.TickCount;

			Trace.WriteLine("Deleted Shared " + accessCheck.Count + " " + meta.Name);

			if (userChanges == null)
				userChanges = GetUserChanges(db, meta.Name, true);

			CheckEntityAccess(db, userChanges, meta, accessCheck, true);
			
			return Environment.TickCount - msStart;
		}

		/// <summary>
		/// Downloads the listed records of one entity and returns the elapsed milliseconds;
		/// downloaded marketing list ids are appended to marketingLists, which is created on first
		/// use.
		/// </summary>
		private int DownloadSharedEntities(IDatabase db, Anchor syncAnchor, SyncFilter syncFilter, MetaEntity meta, List<Guid> ids, ref List<Guid> marketingLists)
		{
			int msStart = Environment.TickCount;

			Trace.WriteLine("Added Shared " + ids.Count + " " + meta.Name);

			//prepare fetch
			var fetch = CrmServices.ICrmServiceHelper.CreateFullSyncFetch(m_service, meta, syncFilter);
			// Nests the entity's full-sync filter inside a new filter that also carries the IN
			// condition on the primary key.
			var filter = new TSql.Filter();
			filter.Filters = new List<TSql.Filter> { fetch.Entity.Filter };
			filter.In(meta.PrimaryKeyName, ids, false);
			// Emptying the caller's list lets it start collecting the next batch.
			ids.Clear();
			fetch.Entity.Filter = filter;

			var fp = new CrmServices.FetchRequestParams();
			// Row-version tracking is requested only for entities that use row-version sync.
			fp.RequestMinActiveRowVersion = UseRowVersionSync(meta);
			using (var e = new CheckEmptyEnumerator<CrmServices.ServerEntity>(m_service.ExecuteFetch(fp, meta, fetch)))
			{
				if (!e.IsEmpty())
				{
					using (var tsa = syncAnchor.BeginTableSync(db, meta.Name))
					{                        
						List<Guid> upsertMarketingLists = null;
						List<Guid> nonListIds = null;
						// For the list entity the table sync reports both upserted list ids and
						// non-list ids, which are subtracted below.
						if (meta.Name == "list")
						{   // collect downloaded marketing lists to resync their members
							upsertMarketingLists = new List<Guid>();
							nonListIds = new List<Guid>();
						}
						bool ok = ClientBasedSyncTable(db, tsa, meta, fp, e, nonListIds, upsertMarketingLists, false);
						if (ok)
						{
							// Activity parties are downloaded only after the main table sync
							// succeeded, using a copy of the same fetch.
							bool hasActivityParty = HasActivityPartyProperties(meta);
							if (hasActivityParty)
								DownloadActivityParty(db, tsa, meta, fetch.Clone(), null);
							if (upsertMarketingLists != null)
							{
								foreach (Guid id in nonListIds)
									upsertMarketingLists.Remove(id);
								if (upsertMarketingLists.Count > 0)
								{
									if (marketingLists == null)
										marketingLists = upsertMarketingLists;
									else
										marketingLists.AddRange(upsertMarketingLists);
								}
							}
						}
					}
				}
			}

			return Environment.TickCount - msStart;
		}

		#endregion
	}
}
