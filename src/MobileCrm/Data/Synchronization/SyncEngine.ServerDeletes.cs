using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Linq;
using System.Globalization;

using Renvaren.Data;
using Renvaren.Common;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		internal static bool TableHasAtLeastXRows(IDatabase db, string table, int x)
		{
			if (x < 50000)
			{
				try//workaround: can be very slow if CPU is to slow or with very big tables
				{
					var sqlL = "SELECT COUNT(*) FROM (SELECT rowid FROM [" + table + "] LIMIT " + x.ToString() + ")";
					return (long) db.ExecuteSingleScalar(sqlL) >= x;
				}
				catch (Exception) { }
			}
			return (long) db.ExecuteSingleScalar("SELECT COUNT(*) FROM [" + table + "]") >= x;
		}

		private Dictionary<int, int> GetServerDeleteCounts(string fromTime, Dictionary<int, MetaEntity> items, out string errStatus)
		{
			errStatus = "CantGetServerDeleteCounts";
			Dictionary<int, int> result = new Dictionary<int, int>();
			MetaEntity mtAll = new MetaEntity("xxx", null, null, 4567, 0, 0);
			mtAll.Add(new MetaProperty("cnt", CrmType.Integer));
			mtAll.Add(new MetaProperty("type", CrmType.Integer));


			// first try to get aggregates in one query
			var fetchAll = "<fetch no-lock='true' mapping='logical' aggregate='true'>\r\n" +
				"\t<entity name='renvaren_mobiletracking' alias='t'>\r\n" +
				"\t\t<attribute name='renvaren_objecttypecode' alias='type' groupby='true'/>\r\n" +
				"\t\t<attribute name='renvaren_mobiletrackingid' alias='cnt' aggregate='count'/>\r\n" +
				"\t\t<filter type='and'>\r\n" +
				"\t\t\t<condition attribute='createdon' operator='ge' value='{0}' />\r\n" +
				"\t\t</filter>\r\n" +
				"\t</entity>\r\n" +
				"</fetch>";

#if DEBUG
			int t0 = Environment.TickCount;
#endif
			int nEntities = 0;
			try
			{
				string fetchXmlAll = string.Format(fetchAll, fromTime);
				foreach (ServerEntity tmp in this.m_service.ExecuteFetch(fetchXmlAll, false, 500, int.MaxValue, 0, mtAll.FindProperty))
				{
					nEntities++;
					int typeCode = (int)tmp["type"];
					MetaEntity m = null;
					if (items.TryGetValue(typeCode, out m))
					{
						int cnt = (int)tmp["cnt"];
						result[m.ObjectTypeCode] = cnt;
					}
				}
				if (result.Count > 0)
				{
					//all records of these entities in renvaren_mobiletracking are older than from_date => mark them that they don't need to be checked
					foreach (MetaEntity meta in items.Values)
					{
						if (!result.ContainsKey(meta.ObjectTypeCode))
							result[meta.ObjectTypeCode] = 0;
					}
				}

#if DEBUG
				Log("Fetched " + nEntities.ToString() + " summaries in " + (Environment.TickCount - t0).ToString() + " ms\n");
#endif
				return result;
			}
			catch (Exception ex)
			{
				//SD 4.7 returned faultcode='a:1' faultstring='AggregateQueryRecordLimit has been exceeded for this query. The record limit value is '50000'
				if (ex.Message.IndexOf("AggregateQueryRecordLimit") < 0)
				{
					if (ex.Message.IndexOf("entity with a name = 'renvaren_mobiletracking' was not found in the MetadataCache") >= 0)
						errStatus = "DelPluginNotInstalled";
					else if (ex.Message.IndexOf("DelPluginNoReadPrivilege") >= 0)
						errStatus = "CantGetServerDeleteCounts";
					else
						Log("Fetch renvaren_mobiletracking aggregates: " + ex.Message + "\n");
					return null;
				}
				Log("Fetch renvaren_mobiletracking aggregates: AggregateQueryRecordLimit exceeded\n");
			}

			//if strange (may be bug in sd 4.7) or >50.000 delete records (=> just a partial sync) do a "slow fetch". performace tested on sd 4.3: fetch by entity: 18ms/entity versus fetch all: 706 ms for 2 records
			var fetchOne = "<fetch no-lock='true' mapping='logical' aggregate='true'>\r\n" +
				"\t<entity name='renvaren_mobiletracking'>\r\n" +
				"\t\t<attribute name='renvaren_tracking' alias='cnt' aggregate='count'/>\r\n" +
				"\t\t<filter type='and'>\r\n" +
				"\t\t\t<condition attribute='createdon' operator='ge' value='{0}' />\r\n" +
				"\t\t\t<condition attribute='renvaren_objecttypecode' operator='eq' value='{1}' />\r\n" +
				"\t\t</filter>\r\n" +
				"\t</entity>\r\n" +
				"</fetch>";

			//go thru items List Collection and not thru result Dictionary, because COUNT returns 0 records if no delete exists => 0 must not stored in result to distinct this case from error
			foreach (MetaEntity meta in items.Values)
			{
				string fetch = string.Format(CultureInfo.InvariantCulture, fetchOne, fromTime, meta.ObjectTypeCode);
#if DEBUG
				t0 = Environment.TickCount;
#endif
				try
				{
					ServerEntity tmp = this.m_service.ExecuteFetch(fetch, false, 500, int.MaxValue, 0, mtAll.FindProperty).FirstOrDefault();
					if (tmp != null)
					{
						int cnt = (int)tmp["cnt"];
						result[meta.ObjectTypeCode] = cnt;
					}
				}
				catch (Exception ex)
				{
					bool bMaxRowsReached = (ex.Message.IndexOf("AggregateQueryRecordLimit") >= 0);
					Log("Fetch COUNT(renvaren_mobiletracking." + meta.Name + "): " + (bMaxRowsReached ? "AggregateQueryRecordLimit exceeded" : ex.Message) + "\n");
					if (bMaxRowsReached)
						result[meta.ObjectTypeCode] = int.MaxValue;
					else
						return null;
				}
				finally
				{
#if DEBUG
					Log("Fetched summary of renvaren_mobiletracking." + meta.Name + " in " + (Environment.TickCount - t0).ToString() + " ms\n");
#endif
				}
			}
			return result;
		}


		private bool AnalyzeServerDeletes(IDatabase db, SyncEngine.TableTester tblTester, string fromTime, Dictionary<int, MetaEntity> items, out List<MetaEntity> toDelete)
		{
			toDelete = new List<MetaEntity>();
			m_syncDetails.Append(" <Analyze");

			int t0 = Environment.TickCount;

			string errStatus;
			Dictionary<int, int> counts = GetServerDeleteCounts(fromTime, items, out errStatus);

			m_syncDetails.Append(" Tim=").Append(Environment.TickCount - t0).Append("ms");
#if DEBUG
			Log("GetCounts finished in " + (Environment.TickCount - t0).ToString() + " ms\n");
#endif

			if (counts == null)
			{
				m_syncDetails.Append(' ').Append(errStatus).Append("/>");
				return false;
			}

			int TablesWithManyDeletes = 0, UnchangedTbls = 0;
			foreach (var count in counts) //delete not changed entities from dictonary (if changed or failed => much records from this entity will be deleted by DelPlugin => no need to call it for this entity)
			{
				int typeCode = count.Key;
				int cnt = count.Value;
				MetaEntity meta = null;
				if (items.TryGetValue(typeCode, out meta))
				{
					if (cnt == 0)
					{
						items.Remove(typeCode);
						UnchangedTbls++;
					}
					else if (cnt >= 30)
					{
						if (cnt > m_maxRecv / 4 || !TableHasAtLeastXRows(db, meta.Name, cnt * 5))
						{
							if (TablesWithManyDeletes++ == 0)
								m_syncDetails.Append(" TblsWithManyDeletes:");
							m_syncDetails.Append(' ').Append(meta.Name).Append("=");
							if (cnt == int.MaxValue)
								m_syncDetails.Append("max");
							else
								m_syncDetails.Append(cnt);

							if (!tblTester.TableChanged(meta.Name))
							{
								toDelete.Add(meta);
								items.Remove(typeCode);
							}
						}
					}
				}
			}
			if (items.Count == 0 && toDelete.Count == 0)
				m_syncDetails.Append(" NoSvrChanges/>");
			else
				m_syncDetails.Append(" UnchangedTbls=").Append(UnchangedTbls).Append("/>");
			return true;
		}

		private static bool TrackEntity(MetaEntity e)
		{
			return e.CanRead() && e.IsEnabled && (e.Attributes & MetaEntity.Attrib.NoTracking) == 0 && !e.UploadOnly &&
				!ExcludedEntityNames.Contains(e.Name);
		}

		/// <summary>
		/// Generic sync delete implementation for entities tracked by the mobile deleting plugin (which writes deletes to renvaren_mobiletracking entity).
		/// </summary>
		private void SyncServerDeleteRenvarenPlugin(IDatabase db, Anchor syncAnchor, List<MetaEntity> entities, HashSet<string> toDeleteEntities)
		{
			if (m_service.ServerVersion == SharedBatchSize)
			{//old SharedRequests. 
				if (m_service is SalesforceService)
				{
					XrmSyncDelete(db, syncAnchor, forSalesforce: true);
					SalesforceSyncDelete(db, syncAnchor, toDeleteEntities);
				}
				else
					XrmSyncDelete(db, syncAnchor, forSalesforce: false);

				return;
			}

			if (m_service.ServerVersion < 5)
				return;

			DateTime t1 = DateTime.UtcNow;
			string name;
			DateTime? fromDate;
			syncAnchor.GetTableLastSync("rs_delete_tracking", out name, out fromDate);
			if (fromDate == null)
			{
				syncAnchor.MarkTableSynced(db, "rs_delete_tracking", t1, null);
				return;
			}
			var fromDateSrvTimeString = m_service.ToServerTime(fromDate.Value);

			Dictionary<int, MetaEntity> items = entities.Where(e => TrackEntity(e)).ToDictionary(e => e.ObjectTypeCode);

			var tblTester = new SyncEngine.TableTester(db);

			DelPluginOpen();
			int t0 = Environment.TickCount;
			List<MetaEntity> toDelete;
			if (!AnalyzeServerDeletes(db, tblTester, fromDateSrvTimeString, items, out toDelete))
			{
				m_syncDetails.Append(" />");
				return;
			}

			if (toDelete.Count > 0) //it's OK SD doesn't support truncate and doesn't support transactions - worst case in plugin means trying to delete some records twice which is OK
			{
				m_syncDetails.Append(" <TblCleared");

				using (var tr = db.BeginTransaction())
				{
					foreach (MetaEntity deletedMeta in toDelete)
					{
						string entityname = deletedMeta.Name;
						db.ExecuteSingleNonQuery("DELETE FROM [" + entityname + "]");
						syncAnchor.RemoveSyncMark(db, entityname);
						if ((deletedMeta.Attributes & MetaEntity.Attrib.NN) == 0)
							db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE entityname=?", entityname);
						else
							db.ExecuteSingleNonQuery("DELETE FROM rs_changelognn WHERE entityname=?", entityname);
						m_syncDetails.Append(' ').Append(entityname);
					}
					tr.Commit();
				}
				m_syncDetails.Append("/>");
			}
			if (items.Count == 0)
			{
				syncAnchor.MarkTableSynced(db, "rs_delete_tracking", t1, null);
				m_syncDetails.Append(" />");
				return;
			}

			CheckAbort();

			var meta_rt = new MetaEntity("renvaren_mobiletracking", "renvaren_mobiletrackingid", null, 4567, 0, 0);
			meta_rt.Add(new MetaProperty("renvaren_mobiletrackingid", CrmType.UniqueIdentifier));
			meta_rt.Add(new MetaProperty("renvaren_tracking", CrmType.String));
			meta_rt.Add(new MetaProperty("renvaren_objecttypecode", CrmType.Integer));
			meta_rt.Add(new MetaProperty("renvaren_action", CrmType.Integer)); // Create = 1, Delete = 2
			Fetch fetch = new Fetch();
			fetch.Entity = new MobileCrm.Data.FetchXml.Entity();
			fetch.Entity.Name = meta_rt.Name;
			fetch.Entity.Meta = meta_rt;
			fetch.Entity.AddAttribute("renvaren_tracking", true);
			fetch.Entity.AddAttribute("renvaren_objecttypecode", true);
			fetch.Entity.AddAttribute("renvaren_action", true);
			fetch.Entity.OrderBy("renvaren_objecttypecode", false);
			fetch.NoLock = "true";
			Filter filter = fetch.Entity.Filter;
			filter.Where("createdon", "ge", fromDateSrvTimeString);
			filter.In("renvaren_objecttypecode", items.Keys);

			MetaEntity meta = null;
			string cmdNN = null;
			HashSet<Guid> changed_recs = null;
			bool IsNN = false;
			var DeletedEntityList = new List<Guid>();

			try
			{
				int pageSize = 2500;

				using (CheckEmptyEnumerator<ServerEntity> serverData = new CheckEmptyEnumerator<ServerEntity>(this.m_service.ExecuteFetch(fetch, new FetchRequestParams()
				{
					PageSize = pageSize
				})))
				{
					if (serverData.IsEmpty())
					{
						syncAnchor.MarkTableSynced(db, "rs_delete_tracking", t1, null);
						return;
					}

					//transactions disabled - SD & SF don't need it
					using (TableSyncAnchor tsAnchor = syncAnchor.BeginTableSync(db, "rs_delete_tracking"))
					{
						int i = 0;
						for (; serverData.MoveNext(); i++)
						{
							ServerEntity entity = serverData.Current;
							if (i % pageSize == 0) //check user changes only on every pageSize deleted item
							{
								if (db.HasWaitingWriter())
									AnchorCheckPoint(db, tsAnchor);
								CheckAbort();
							}

							object renvaren_tracking;
							object renvaren_objecttypecode;
							object renvaren_action;
							if (entity.TryGetValue("renvaren_tracking", out renvaren_tracking) &&
								entity.TryGetValue("renvaren_objecttypecode", out renvaren_objecttypecode) &&
								entity.TryGetValue("renvaren_action", out renvaren_action))
							{
								int entityCode = (int)renvaren_objecttypecode;
								bool isNavigation = 2.Equals(renvaren_action); // 2 = Delete
								if (meta == null || meta.ObjectTypeCode != entityCode)
								{
									if (DeletedEntityList.Count > 0)
										CheckEntityAccess(db, changed_recs, meta, DeletedEntityList);
									cmdNN = null;
									changed_recs = null;

									if (!items.TryGetValue(entityCode, out meta))
										continue;

									IsNN = (meta.Attributes & MetaEntity.Attrib.NN) != 0;
									if (IsNN)
										cmdNN = CreateNNDeleteCommand(meta);
									else
										changed_recs = tblTester.GetChangedRecords(meta.Name);
								}
								if (IsNN)
									DeleteLocalNNRecord(db, cmdNN, (string)renvaren_tracking);
								else
								{
									Guid recKey;
									if (TryParseGuid((string)renvaren_tracking, out recKey))
									{
										if (isNavigation)
										{
											DeletedEntityList.Add(recKey);
											if (DeletedEntityList.Count > 500)
												CheckEntityAccess(db, changed_recs, meta, DeletedEntityList);
										}
										else
											DeleteLocalRecord(db, changed_recs, recKey, meta);
									}
								}
							}
						}
						if (DeletedEntityList.Count > 0)
							CheckEntityAccess(db, changed_recs, meta, DeletedEntityList);
						tsAnchor.Commit();
					}
				}
			}
			catch (MobileCrm.Data.UserAbortException) { throw; }
			catch (Exception ex)
			{
				LogException("DeletePluginError", ex);
			}
			finally
			{
				DelPluginClose(t0);
			}
		}

		/// <summary>
		/// Open XML tag and clear variables used in delete plugin statistics.
		/// </summary>
		private void DelPluginOpen(bool xrmSalesforce = false)
		{
			SetSyncTitle("ServerDeletes");
			m_syncDetails.AppendLine().Append(xrmSalesforce ? "<SyncDeletesXRM" : "<SyncDeletes");
			m_nConflicts = 0;
			m_nDeletes = 0;
			m_nnDeletes = 0;
			m_nFetches = 0;
		}

		/// <summary>
		/// Close XML tag written by delete plugin open and write stats.
		/// </summary>
		private void DelPluginClose(int t0)
		{
			if (m_nFetches > 0)
				m_syncDetails.Append(" Fetches=").Append(m_nFetches);
			if (m_nDeleteAttempts > 0)
				m_syncDetails.Append(" DeleteAttempts=").Append(m_nDeleteAttempts);
			if (m_nDeletes > 0)
				m_syncDetails.Append(" Deletes=").Append(m_nDeletes);
			if (m_nnDeletes > 0)
				m_syncDetails.Append(" nnDeletes=").Append(m_nnDeletes);
			if (m_nConflicts > 0)
				m_syncDetails.Append(" Conflicts=").Append(m_nConflicts);
			m_syncDetails.Append(" Tim=").Append(Environment.TickCount - t0).Append("/>");
			m_nConflicts = 0;
			m_nDeletes = 0;
			m_nnDeletes = 0;
			m_nFetches = 0;
		}

		/// <summary>
		/// Query server if records exists in local DB - safety check for breaked sync/integration.
		/// </summary>
		private void CheckEntityAccess(IDatabase db, HashSet<Guid> userChanges, MetaEntity meta, List<Guid> list, bool calledFromSyncShared = false)
		{
			string pk = meta.PrimaryKeyName;

			Fetch fetch = new Fetch(meta.Name);
			fetch.Entity.AddAttribute(meta.PrimaryKeyName, false);
			fetch.Entity.Filter.In(pk, list);
			var kvsrv = new Dictionary<Guid, Guid>();
			foreach (Guid g in list)
				kvsrv[g] = g;

			m_nFetches++;
			foreach (ServerEntity row in this.m_service.ExecuteFetch(meta, fetch))
			{
				Guid key = (Guid)row[pk];
				kvsrv.Remove(key);
			}
			var toDel = kvsrv.Keys.ToArray();
			DeleteLocalRecords(db, toDel, meta, userChanges);
			list.Clear();
		}

		/// <summary>
		/// Delete record from database and write count to m_nDeletes if record inserted, updated etc. was found in changlog and it was deleted during syncing.
		/// </summary>
		private void DeleteLocalRecord(IDatabase db, HashSet<Guid> changedRecords, Guid recid, MetaEntity meta, bool calledFromSyncShared = false)
		{
			if (changedRecords != null && changedRecords.Contains(recid))
			{
				// error => get server version of all columns => Merge
				using (System.Data.IDataReader reader = SqlTableProvider.CreateReader(db, meta, " AND RS_PRIMARYKEY=?", recid))
				{
					reader.Read();
					bool remerge;
					int retval = HandleConflictCallback(db, meta, reader, null, out remerge, null, calledFromSyncShared);
					if (retval != 1)
					{
						m_nConflicts++;
						return; //break changes or restore record.
					}
				}

				// user says overwrite the db record: kill the changelog
				db.ExecuteSingleNonQuery("DELETE FROM [rs_changelog] WHERE [id]=?", recid);
			}

			//it's OK check info - plugins delete twice (CMIC & XRM), SF may delete twice too(only it's plugin deletes the record, but does not delete multiple deletes tracking)
			if (db.ExecuteNonQuery("DELETE FROM [" + meta.Name + "] WHERE [" + meta.PrimaryKeyName + "]=?", recid) > 0)
			{
				m_nDeletes++;
				++m_changeCounts[meta.Name];
			}
		}

		/// <summary>
		/// Delete multiple record by IDs, split it to batches of 200 (at most 400) in one statement. Write count to m_nDeletes, and user changes to m_changeCounts. If user change exists, delete it one by one using DeleteLocalRecord and remove it from IDs.
		/// </summary>
		private void DeleteLocalRecords(IDatabase db, Guid[] ids, MetaEntity meta, HashSet<Guid> userChanges)
		{
			if (ids.Length == 0)
				return;

			if (userChanges != null)
			{
				var doneList = new List<Guid>();
				ITransaction tr = null;
				try
				{
					foreach (Guid id in ids)
					{
						if (userChanges.Contains(id))
						{
							if (tr == null)
								tr = db.BeginTransaction(); //start transaction only if we need it
							DeleteLocalRecord(db, userChanges, id, meta);
							doneList.Add(id);
						}
					}
					if (tr != null)
						tr.Commit();
				}
				finally
				{
					if (tr != null)
						tr.Dispose();
				}
				if (doneList.Count > 0) //remove changes from ids to call massive delete command and ensure DelPlugNoOrphan integrity
					ids = ids.Where(id => !doneList.Contains(id)).ToArray();
			}

			const int batchSize = 200;
			StringBuilder sb;
			for (int B0 = 0; B0 < ids.Length; )
			{
				int B = ids.Length - B0;
				if (B > 2 * batchSize)
					B = batchSize;
				var arrArgs = ids.Skip(B0).Take(B).Select((Guid i) => (object)i).ToArray();
				B0 += B;

				sb = new StringBuilder("?");
				if (arrArgs.Length > 1)
					sb.Insert(1, ",?", arrArgs.Length - 1);
				int nDeleted = db.ExecuteNonQuery("DELETE FROM [" + meta.Name + "] WHERE [" + meta.PrimaryKeyName + "] IN (" + sb + ")", arrArgs);

				if (nDeleted > 0)
				{
					m_nDeletes += nDeleted;
					m_changeCounts[meta.Name] += nDeleted;
				}
			}
		}
		/// <summary>
		/// Create delete command for NN table by its first two columns. This command is executed for every record.
		/// </summary>
		private string CreateNNDeleteCommand(MetaEntity meta)
		{
			StringBuilder cmd = new StringBuilder();
			cmd.Append("DELETE FROM [").Append(meta.Name).Append("] WHERE [");

			using (var en = meta.Properties.Take(2).Select((MetaProperty f) => f.Name).GetEnumerator())
			{
				en.MoveNext();
				cmd.Append(en.Current).Append("]=? AND [");
				en.MoveNext();
				cmd.Append(en.Current).Append("]=?");
			}
			return cmd.ToString();
		}

		/// <summary>
		/// Deletes record from NN table. Delete info is only a string with two guids inside.
		/// </summary>
		/// <param name="db">Local database.</param>
		/// <param name="sql">Delete command created by CreateNNDeleteCommand.</param>
		/// <param name="cmd">Comma separated pair of guids.</param>
		private void DeleteLocalNNRecord(IDatabase db, string sql, string cmd)
		{
			string[] values = cmd.Split(',');
			Guid fk1, fk2;
			if (values.Length == 2 && TryParseGuid(values[0], out fk1) && TryParseGuid(values[1], out fk2))
			{
				int cnt = db.ExecuteNonQuery(sql, fk1, fk2);
				if (cnt > 0)
				{
					db.ExecuteSingleNonQuery("DELETE FROM rs_changelognn WHERE fk1=? AND fk2=?", fk1, fk2);
					m_nnDeletes++;
				}
			}
		}

		/// <summary>
		/// Tryes to parse guid, returns true if result is valid guid and false if it is not valid guid.
		/// </summary>
		private static bool TryParseGuid(string text, out Guid guid)
		{
			try
			{
				guid = new Guid(text);
				return true;
			}
			catch { }
			guid = Guid.Empty;
			return false;
		}

		private void SalesforceSyncDelete(IDatabase db, Anchor syncAnchor, HashSet<string> toDeleteEntities)
		{
			const int DaysSalesforceKeepsDeleted = 15;
			//do not sync deletes when lastSyncDate older than 15 days
			DateTime since;
			using (var tsAnchor = syncAnchor.BeginTableSync(db, "salesforcedeleted"))
			{
				if (tsAnchor.LastSyncDate == null)
				{
					tsAnchor.Commit(); //create anchor record so we don't do any harm also for brand new tables
					return;
				}
				since = tsAnchor.LastSyncDate.Value;
				if (tsAnchor.LastSyncDate < DateTime.Now.AddDays(-1 * DaysSalesforceKeepsDeleted))
				{
					string lastSyncDateStr;
					foreach (var sfEntity in SalesforceMetadata.Entities.Where(e => TrackEntity(e.RenvarenMetaEntity)).ToDictionary(e => e.RenvarenName))
					{
						syncAnchor.RemoveSyncMark(db, sfEntity.Key); //force fullsync for table
						toDeleteEntities.Add(sfEntity.Key); //force fullsync for corresponding XRM
					}

					tsAnchor.Commit();
					lastSyncDateStr = tsAnchor.LastSyncDate.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
					m_syncDetails.AppendLine().Append("<SyncDeletes LastSync:" + lastSyncDateStr + "; SF stores deletes for max " + DaysSalesforceKeepsDeleted + " days => ForceFullSync/>");
					return;
				}
			}

			int t0 = Environment.TickCount;
			DelPluginOpen();

			try
			{
				var sfService = (SalesforceService)this.m_service;
				
				ProcessResultsBuffered(db, 
					() => sfService.GetDeletedSObjects(since), //getResults
					(buffer, userChanges) => //processResults
					{
						if (buffer.Count == 0)
							return;

						MetaEntity meta = buffer[0].Meta;
						if (buffer.Any(i => (i.EarliestDateAvailable != null && i.EarliestDateAvailable > since))) //free plan - only last day deletes are available
						{
							toDeleteEntities.Add(meta.Name);
							buffer.Clear();
							return;
						}

						var toDel = buffer.Where(x=> x.HasLocalId).Select(x => x.RenvarenId).ToArray();
						if (toDel.Length > 0)
						{
							m_nDeleteAttempts += toDel.Length;
							DeleteLocalRecords(db, toDel, meta, userChanges);
						}
						buffer.Clear();
					},
					getMetaFromResultFunc: (item)=> item.Meta //getMetaFromResult
				);
				using (var tsAnchor = syncAnchor.BeginTableSync(db, "salesforcedeleted"))
				{
					if (toDeleteEntities.Count > 0)
					{
						StringBuilder tables = new StringBuilder(" <ForceFullSync");
						foreach (var tbl in toDeleteEntities)
						{
							syncAnchor.RemoveSyncMark(db, tbl); //force fullsync for table
							tables.Append(' ').Append(tbl);
						}
						tables.Append("/>");
						m_syncDetails.Append(tables.ToString());
					}
					tsAnchor.Commit();
				}
			}
			finally
			{
				DelPluginClose(t0);
			}
		}

		/// <summary>
		/// Process results with buffering (passing objects to processResults action by entity chunks, grouped by its entity)
		/// </summary>
		private static void ProcessResultsBuffered<TResult>(IDatabase db, Func<IEnumerable<TResult>> getResultsFunc, 
			Action<List<TResult>, HashSet<Guid>> processResultsAction, Func<TResult, MetaEntity> getMetaFromResultFunc)
		{
			List<TResult> results = new List<TResult>();
			MetaEntity lastMeta = null;
			SyncEngine.TableTester tblTester = new SyncEngine.TableTester(db);
			HashSet<Guid> userChanges = null;
			foreach (var item in getResultsFunc())
			{
				MetaEntity meta = getMetaFromResultFunc(item);
				if (lastMeta == null)
				{
					lastMeta = meta;
					userChanges = tblTester.GetChangedRecords(lastMeta.Name);
				}
				else if (lastMeta != meta)
				{
					processResultsAction(results, userChanges);
					lastMeta = meta;
					userChanges = tblTester.GetChangedRecords(lastMeta.Name);
				}

				results.Add(item);
				if (results.Count == 200)
					processResultsAction(results, userChanges);
			}
			processResultsAction(results, userChanges);
		}
	}
}
