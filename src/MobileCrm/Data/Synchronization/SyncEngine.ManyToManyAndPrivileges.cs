namespace MobileCrm.Data.Synchronization
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using System.Data;
	using System.Threading;
	using Renvaren.Common;
	using Renvaren.Data;
	using MobileCrm.Data.FetchXml;
	using MobileCrm.Data.WebService;
	using MobileCrm.Data.WebService.Crm2011;
	using MobileCrm.Data.Offline;
	using Crm4 = MobileCrm.DynamicsCrm;

    public partial class SyncEngine
    {
		#region MarketingList sync

		//old legacy id based method
		private void DownloadMarketingListMembersLegacy(IDatabase db, TableSyncAnchor anchor, MetaEntity listMeta, MetaEntity partyMeta, SyncFilter syncFilter)
		{
			var listFilter = syncFilter.GetFilter(listMeta.Name).Clone();

			var lastDate = anchor.LastSyncDate;
			var lastRowver = anchor.LastRowVersion;
			// With neither a last date nor a row version this is a first sync, and every list
			// passes the filter. A row version, when present, takes the place of the date.
			if (lastDate != null || !string.IsNullOrEmpty(lastRowver))
			{
				var lastFilter = listFilter.Entity.Filter.And();
				if (string.IsNullOrEmpty(lastRowver))
					lastFilter.Where("modifiedon", "ge", m_service.ToServerTime(lastDate.Value));
				else
					lastFilter.Where("versionnumber", "ge", lastRowver);
			}

			DownloadMarketingListMembersLegacy(db, anchor, listMeta, partyMeta, listFilter);
		}

		/// <summary>
		/// Downloads list members by joining listmember to the list fetch, so a single server query
		/// returns the members of every list that matches. Rows come back ordered by listid. Each
		/// list's old local members are deleted once, when its first row arrives, and then
		/// replaced.
		/// </summary>
		private void DownloadMarketingListMembersLegacy(IDatabase db, TableSyncAnchor anchor, MetaEntity meta, MetaEntity partyMeta, Fetch fetch)
		{
			string listNm = meta.Name;
			int tstart = Environment.TickCount;
			var membersFetch = new Fetch("listmember");
			membersFetch.Entity.Meta = partyMeta;
			membersFetch.Entity.AddAttributes();
			membersFetch.Entity.OrderBy("listid", false); //needed for the subsequent deletes
			var listFilter = fetch.Entity;
			// Server version 5 is the 4.0 server. There the list fetch is cloned before the type
			// filter is added, so the caller's fetch stays unchanged.
			if (m_service.ServerVersion == 5)
			{
				//in 4.0 we normally do not have access to listmemberTypes
				//however the access to list (fetched in previous query)
				//will automatically limit the access to members
				//also we cannot rely on listmember::type because it wont be udpated in 4.0
				//when the user deletes a party's record
				listFilter = listFilter.Clone();
				listFilter.Filter.Where("type", 0);
			}
			LinkEntity listLink = membersFetch.Entity.AddLink(listNm, "listid", "listid", "inner");
			SyncFilter.CombineFetch(membersFetch, listLink, listFilter, null);

			int nDel = 0;
			int nSync = 0;

			MultiInsertDataRecord mir = null;
			// mir is never null here, so rows always go through the multi-insert buffer and the
			// direct Update branch does not run. The buffer is flushed after the writer is
			// disposed.
			mir = new MultiInsertDataRecord(db, "listmember", false, null);
			using (IDataWriter dw = db.OpenTable("listmember"))
			{
				Guid listId = Guid.Empty;
				int nPartialBatch = 2500;
				FetchRequestParams fetchParams = new FetchRequestParams
				{
					FindProperty = partyMeta.FindProperty,
					IsDistinct = fetch.CheckNeedsDistinct(),
					PageSize = nPartialBatch,
					ResolveLabels = (partyMeta.Attributes & EntityAttributes.HasLabels) != 0,
				};
				foreach (var r in m_service.ExecuteFetch(membersFetch.Serialize(), fetchParams))
				{
					Guid lstId = (Guid)r["listid"];
					// This relies on the listid ordering. If the rows were not ordered, a list
					// seen a second time would be deleted again and lose the members already
					// inserted for it.
					if (listId != lstId)
					{
						listId = lstId;
						nDel += db.ExecuteNonQuery("DELETE FROM [listmember] WHERE [listid]=?", listId);
					}
					var wr = dw.CreateInsertRecord();
					wr.SetValue(0, r["entityid"]);
					wr.SetValue(1, r["listid"]);
					wr.SetValue(2, r["entityidTarget"]);
					if (mir != null)
						mir.Add(wr);
					else
						wr.Update();
					nSync++;
					// Progress is reported every 2500 rows, and the anchor is checkpointed only
					// when another writer is waiting for the database. For example, 6000 rows give
					// two steps of 2500, and the remaining 500 are reported after the loop.
					if (nSync % nPartialBatch == 0)
					{
						IncrementProgressAndUpdate(nPartialBatch);
						if (db.HasWaitingWriter())
							AnchorCheckPoint(db, anchor);
					}
				}
				// Reports the rows left over after the last full step of 2500. This is 0 when the
				// count is an exact multiple.
				IncrementProgressAndUpdate(nSync % nPartialBatch);
			}
			if (mir != null)
				mir.Flush();

			int time = Environment.TickCount - tstart;
			string report = string.Format("<DownloadMarketingList: {0}ms, Added:{1}, Deleted:{2}/>", time, nSync, nDel);
			// Slow runs (over 100 ms) always go to the sync details. Fast runs are logged only if
			// they added at least one member.
			if (time > 100)
				m_syncDetails.AppendLine().Append(report);
			else if (nSync > 0)
				LogDetails(report);
		}

		/// <summary>
		/// Downloads the members of the given lists. The lists are passed in batches of
		/// SharedBatchSize, because an IN list covering every list would make the query too long.
		/// The method replaces the contents of the caller's lists in place when the list filter is
		/// a subset, so the caller sees only the lists that passed the filter.
		/// </summary>
		private void DownloadMarketingListMembers(IDatabase db, TableSyncAnchor anchor, SyncFilter syncFilter, List<Guid> lists)
		{
			string listNm = "list";
			MetaEntity listMeta = Metadata.Entities[listNm];
			MetaEntity partyMeta;
			// Nothing is done if listmember has no metadata, or if either entity is not
			// downloadable. The legacy path is taken only after this check passes.
			if (!Metadata.Entities.TryGetValue("listmember", out partyMeta) ||
				(listMeta.Attributes & EntityAttributes.NotDownloadable) != 0 ||
				(partyMeta.Attributes & EntityAttributes.NotDownloadable) != 0)
				return;

			if (m_config.Settings.LegacyMarketingListSync)
			{
				DownloadMarketingListMembersLegacy(db, anchor, listMeta, partyMeta, syncFilter);
				return;
			}

			int tstart = Environment.TickCount;
			int batchSize = 100;
			int listCount = lists.Count;

			//we need to check the filter manually for each entity
			//and delete any children that would be deleted by the filter anyway
			//otherwise there will be a lot of errors 'row doesnt exist'
			if (syncFilter.Exists(listNm))
			{
				var listFetch = syncFilter.GetFilter(listNm);
				// Only a subset filter can exclude lists. Any other filter leaves lists as it is.
				if (listFetch.Entity.IsSubset)
				{
					//heavy algorithm (~listSize * number of lists/batchSize queries), but we have to process the partyIds in chunks because of the SQLiteMaxExpressions
					var filteredFetch = listFetch;
					var listEnumerate = lists.ToList();
					lists.Clear(); //we now repopulated will the filtered PKs below
					// Runs the filter locally against 100 list IDs at a time, which keeps the
					// number of SQLite expressions under the limit. For example, 250 lists give 3
					// queries, with 100, 100 and 50 IDs.
					for (int i = 0; i < listEnumerate.Count; i += batchSize)
					{
						listFetch = filteredFetch.Clone();
						listFetch.Entity.Attributes = new List<FetchXml.Attribute>();
						listFetch.Entity.AddAttribute(listMeta.PrimaryKeyName);

						var batchPartyIds = listEnumerate.Skip(i).Take(batchSize);
						listFetch.Entity.Filter.In(listMeta.PrimaryKeyName, batchPartyIds, false);
						var queryParams = new List<object>();
						string activeEntitiesQuery = FetchXmlToSql.Translate(listFetch, queryParams);
						using (var rd = db.ExecuteReader(activeEntitiesQuery, CommandBehavior.Default, queryParams))
						{
							while (rd.Read())
								lists.Add(rd.GetGuid(0));
						}
					}
				}
			}

			// This also covers a lists collection that was empty from the start. In that case the
			// log reports "All 0 lists".
			if (lists.Count == 0)
			{
				Log("DownloadMarketingList: All " + listCount + " lists excluded due to SyncFilter check.");
				return;
			}

			int excludedCount = listCount - lists.Count;
			if (excludedCount > 0)
				LogDetails("DownloadMarketingList: " + excludedCount + "/" + listCount + " lists excluded due to SyncFilter check.");

			int nDel = 0;
			int nSync = 0;

			batchSize = SharedBatchSize;

			try
			{
				int i = 0;
				while (i < lists.Count) //we do not allow sql query longer than 64k chars, so we need to download parties in batches, each batch fetching only members related to the limited number of lists
				{
					//the query does not contain distinct now, so we can only have good selectivity with lists joined to some party. we could get a lot of dups from listmember
					var fetch = new Fetch("listmember");
					var mbrEntity = fetch.Entity;
					mbrEntity.Meta = partyMeta;
					mbrEntity.AddAttributes();
					mbrEntity.OrderBy("listid", false);	//needed for the subsequent deletes
					var listBatch = lists.Skip(i).Take(batchSize);
					// i moves forward by the full batch size even when the last batch is shorter.
					// The loop still ends, because the test is i < lists.Count.
					i += batchSize;
					mbrEntity.Filter.In("listid", listBatch, false);
					if (m_service.ServerVersion == 5)
					{
						//in 4.0 we normally do not have access to listmemberTypes
						//however the access to list (is fetched in the query) will automatically limit the access to listmembers
						//also we cannot rely on listmember::type because it wont be udpated in 4.0 when the user deletes a lead
						fetch.Entity.AddLink(listNm, "listid", "listid", "inner")
							.Filter.Where("type", 0);
					}

					MultiInsertDataRecord mir = null;
					mir = new MultiInsertDataRecord(db, "listmember", false, null);
					using (IDataWriter dw = db.OpenTable("listmember"))
					{
						Guid listId = Guid.Empty;
						int nBatch = 0;
						int nPartialBatch = 2500;
						FetchRequestParams fetchParams = new FetchRequestParams
						{
							FindProperty = partyMeta.FindProperty,
							PageSize = nPartialBatch,
							ResolveLabels = (partyMeta.Attributes & EntityAttributes.HasLabels) != 0,
						};
						foreach (var r in m_service.ExecuteFetch(fetch.Serialize(), fetchParams))
						{
							Guid lstId = (Guid)r["listid"];
							if (listId != lstId)
							{
								listId = lstId;
								// Deleting by listid happens inside the batch only when a list is
								// first seen. A list that falls into only one batch is therefore
								// cleared just once. Lists that return no members keep their old
								// local rows.
								nDel += db.ExecuteNonQuery("DELETE FROM [listmember] WHERE [listid]=?", listId);
							}
							var wr = dw.CreateInsertRecord();
							wr.SetValue(0, r["entityid"]);
							wr.SetValue(1, r["listid"]);
							wr.SetValue(2, r["entityidTarget"]);
							if (mir != null)
								mir.Add(wr);
							else
								wr.Update();
							nBatch++;
							nSync++;
							if (nBatch % nPartialBatch == 0)
							{
								IncrementProgressAndUpdate(nPartialBatch);
								if (db.HasWaitingWriter())
									AnchorCheckPoint(db, anchor);
							}
						}
						IncrementProgressAndUpdate(nBatch % nPartialBatch);
						// Checkpoints between batches, but not after the last one, so waiting
						// writers can get in during long downloads.
						if (i < lists.Count && db.HasWaitingWriter()) //sync shound not send messages, but this is needed to prevent blocking synchronous processes and make the request/timeout handling simpler
							AnchorCheckPoint(db, anchor);
					}
					if (mir != null)
						mir.Flush();
				}
			}
			finally
			{
				// Runs in finally, so the timing report is written even when a batch throws. In
				// that case the counts cover only the rows saved before the failure.
				int time = Environment.TickCount - tstart;
				string report = string.Format("<DownloadMarketingList: {0}ms, Added:{1}, Deleted:{2}/>", time, nSync, nDel);
				if (time > 100)
					m_syncDetails.AppendLine().Append(report);
				else if (nSync > 0)
					LogDetails(report);
			}
		}
		#endregion

		#region ManyToMany sync
		/// <summary>
		/// Uploads the N:N changes logged in rs_changelognn. Each row becomes an associate or
		/// disassociate request. These requests are batched with ExecuteMultiple when the service
		/// supports it. The log rows for an entity are deleted after its upload, even if single
		/// requests failed and were only logged.
		/// </summary>
		private void SyncManyToMany_Upload(IDatabase db, Anchor syncAnchor, List<MetaEntity> entityList)
		{
			if (m_service.ServerVersion < 5)
				return; //doesnt support N:N
			List<object> mtmBuffer = null;

			foreach (var meta in entityList)
			{
				int tstart = Environment.TickCount;
				int nSentStart = m_nSent;
				string entityNm = meta.Name;

				LogDetails("Start upload entity " + entityNm);

				List<UploadRecord> recordToUpload = new List<UploadRecord>();
				string query = "SELECT rs_changelognn.*, [" + entityNm + "].* FROM rs_changelognn LEFT JOIN [" + entityNm + "] ON (rs_changelognn.fk1 = [" + entityNm + "].[" + meta[0].Name + "] AND rs_changelognn.fk2 = [" + entityNm + "].[" + meta[1].Name + "]) WHERE entityname=?";
				using (IDataReader rd = db.ExecuteReader(query, entityNm))
				{
					while (rd.Read())
					{
						Guid key1 = (Guid)rd.GetValue(1);
						Guid key2 = (Guid)rd.GetValue(2);
						// Columns 6 and 7 are read from the joined entity row and may be null.
						// When they are, the first declared target of the property is used.
						var target1 = rd.GetSafeString(6) ?? meta[0].Targets[0];
						var target2 = rd.GetSafeString(7) ?? meta[1].Targets[0];
						bool create = (int)rd.GetValue(3) != (int)ChangeType.Delete;
						recordToUpload.Add(new UploadRecord(key1, target1, key2, target2, create));
					}
				}

				// The records are collected first and sent afterwards, so the reader is closed
				// before any network calls are made.
				foreach(var upload in recordToUpload)
				{
					Guid key1 = upload.k1;
					Guid key2 = upload.k2;
					string target1 = upload.target1;
					string target2 = upload.target2;
					bool create = upload.create;
					object request = m_service.BuildUpdateManyToManyRequest(meta.Name, meta.RelationshipName, create, meta[0].Name, key1, target1, meta[1].Name, key2, target2);
					if (m_service.CanExecuteMultiple && SyncEngineSetup.MaxExecuteMultiple > 0)
					{
						if (mtmBuffer == null)
							mtmBuffer = new List<object>();
						mtmBuffer.Add(request);
						if (mtmBuffer.Count >= SyncEngineSetup.MaxExecuteMultiple)
							ManyToManyUploadExecuteMultiple(mtmBuffer, entityNm);
					}
					else
					{
						try
						{
							m_service.ExecuteRequest(request);
							m_nSent++;
							IncrementUploadCounters(1, 0);
						}
						catch (Exception ex)
						{
							LogException((create ? "Create" : "Delete") + " N-N record [" + entityNm + ", " + key1 + ", " + key2 + "]", ex);
						}
						UpdateProgress();
					}
				}
				// Sends whatever is still buffered at the end of each entity, so a batch never
				// mixes entities in its log messages.
				if (mtmBuffer != null && mtmBuffer.Count > 0)
					ManyToManyUploadExecuteMultiple(mtmBuffer, entityNm);
				if (recordToUpload.Count > 0)
					db.ExecuteNonQuery("DELETE FROM rs_changelognn WHERE entityName=?", entityNm);

				LogDetails("End upload entity " + entityNm + "(" + (m_nSent - nSentStart) + " records, " + (Environment.TickCount - tstart) + "ms)");
			}
		}

		//we dont use paging for NN because it is expended as 2 child queries
		//and we would have to page those independently
		private void SyncManyToMany_Download(IDatabase db, Anchor syncAnchor, List<MetaEntity> entityList, SyncFilter syncFilter, int progress, int progressMax, HashSet<string> toDeleteEntities)
		{
			NNDownloader nn = new NNDownloader();
			if (!nn.BeginDownload(m_service, syncAnchor, entityList, syncFilter, ref progress))
			{
				SetProgress(progress, progressMax);
				return;
			}
			SetSyncTitle("Downloading NN records");

			bool active;
			bool bMarkProgress;
			// Polls the background downloader. The loop keeps going while it is active, plus one
			// more pass if the last pass handled data, so results queued just before it stopped
			// are still drained.
			do
			{
				Thread.Sleep(10);
				active = nn.Active;
				bMarkProgress = false;
				while (nn.downloaded.Count > 0)
				{
					try
					{
						bMarkProgress = true;
						NNDownloader.DownloadJob ctx;
						List<ServerEntity> result;
						lock (nn.m_lock)
						{
							var p = nn.downloaded.Dequeue();
							ctx = p.Item1;
							result = p.Item2;
						}
						// A null result list is the downloader's marker that a job has finished.
						// It is what triggers the anchor update and the progress step for that
						// table.
						if (result == null)
						{
							//the job has finished
							SetSyncTitle(ctx.Name);
							syncAnchor.MarkTableSynced(db, ctx.Name, DateTime.UtcNow, ctx.fp.MinActiveRowVersion);
							SetProgress(++progress, progressMax);
							var log = ctx.GetReport(SyncEngineSetup.DetailLogs);
							if (log != null)
								Log(log + Environment.NewLine);
						}
						else
						{
							SaveResults(ctx, result, db);
							IncrementProgressAndUpdate(result.Count);
						}
					}
					catch
					{
						// Stops the downloader threads before rethrowing, so they do not keep
						// running after the main loop has gone.
						nn.m_bStop = true;
						throw;
					}
					if (nn.m_exception != null)
						throw nn.m_exception;
				}
				if (nn.m_exception != null)
					throw nn.m_exception;
			} while (active || bMarkProgress);
		}

		/// <summary>
		/// Inserts one downloaded page of N:N links. Links that already exist locally are counted
		/// as ignored rather than inserted twice.
		/// </summary>
		private static void SaveResults(NNDownloader.DownloadJob ctx, List<ServerEntity> result, IDatabase db)
		{
			//we have to write the records in a single transaction because otherwise it would cause error to all other UIs using the database
			//if this transactions was written with a few records at a time allowing background processes to take their write access in between
			string entityNm = ctx.meta.Name;
			string k1Name = ctx.k1Name;
			string k2Name = ctx.k2Name;
			string target1 = ctx.k1Target;
			string target2 = ctx.k2Target;

			MultiInsertDataRecord mir = null;
			mir = new MultiInsertDataRecord(db, entityNm, false, null);
			using (var tr = db.BeginTransaction())
			{
				using (var wr = db.OpenTable(entityNm, k1Name, k2Name))
				{
					int idxk1 = wr.GetOrdinal(k1Name);
					int idxk2 = wr.GetOrdinal(k2Name);
					int idxTarget2 = wr.GetOrdinal(target2);
					foreach (ServerEntity entity in result)
					{
						object k1 = entity[k1Name];
						object k2 = entity[k2Name];
						if (!wr.RecordExists(k1, k2))
						{
							var iwr = wr.CreateInsertRecord();
							iwr.SetValue(idxk1, k1);
							iwr.SetValue(idxk2, k2);
							object val;
							if (entity.TryGetValue(target1, out val))
								iwr.SetValue(idxk1 + 2, val);
							if (entity.TryGetValue(target2, out val))
								iwr.SetValue(idxTarget2, val);
							// When the type code resolves to an entity name, that name overwrites
							// the second target set just above.
							if (ctx.hasObjectTypeCode != null && entity.TryGetValue(ctx.hasObjectTypeCode, out val))
							{				
								string instanceType = Metadata.ParseEntityName(val);
								if (!string.IsNullOrEmpty(instanceType))
									iwr.SetValue(idxTarget2, instanceType);
							}
							if (mir != null)
								mir.Add(iwr);
							else
								iwr.Update();
						}
						else
							ctx.nIgnored++;
					}
					if (mir != null)
						mir.Flush();
				}
				tr.Commit();
			}
			ctx.nRecv += result.Count;
		}

		/// <summary>
		/// Sends the buffered requests in one call. Per-request failures whose message contains
		/// code -2147220937 are not logged. The counters are raised by the full request count even
		/// when some requests failed. The buffer is always cleared, so the same requests are never
		/// sent twice.
		/// </summary>
		private void ManyToManyUploadExecuteMultiple(List<object> requests, string entityName)
		{
			try
			{
				foreach (object r in m_service.ExecuteMultiple(requests))
				{
					var ex = r as Exception;
					if (ex != null)
					{
						if (ex.GetExtendedMessage(true).IndexOf("-2147220937") < 0)
							LogException("ManyToManyExecuteMultiple entity failed: " + entityName, ex);
					}
					else
						m_nSent++;
				}
			}
			catch (Exception ex)
			{
				LogException("ManyToManyExecuteMultiple RequestFailed: " + entityName, ex);
			}
			IncrementUploadCounters(requests.Count, 0);
			requests.Clear();
			UpdateProgress();
		}

		/// <summary>
		/// Deletes local N:N rows in which neither side has an existing local parent. For each
		/// side, at least one of the outer-joined targets must be present, or the row is removed.
		/// Entities whose properties have no targets are skipped.
		/// </summary>
		private int DeleteLocalNonMatchingManyToMany(IDatabase db, List<MetaEntity> entityList, SyncFilter syncFilter, StringBuilder sb)
		{
			int deleted = 0;
			List<object> queryParams = new List<object>();
			foreach (var m in entityList)
			{
				char al = 'a';
				var fetch = new Fetch(m.Name);
				fetch.Entity.AddAttribute("rowid");
				fetch.Entity.Filter.Operator = "and";

				if (m[0].Targets != null && m[1].Targets != null)
				{
					int tstart = Environment.TickCount;
					for (int i = 0; i < 2; i++)
					{
						MetaProperty f = m[i];
						Filter or = fetch.Entity.Filter.Or();
						foreach (var target in f.Targets)
						{
							string pkTarget = Metadata.Entities[target].PrimaryKeyName;
							var partyLink = fetch.Entity.AddLink(target, pkTarget, f.Name, "outer");
							// Each link gets its own single-letter alias from 'a' upward, so the
							// or-conditions can refer to the right join.
							partyLink.Alias = (al++).ToString();
							or.Where("@@" + partyLink.Alias + "." + pkTarget, "not-null", null);
						}
					}
					queryParams.Clear();
					string query = FetchXmlToSql.DeleteNonMatchingQuery(fetch, queryParams);
					int nDel = db.ExecuteNonQuery(query, queryParams);
					if (nDel > 0)
					{
						LogDetails("Del " + m.Name + "*" + nDel);
						deleted += nDel;
						LogDeleteLocalNonMatching(sb, m.Name, nDel, Environment.TickCount - tstart);
					}
				}
			}
			return deleted;
		}

		private static void SetupManyToManySyncFilter(Fetch fetch, MetaEntity meta, SyncFilter syncFilter)
		{
			//no multilink support so "com_contact2_contact1" aliases are not feasible
			for (int i = 0; i < 2; i++)
			{
				var prop = meta[i];
				// Only single-target properties get a child filter, because a link with more than
				// one target would need several aliases.
				if (prop.Targets != null && prop.Targets.Length == 1)
				{
					string targetName = prop.Targets[0];
					//ensure there is a subsetFetch (a role other than admin)
					if (syncFilter.HasNontrivialFilter(targetName))
						syncFilter.CreateChildFilter(fetch, prop.Name, targetName, "p_" + targetName + "_" + i);
				}
			}
		}
		#endregion


		private void QueryObjectTypeCodes()
		{
			var config = m_config;
			// The old map is deleted first, so a failed query never leaves stale codes behind. It
			// is also gone when a customization directory makes the method return early.
			if (config.FileExists("ObjectTypeMap.csv"))
				config.DeleteFile("ObjectTypeMap.csv");

			// do not override custom object type codes
			if (!string.IsNullOrEmpty(config.CustomizationDirectory))
				return;

			try
			{
				CrmService2011 service11 = m_service as CrmService2011;
				var metaCol = Metadata.Entities;

				if (service11 != null)
				{
					//2011/2013 -> metaCrm is in CrmService2011
					var entities = service11.RetrieveMetadata();
					using (var sw = config.OpenStorageWriter("ObjectTypeMap.csv", false))
					{
						foreach (var entity in entities)
						{
							MetaEntity meta;
							if (metaCol.TryGetValue(entity.LogicalName, out meta))
							{
								meta.ObjectTypeCode = entity.ObjectTypeCode;
								// Each line is written as "code=name", with the code in invariant
								// culture so it reads back the same on any locale.
								sw.Write(meta.ObjectTypeCode.ToString(CultureInfo.InvariantCulture));
								sw.Write('=');
								sw.WriteLine(meta.Name);
							}
						}
					}
				}
				else
				{
					//4.0 -> get metaCrm separately from MetadataService
#if CRM4
					var service4 = m_service.InternalWebService as Crm4.CrmService;
					using (var metaCrm = new Crm4.CrmMetadataService())
					{
						metaCrm.CrmAuthenticationTokenValue = service4.CrmAuthenticationTokenValue;
						metaCrm.Credentials = service4.Credentials;
						metaCrm.AllowAutoRedirect = true;
						metaCrm.Url = service4.Url.Replace("CrmService.asmx", "MetadataService.asmx");
						metaCrm.PreAuthenticate = true;
						metaCrm.EnableDecompression = true;

						Crm4.RetrieveAllEntitiesRequest req = new Crm4.RetrieveAllEntitiesRequest();
						req.RetrieveAsIfPublished = true;
						req.MetadataItems = Crm4.MetadataItems.EntitiesOnly;
						Crm4.RetrieveAllEntitiesResponse res = (Crm4.RetrieveAllEntitiesResponse)metaCrm.Execute(req);
						using (var sw = config.OpenStorageWriter("ObjectTypeMap.csv", false))
						{
							foreach (Crm4.EntityMetadata metaEntity in res.CrmMetadata)
							{
								MetaEntity meta;
								if (metaCol.TryGetValue(metaEntity.LogicalName, out meta))
								{
									meta.ObjectTypeCode = metaEntity.ObjectTypeCode.Value;
									sw.Write(meta.ObjectTypeCode.ToString(CultureInfo.InvariantCulture));
									sw.Write('=');
									sw.WriteLine(meta.Name);
								}
							}
						}
					}
#else
					throw new NotSupportedException("CRM 4.0 metadata service is not in this build");
#endif
				}
			}
			catch (Exception ex)
			{
				LogException("QueryObjectTypeCodes", ex);
			}
		}

		/// <summary>
		/// Packs the depth into 4 bits per permission. The depth bit is shifted by permission×4.
		/// For example, depthMask 4 for a permission whose value is 2 sets bit 10 (4&lt;&lt;8).
		/// </summary>
		private void ParsePrivilege(Dictionary<int, uint> dict, int entityTypeCode, int accessRight, int depthMask)
		{
			if (entityTypeCode == 0 || depthMask == 0)
				return;	//not configured (invalid name) or not allowed

			uint val;
			// A missing entry starts at 0. Bits from earlier privileges of the same entity are
			// kept by OR.
			dict.TryGetValue(entityTypeCode, out val);
			switch (accessRight)
			{
				case 1: val |= (uint)(depthMask << ((int)EntityPermission.Read << 2)); break;
				case 2: val |= (uint)(depthMask << ((int)EntityPermission.Write << 2)); break;
				case 4: val |= (uint)(depthMask << ((int)EntityPermission.Append << 2)); break;
				case 16: val |= (uint)(depthMask << ((int)EntityPermission.AppendTo << 2)); break;
				case 32: val |= (uint)(depthMask << ((int)EntityPermission.Create << 2)); break;
				case 65536: val |= (uint)(depthMask << ((int)EntityPermission.Delete << 2)); break;
				case 262144: val |= (uint)(depthMask << ((int)EntityPermission.Share << 2)); break;
				case 524288: val |= (uint)(depthMask << ((int)EntityPermission.Assign << 2)); break;
				case 0x00000003: return; //special fake privileges (admin, read business unit) do not apply to any entity
				default: return;
			}
			dict[entityTypeCode] = val;
		}

		private void ParsePrivilege(Dictionary<string, uint> dict, string entityName, int accessRight, int depthMask)
		{
			if (string.IsNullOrEmpty(entityName) || depthMask == 0)
				return;	//not configured (invalid name) or not allowed

			uint val;
			dict.TryGetValue(entityName, out val);
			switch (accessRight)
			{
				case 1: val |= (uint)(depthMask << ((int)EntityPermission.Read << 2)); break;
				case 2: val |= (uint)(depthMask << ((int)EntityPermission.Write << 2)); break;
				case 4: val |= (uint)(depthMask << ((int)EntityPermission.Append << 2)); break;
				case 16: val |= (uint)(depthMask << ((int)EntityPermission.AppendTo << 2)); break;
				case 32: val |= (uint)(depthMask << ((int)EntityPermission.Create << 2)); break;
				case 65536: val |= (uint)(depthMask << ((int)EntityPermission.Delete << 2)); break;
				case 262144: val |= (uint)(depthMask << ((int)EntityPermission.Share << 2)); break;
				case 524288: val |= (uint)(depthMask << ((int)EntityPermission.Assign << 2)); break;
				case 0x00000003: return; //special fake privileges (admin, read business unit) do not apply to any entity
				default: return;
			}
			dict[entityName] = val;
		}

		IEnumerable<ServerEntity> ExecuteFetch(MetaEntity meta, string query)
		{
			return m_service.ExecuteFetch(query, false, 5000, 5000, 0, meta.FindProperty, false);
		}

		private void QueryCrm4Privileges(Guid systemUserId, Dictionary<int, uint> dict, string configuredEntities)
		{
#if CRM4
			Crm4.RetrieveUserPrivilegesRequest req = new Crm4.RetrieveUserPrivilegesRequest();
			req.UserId = systemUserId;
			var authRole = (Crm4.RetrieveUserPrivilegesResponse)((Crm4.CrmService)m_service.InternalWebService).Execute(req);
			var roleDict = authRole.RolePrivileges.ToDictionary(r => r.PrivilegeId);

			MetaEntity metapriv = new MetaEntity("privilege", "privilegeid", null, 0, 0, 0);
			metapriv.Add(new MetaProperty("privilegeid", CrmType.PrimaryKey));	//needed as rowid
			metapriv.Add(new MetaProperty("accessright", CrmType.Integer));
			metapriv.Add(new MetaProperty("O.objecttypecode", CrmType.Integer));
			string query = string.Format(@"<fetch mapping='logical'>
	<entity name='privilege'>
		<attribute name='privilegeid'/>
		<attribute name='accessright'/>
		<link-entity name='privilegeobjecttypecodes' from='privilegeid' to='privilegeid' alias='O'>
				<attribute name='objecttypecode'/>
				<filter type='and'>
					<condition attribute='objecttypecode' operator='in'>{0}</condition>
				</filter>
			</link-entity>
		</entity>
	</fetch>", configuredEntities);

			foreach (var prv in ExecuteFetch(metapriv, query))
			{
				Guid privilegeId = prv.GetKey("privilegeid");
				int depthMask = 0;
				int accessRight = prv.TryGetInt("accessright") ?? 0;
				int objectTypeCode = prv.TryGetInt("O.objecttypecode") ?? 0;

				Crm4.RolePrivilege role;
				if (roleDict.TryGetValue(privilegeId, out role))
					depthMask = 1 << (int)role.Depth;
				ParsePrivilege(dict, objectTypeCode, accessRight, depthMask);
			}
#else
			throw new NotSupportedException("CRM 4.0 services are not in this build");
#endif
		}
	}
}
