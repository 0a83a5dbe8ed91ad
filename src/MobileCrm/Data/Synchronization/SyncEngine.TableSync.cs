/*
 * Downloads server changes for each synchronized entity into the local SQLite database and
 * reconciles them with pending local changes recorded in rs_changelog. SyncEntities walks the
 * entity list, optionally starting a background EntityDownloader first, and for each entity opens
 * a table anchor and calls ClientBasedSyncTable. That method gets a server-entity enumerator (from
 * the downloader or a direct fetch) and writes each record, skipping or resolving records with
 * pending local changes through ResolveDownloadConflict. Whenever another database writer is
 * waiting, open writers are released and an anchor checkpoint is taken; Cleanup runs the local
 * non-matching deletion outside a sync.
 */
using MobileCrm.Data.WebService;
using MobileCrm.Data.FetchXml;
using Renvaren.Common;
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web.Services.Protocols;

namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// Provides methods for synchronizing mobile database with remote Dynamics CRM server.
	/// </summary>
	public partial class SyncEngine
	{
		#region Static functions

		// Provides a user friendly entity record description
		public static string GetRecordName(IDataRecord rec, MetaEntity meta)
		{
			// Without a primary field name the ordinal stays -1 and the method returns "Unknown".
			int idn = string.IsNullOrEmpty(meta.PrimaryFieldName) ? -1 : rec.GetOrdinal(meta.PrimaryFieldName);
			string name = "Unknown";
			if (idn >= 0)
			{
				// The as-cast turns DBNull or any non-string value into null, so those also leave
				// the name as "Unknown".
				string n = rec.GetValue(idn) as string;
				if (!string.IsNullOrEmpty(n))
					name = n;
			}
			return name;
		}

		// Provides a user friendly entity record description
		public static string GetRecordName(IDatabase db, MetaEntity meta, Guid id)
		{
			if (string.IsNullOrEmpty(meta.PrimaryFieldName))
				return "Unknown";
			// Table and column names are concatenated into the SQL; only the record id is passed
			// as a parameter.
			return (string)db.ExecuteSingleScalar("SELECT " + meta.PrimaryFieldName + " FROM " + meta.Name + " WHERE " + meta.PrimaryKeyName + "=?", id);
		}
		#endregion

		#region Clear local changelog

		// Removes change record from master rs_changelog for object cid
		private static void ClearSyncMark(IDatabase db, Guid cid)
		{
			// Called when the server version wins a conflict; once the row is gone GetUserChanges
			// no longer reports the record as locally changed.
			db.ExecuteNonQuery("DELETE FROM rs_changelog WHERE id=?", cid);
		}

		private static bool LocalChangesExist(IDatabase db)
		{
			// True when either changelog table holds at least one row.
			return !db.IsTableEmpty("rs_changelog") || !db.IsTableEmpty("rs_changelognn");
		}
		#endregion

		#region Table download/upload & utilities

		internal static bool UseRowVersionSync(MetaEntity meta)
		{
			// With a customization level above zero only the entity's NoRowVersion flag decides;
			// otherwise the table needs a row version field and either global row-version tracking
			// or no modifiedon attribute.
			if (Configuration.Instance.CustomizationLevel > 0)
				return (meta.Attributes & EntityAttributes.NoRowVersion) == 0;
			return SyncFilter.HasRowVersionField(meta.Name) && (SyncEngineSetup.UseRowVersionChangeTracking || meta["modifiedon"] == null);
		}

		private IEnumerator<ServerEntity> FetchChanges(TableSyncAnchor anchor, FetchRequestParams p, MetaEntity meta, SyncFilter syncFilter)
		{
			IEnumerable<ServerEntity> reader = Enumerable.Empty<ServerEntity>();
			// Upload-only entities and entities stopped by the filter yield an empty enumerator,
			// so the caller receives no server rows.
			if (!meta.UploadOnly && !syncFilter.HasStopFilter(meta))
			{
				// The requested value is read back from the same params in ClientBasedSyncTable's
				// finally block and stored as anchor.MaxRowVersion.
				if (SyncEngine.UseRowVersionSync(meta))
					p.RequestMinActiveRowVersion = true;
				Fetch req = ICrmServiceHelper.CreateSyncFetch(m_service, meta, syncFilter, anchor.LastSyncDate, anchor.LastRowVersion, SyncEngineSetup.IncSyncUsesVersionNumberSorting, SyncEngineSetup.SupportInterruptedEntitySync);
				reader = ICrmServiceHelper.ExecuteFetch(m_service, p, meta, req);
			}
			return reader.GetEnumerator();
		}

		private string GetIndexScript(string tbl)
		{
			// The database script is parsed once per engine and the resulting statements are
			// cached in m_createIndexCommands.
			if (m_createIndexCommands == null)
			{
				m_createIndexCommands = new List<string>();
				string sql;
				if (GetDatabaseScript(m_config, null, out sql) is string dbScript)
				{
					dbScript = Database.PrepareScript(dbScript);
					int cix = dbScript.IndexOf("CREATE INDEX");
					while (cix >= 0)
					{
						// Searching from cix + 12 skips the current "CREATE INDEX" keyword; when
						// no further keyword exists dix is -1 and the segment runs to the end of
						// the script.
						int dix = dbScript.IndexOf("CREATE INDEX", cix + 12);
						int end = dix > 0 ? dix : dbScript.Length;
						// The segment is trimmed back to the last ';' before the next keyword,
						// e.g. keywords at 0 and 40 with ';' at 30 give Substring(0, 31).
						while (end > cix && dbScript[end - 1] != ';')
							end--;
						var cc = dbScript.Substring(cix, end - cix);
						m_createIndexCommands.Add(cc);
						cix = dix;
					}
				}
			}

			string res = null;
			// Bracketing the name keeps a table whose name is part of another table's name from
			// matching that table's statements.
			tbl = "[" + tbl + "]";

			foreach (string s in m_createIndexCommands)
			{
				if (s.IndexOf(tbl) >= 0)
					res = res == null ? s : res + s;
			}
			// Null when no statement mentions the table, which makes the caller skip index
			// recreation.
			return res;
		}

		private void AnchorCheckPoint(IDatabase db, TableSyncAnchor anchor)
		{
			Action action = () =>
			{
				int n = 0;
				// Waits at most 20 × 50 ms = 1 s for the waiting writer, checking for abort after
				// each sleep.
				while (n < 20 && db.HasWaitingWriter())
				{
					System.Threading.Thread.Sleep(50);
					CheckAbort();
					n++;
				}
				if (n > 0)
					LogDetails(anchor.TableName + ": Sync paused for " + (n * 50) + "ms to allow DB write");
			};
			anchor.CheckPoint(action);
		}

		private bool ClientBasedSyncTable(IDatabase db, TableSyncAnchor anchor, MetaEntity meta, SyncFilter syncFilter, out List<Guid> changedActivities, out List<Guid> downloadedLists, bool forceFullSync)
		{
			FetchRequestParams p = new FetchRequestParams();
			IEnumerator<ServerEntity> reader = null;

			// The downloader callback takes a checkpoint only when another writer is waiting;
			// StartSync is passed by reference to the downloader.
			if (m_bUseDownloader)
				reader = m_downloader.GetChanges(meta.Name, p, ref anchor.StartSync, () => { if (db.HasWaitingWriter()) AnchorCheckPoint(db, anchor); });
			else
				reader = FetchChanges(anchor, p, meta, syncFilter);

			// A non-null list tells the worker overload to collect ids: changed ids for entities
			// with activity-party properties, downloaded ids only for the "list" entity.
			changedActivities = HasActivityPartyProperties(meta) ? new List<Guid>() : null;
			downloadedLists = (meta.Name == "list") ? new List<Guid>() : null;
			return ClientBasedSyncTable(db, anchor, meta, p, reader, changedActivities, downloadedLists, forceFullSync);
		}

		private HashSet<Guid> GetUserChanges(IDatabase db, string entityName, bool tableHasRows)
		{
			HashSet<Guid> res = new HashSet<Guid>();
			// When the table was found empty the changelog is not read, so no received record goes
			// through conflict resolution.
			if (tableHasRows)
			{
				using (var rdr = db.ExecuteReader("SELECT id FROM rs_changelog WHERE entityname=?", entityName))
				{
					while (rdr.Read())
						res.Add(rdr.GetGuid(0));
				}
			}
			return res;
		}

		// Performs complete synchronization of single MobileCRM+CRM synchronized entity
		private bool ClientBasedSyncTable(IDatabase db, TableSyncAnchor anchor, MetaEntity meta, FetchRequestParams fetchParams, IEnumerator<ServerEntity> remoteReader, List<Guid> changedRecords, List<Guid> downloadedRecords, bool forceFullSync)
		{
			bool syncOccured = false;
			string keyName = meta.PrimaryKeyName;
			string tblName = meta.Name;
			// True whenever a changed-records list was supplied, i.e. for entities with
			// activity-party properties.
			bool useRowVersionSync = changedRecords != null;
			int maxReceiveLeft = m_maxRecv;
			// Custom handling for special entities
			string binaryProperty = Metadata.BinaryContentProperty(meta);
			bool useBinaryContent = binaryProperty != null && (!string.Equals(binaryProperty, "entityimage"));
			// The predicate keeps the binary property out of entity.Read; except for "entityimage"
			// it is stored through AttachmentReceived instead.
			Func<string, bool> predicate = binaryProperty != null ? new Func<string, bool>(s => s != binaryProperty) : null;
			SetSyncTitle(tblName);
			string progressMsg = m_progressTitle[0];
			long rowVersion = 0;
			try
			{
				// rowVersion stays 0 when there is no anchor value or parsing fails, and 0
				// disables the versionnumber filter in the loop.
				if (useRowVersionSync && anchor.LastRowVersion != null)
					rowVersion = Convert.ToInt64(anchor.LastRowVersion, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch { } // ignore anchor.LastRowVersion parse failures
			HashSet<Guid> todel = null; // null when !forceFullSync
			if (forceFullSync) // Forced Full Sync => erase local data from the table first..
			{
				Anchor.ClearTableIncompleteFlag(db, meta.Name);
				// Background sync cannot clear the table up front, so it collects ids of local
				// rows without pending changes; received ids are removed from the set during the
				// loop and the rest are deleted afterwards.
				if (m_config.IsBackgroundSync)
				{
					todel = new HashSet<Guid>();
					using (var rd2 = db.ExecuteReader("SELECT " + keyName + " FROM [" + tblName + "]  WHERE " + keyName + " NOT IN (SELECT id FROM rs_changelog)"))
					{
						while (rd2.Read())
						{
							todel.Add(rd2.GetGuid(0));
							// Collection stops at MaxLogSize ids, so only that many stale rows can
							// be removed in one background pass.
							if (todel.Count >= SyncEngine.MaxLogSize)
							{
								Log("WARN: " + tblName + " Too many rows for ForcedFullSync/BkSync; use FgSync\n");
								IssueTooManyRowsForBkSyncWarning(tblName);
								break;
							}
						}
					}
					if (todel.Count == 0)
						todel = null; // optimize delete step and skip execution
				}
				else
				{
					// Foreground forced sync deletes every row without a pending change before
					// downloading, plus activity parties pointing at this table.
					db.ExecuteNonQuery("DELETE FROM [" + tblName + "] WHERE " + keyName + " NOT IN (SELECT id FROM rs_changelog)");
					if (HasActivityPartyProperties(meta))
						db.ExecuteNonQuery("DELETE FROM activityparty WHERE activityidTarget=? AND activityid NOT IN (SELECT id FROM rs_changelog)", tblName);
				}
			}

			int actionCount = 0, skippedCount = 0, totalChangesR = 0;
			// if there are no rows in the table skip 'SELECT id FROM ..' (upd=>ins)
			bool tableHasRowsForSelectId = m_forceExistsCheck || tblName == "activitymimeattachment" || !db.IsTableEmpty(tblName);
			MultiInsertDataRecord multiInsertRcrd = null; // accumulate inserts when there was no previous data
			// For an empty table records are batched as plain inserts through
			// MultiInsertDataRecord instead of being written one by one.
			if (!tableHasRowsForSelectId)
				multiInsertRcrd = new MultiInsertDataRecord(db, tblName, true, Log);

			string idxCommands = null;
			if (anchor.IsFirstSync && !meta.UploadOnly)
			{
				// On a first foreground sync the table's non-automatic indexes are dropped for
				// faster loading and the table's CREATE INDEX script is kept to rebuild them
				// afterwards.
				if (!m_config.IsBackgroundSync)
				{
					StringBuilder dropIdxSb = new StringBuilder();
					StringBuilder sb = dropIdxSb;
					string sql = "select name from sqlite_master where type = 'index' and tbl_name == ? and sql NOTNULL";

					using (IDataReader indexReader = db.ExecuteReader(sql, tblName))
					{
						while (indexReader.Read())
						{
							string s = indexReader.GetString(0);
							// Names containing "autoindex" are skipped because SQLite creates
							// those indexes itself for constraints.
							if (s.IndexOf("autoindex") == -1)
								sb.Append("DROP INDEX [").Append(s).Append("];");
						}
					}
					try
					{
						if (dropIdxSb.Length > 0)
						{
							sql = dropIdxSb.ToString();
							db.ExecuteNonQuery(sql);
						}
						idxCommands = GetIndexScript(tblName);
					}
					catch (Exception ex)
					{
						// If dropping throws, GetIndexScript is not reached, idxCommands stays
						// null and no rebuild is attempted.
						LogException("DROP INDEX failed", ex);
					}
				}
			}

			IDataWriter w = null;

			bool syncSuccess = false;
			try
			{
				HashSet<Guid> listBootstrapped = null;

				// Truncates StartSync to whole seconds, e.g. 12:00:05.734 becomes 12:00:05.000,
				// before it is passed to entity.Read.
				DateTime localChangeDelta = anchor.StartSync.AddMilliseconds(-anchor.StartSync.Millisecond);
				using (remoteReader)
				{
					ServerEntity localEntity = null;	// current entity received from the CRM
					while (remoteReader.MoveNext())
					{
						ServerEntity entity = remoteReader.Current;

						// Anchor write barriers
						if (db.HasWaitingWriter())
						{
							// Before the checkpoint the writer is released and batched inserts are
							// flushed; rows may now exist, so later records use update-or-insert
							// and the pending-change set is reloaded.
							if (w != null) { w.Dispose(); w = null; }
							if (multiInsertRcrd != null) { multiInsertRcrd.Flush(); multiInsertRcrd = null; }
							tableHasRowsForSelectId = true;
							listBootstrapped = null;
							AnchorCheckPoint(db, anchor);
						}

						#region Process Server Change Entity

						// Process Server Change Entity
						if (entity == null)
						{
							// A null entity marks a batch boundary; the anchor is checkpointed
							// only when actionCount is a multiple of 20,000 and the previous item
							// was a real entity, so repeated markers do not checkpoint twice.
							if (actionCount % (20*1000) == 0 && localEntity != null)
							{
								multiInsertRcrd?.Flush();
								// Check point only after full number of entities was processed
								// This is not stable for rowVersion anyway so let the client handle case when some entities' changes were processed again..
								anchor.CheckPoint(null, SyncEngineSetup.SupportInterruptedEntitySync ? m_downloader.LastRowVersion : null);
							}

							OnlyCheckAbort();
							localEntity = null;
							continue;
						}
						else
							localEntity = entity;
						Guid serverChangeId = entity.GetKey(keyName);
						// A record the server returned is kept, so it is no longer a
						// forced-full-sync deletion candidate.
						todel?.Remove(serverChangeId);

						// The pre-decrement lets at most m_maxRecv - 1 records through; with
						// m_maxRecv = 1000 the 1000th record stops the loop, cancels pending
						// deletions and marks the table incomplete.
						if ((--maxReceiveLeft) <= 0)
						{
							Log("WARN: {0}: max # of objects received ({1}), the rest is ignored{2}\n", tblName, m_maxRecv - 1, todel == null || todel.Count == 0 ? string.Empty : " (ForcedFullSync on this entity requires FgSync)");
							todel = null;	// can't tell whether the data were synced all 
							IssueTooManyRowsWarning(tblName);
							anchor.TableIncomplete = true;
							break;
						}

						if (!m_bUseDownloader)
							m_nRecv++;
						// Progress is reported every 100 records.
						if ((++actionCount % 100) == 0)
							UpdateTableProgress(progressMsg, actionCount);

						/////////////// HERE THE DATA IS PERSISTED TO THE DATABASE ////////////////////
						if (listBootstrapped == null)
							listBootstrapped = GetUserChanges(db, tblName, tableHasRowsForSelectId);
						// A record is written when it has no pending local change, or when
						// conflict resolution lets the server version win; otherwise it is counted
						// as skipped.
						if (!listBootstrapped.Contains(serverChangeId) || ResolveDownloadConflict(db, meta, serverChangeId))
						{
							if (w == null)
								w = db.OpenTableOnPrimaryKey(tblName, null);
							IWritableDataRecord wr = tableHasRowsForSelectId ? w.CreateWriteRecord(serverChangeId) : w.CreateInsertRecord();

							if (changedRecords != null && !wr.IsInsertRecord)
							{
								// rowversion based download won't distinguish true server changes from
								// synchronization artifacts caused by snapshot replication from Dynamics
								// so we have to filter it further..
								bool eq = true;
								// A versionnumber below the anchor's row version leaves the id out
								// of changedRecords, e.g. anchor 5000 and received 4990; a missing
								// or non-long versionnumber keeps it in.
								if (rowVersion > 0 && entity.TryGetValue("versionnumber", out object rowVersionObj))
								{
									if (rowVersionObj is long rv && rv < rowVersion)
										eq = false;
								}
								if (eq)
									changedRecords.Add(serverChangeId);
							}
							if (downloadedRecords != null)
								downloadedRecords.Add(serverChangeId);

							// HTML stripping happens here only for direct fetches.
							if (!m_bUseDownloader)
								EntityDownloader.StripHtml(entity, tblName);
							entity.Read(wr, predicate, localChangeDelta);
							if ((meta.Attributes & EntityAttributes.IsActivity) != 0)
								ActivityReceived(db, meta, serverChangeId, entity);
							if (useBinaryContent)
								AttachmentReceived(true, meta, serverChangeId, entity, db, wr, binaryProperty);
							/////////// store to the database finishes here!! 
							if (multiInsertRcrd != null)
								multiInsertRcrd.Add(wr); // wr will be finalized in Flush
							else
								wr.Update();
							syncOccured = true;
						}
						else
							skippedCount++;

						#endregion
					}
					// Writes the inserts still batched after the last received record.
					if (multiInsertRcrd != null)
						multiInsertRcrd.Flush();
					ForceUpdateProgress();
				}

				// Try to recreate indexes when the data set is created
				if (idxCommands != null)
				{
					// Adding IF NOT EXISTS keeps the rebuild from failing on indexes that already
					// exist.
					if (idxCommands.IndexOf("IF NOT EXISTS") < 0)
						idxCommands = idxCommands.Replace("CREATE INDEX", "CREATE INDEX IF NOT EXISTS");
					var t1 = Environment.TickCount;
					db.ExecuteNonQuery(idxCommands);
					var gt = Environment.TickCount - t1;
					// Only rebuilds that took more than 300 ms are logged.
					if (gt > 100 && gt > 300)
						LogDetails("(" + gt + "ms) " + idxCommands);
				}
				syncSuccess = true;
			}
			finally
			{
				// Runs on abort or exception as well, so the row version reported by the fetch is
				// stored and the writer released even when the download fails.
				if (!string.IsNullOrEmpty(fetchParams.MinActiveRowVersion))
					anchor.MaxRowVersion = fetchParams.MinActiveRowVersion;
				if (w != null)
					w.Dispose();
				if (!syncSuccess)
				{
					string aux = tblName + ": " + actionCount + " fetched before download abort";
					if (totalChangesR > 0)
						aux += "; out of them permanently stored: " + totalChangesR;
					Log(aux + "\n");
				}
			}
			if (actionCount > 0)
			{
				if (skippedCount == 0)
					LogDetails(tblName + ": " + actionCount + " fetched");
				else
					LogDetails(tblName + ": " + actionCount + " fetched (out of them " + skippedCount + " ignored)");
				// Skipped records are not counted as changes.
				m_changeCounts[meta.Name] += actionCount - skippedCount;
			}
			// todel is null in foreground sync, when nothing was collected, or after the receive
			// limit was hit.
			if (todel?.Count > 0)
			{
				int cntDeleted = DelRecords(db, tblName, keyName, todel);
				if (cntDeleted > 0)
				{
					m_changeCounts[meta.Name] += cntDeleted;
					LogDetails("ForcedFullSync: " + tblName + ": " + cntDeleted + " old records deleted");
				}
			}
			return syncOccured;
		}

		/// <summary>
		/// Returns true only when the received server version should overwrite the local record.
		/// Foreground sync, a missing changelog row, or a row with an exception kind or text set
		/// always refuse.
		/// </summary>
		bool ResolveDownloadConflict(IDatabase db, MetaEntity meta, Guid id)
		{
			bool wasDelete = false;
			bool deviceUploadError = false;

			// read the stored changelog element for the record
			using (IDataReader r = db.ExecuteReader("SELECT exkind, extext, type FROM rs_changelog WHERE id=?", id))
			{
				if (r.Read())
				{
					int? status = r.GetSafeInt32(0);
					string reason1 = r.GetSafeString(1);

					wasDelete = (int)ChangeType.Deletion == r.GetInt32(2);
					deviceUploadError = !status.HasValue && reason1 == null;
				}
			}

			// Creates uniform result in all cases
			bool RefuseHandling()
			{
				LogDetails(meta.Name + "[" + id + "]: Server change vs Failed client upload => Server changes ignored; use SyncErrorsForm to reapply them.");
				return false;
			}
			if (!m_config.IsBackgroundSync)
				return RefuseHandling();
			if (!deviceUploadError)
				return RefuseHandling();

			// Determine attributes and thus the conflict resolution outcome..
			ConflictResolution resolution = ConflictResolution.ServerEntityWins;
			if ((meta.Attributes & EntityAttributes.DeviceEntityWins) != 0)
				resolution = ConflictResolution.DeviceEntityWins;
			else if ((meta.Attributes & EntityAttributes.CustomConflictResolution) != 0)
				resolution = ConflictResolution.CustomHandling;

			// Produces text such as "Device:Update|Server:Update -> ServerEntityWins" for the log.
			string s = (wasDelete ? "Device:Delete" : "Device:Update") + "|" + "Server:Update" + " -> " + resolution.ToString();
			string name = GetRecordName(db, meta, id);
			// add user friendly record description if present
			string label = GetRecordLabel(meta, id, name);
			Log("Conflict: " + label + ": " + s + "\n");

			// Removing the changelog row drops the local change so the server version is written.
			if (resolution == ConflictResolution.ServerEntityWins)
			{
				ClearSyncMark(db, id);
				return true;
			}
			if (resolution == ConflictResolution.DeviceEntityWins)
			{
				// Device-wins keeps the local change and marks the changelog row; custom handling
				// leaves the row untouched; both make the caller skip the record.
				db.ExecuteNonQuery("UPDATE rs_changelog SET exkind=?, extext=? WHERE id=?", (int)ExceptionKind.ConflictResolvedAsDeviceWins, "" /* Server change ignored */, id);
			}
			return false;
		}

		static public int DelRecords(IDatabase db, string table, string key, IEnumerable<Guid> ids)
		{
			int cntDeleted = 0, inListSize = 0;
			// Ids are written as blob literals X'...' into an IN list.
			string sqc = "DELETE FROM [" + table + "] WHERE " + key + " IN(";

			StringBuilder sb = new StringBuilder();  // List all primary keys in DELETE .. WHERE pkid in (X'days'....) expression; X'days' => BLOB(id)
			using (ITransaction tran = db.BeginTransaction())
			{
				foreach (var delId in ids)
				{
					if (sb.Length > 0)
						sb.Append(',');
					sb.Append("X'");
					DataConvert.SerializeGuid(sb, delId);
					sb.Append('\'');
					// Statements are issued in batches of 200 ids inside one transaction, e.g. 450
					// ids give batches of 200, 200 and 50; an empty sequence runs no statement.
					if ((++inListSize) < 200)
						continue;
					string s = sqc + sb.Append(')').ToString();
					int n = db.ExecuteNonQuery(s);
					cntDeleted += n;
					sb.Clear();
					inListSize = 0;
				}
				if (inListSize > 0)		// the remainder
				{
					string s = sqc + sb.Append(')').ToString();
					int n = db.ExecuteNonQuery(s);
					cntDeleted += n;
				}
				tran.Commit();
			}
			return cntDeleted;
		}

		private void ActivityReceived(IDatabase db, MetaEntity meta, Guid activityId, ServerEntity entity)
		{
			// Returns immediately for entities with activity-party properties; only other
			// activities get their singular party properties updated here.
			if (SyncEngine.HasActivityPartyProperties(meta))
				return;
			foreach (var p in ActivityParty.SingluarPartyProperties)
			{
				if (meta[p] == null)
					continue;
				// A party is updated only when both the value and its "Target" companion are
				// present and the value is a Guid.
				if (!entity.TryGetValue(p, out object val)
					|| !entity.TryGetValue(p + "Target", out object targetObj))
					continue;
				var prop = meta[p];
				if (prop != null && val != null && val is Guid id)
					ActivityParty.UpdateSingularParty(db, activityId, prop, id, (string)targetObj);
			}
		}
		#endregion

		#region Sync helper functions

		// Main synchronization function that syncs all synchronized entities from the list of entityList
		// progressMax gives initial estimate of the # of entities to be synchronized
		private void SyncEntities(IDatabase db, Anchor syncAnchor, List<MetaEntity> entityList, SyncFilter syncFilter, int progressMax, HashSet<string> toDeleteEntities, List<string> unchangedEntities, out List<Guid> lists)
		{
			lists = null;
			SetSyncTitle("Downloading");

			if (m_bUseDownloader)
			{
				m_downloader = new EntityDownloader(m_maxRecv, IncrementDownloadCounter);
				int priority = 0;
				// The download priority is the index of the first "sf_contentdocument" entry, or 0
				// when absent; hasAnyDependents only ends the scan early.
				if (Configuration.Instance.Settings.IsConnectedToSalesforce)
				{
					// if there are some dependent entities in the sync list, sync them from the top of the list
					// this is to be able to sync sf_contentdocumentlink => sf_contentdocument dependent table
					// both these tables have some info about files so it is beneficial to have it downloaded first
					bool hasAnyDependents = false;
					int firstContentDocument = -1;
					for (int i = 0; i < entityList.Count; i++)
					{
						var meta = entityList[i];
						hasAnyDependents |= meta.Attributes.HasFlag(EntityAttributes.HasSyncDependents);
						
						if (firstContentDocument == -1 && meta.Name == "sf_contentdocument")
							firstContentDocument = i;
						
						if (firstContentDocument != -1 && hasAnyDependents) 
							break;
					}
					if (firstContentDocument > -1)
						priority = firstContentDocument;
				}
				m_downloader.BeginDownload(syncAnchor, entityList, m_service, syncFilter, m_advancedSetup, unchangedEntities, priority);
			}

			try
			{
				var max = progressMax;
				int processed = 1;
				foreach (MetaEntity meta in entityList)
				{
					using (TableSyncAnchor tableAnchor = syncAnchor.BeginTableSync(db, meta.Name))
					{
						bool commit = true;
						try
						{
							bool somethingChanged;
							// Full sync is forced by the ForceStrictSync attribute or when the
							// entity is listed for deletion.
							bool forceFullSync = (meta.Attributes & EntityAttributes.ForceStrictSync) != 0 || toDeleteEntities.Contains(meta.Name);
							List<Guid> changedActivities, downloadedLists;
							somethingChanged = ClientBasedSyncTable(db, tableAnchor, meta, syncFilter, out changedActivities, out downloadedLists, forceFullSync);

							if (somethingChanged)
							{
								DownloadActivityParty(db, tableAnchor, meta, syncFilter, changedActivities);
								// When "list" records were downloaded the table anchor is left
								// uncommitted and their ids are returned through lists.
								if (downloadedLists != null && downloadedLists.Count > 0)
								{
									lists = downloadedLists;
									commit = false;
								}
							}
							if (commit)
								tableAnchor.Commit();
							EntityAttachmentsDone(meta);
						}
						catch (Exception)
						{
							Log("Exception while syncing: " + meta.Name + "\n");
							// The rethrow leaves the table anchor uncommitted when the using block
							// disposes it.
							throw;
						}

						SetProgress(processed++, max);
					}
				}
			}
			finally
			{
				// The downloader is closed even after an exception, and its summary is appended to
				// the sync details.
				if (m_downloader != null)
				{
					string s = m_downloader.Close();
					m_syncDetails.AppendLine().Append(s);
					m_downloader = null;
				}
			}

		}

		private static void LogDeleteLocalNonMatching(StringBuilder sb, string label, int cntDeleted, int dt)
		{
			// Appends only when more than 200 rows were deleted or it took over 300 ms, e.g.
			// "account", 250 rows, 120 ms appends "account*250 ".
			if (cntDeleted > 200 || dt > 300)
			{
				sb.Append(label).Append('*').Append(cntDeleted);
				if (dt > 300)
					sb.Append('/').Append(dt).Append("ms ");
				else
					sb.Append(' ');
			}
		}

		public static string Cleanup(IDatabase db, Configuration config)
		{
			List<MetaEntity> entityList = EntitySyncOrderAlgorithm.Execute();
			// Builds a standalone engine with only the configuration, then presets each entity's
			// change count to 1 before the deletion runs.
			SyncEngine engine = new SyncEngine() { m_config = config, m_serviceVersion = config.Settings.CrmWebServiceVersion };
			engine.m_changeCounts = new Dictionary<string, int>();
			foreach (string entityName in Metadata.Entities.Keys)
				engine.m_changeCounts[entityName] = 1;
			SyncFilter syncFilter = new SyncFilter(config);
			StringBuilder sb = new StringBuilder(syncLogCleanupMark);
			int start = Environment.TickCount;
			int cntDeleted = engine.DeleteLocalNonMatching(db, Configuration.Instance.Settings.IsConnectedToSalesforce, entityList, syncFilter, sb, null);
			// The result begins with syncLogCleanupMark and ends with the elapsed time and the
			// total deleted count.
			sb.Append("Sum:").Append(Environment.TickCount - start).Append("ms, Deleted ").Append(cntDeleted).Append(" />");
			return sb.ToString();
		}
		#endregion
	}
}
