/*
 * Runs one full synchronization pass and supports it with customization updates, audit records and
 * server-time capture. DoExecute is the driver: it works out the entity order and many-to-many
 * tables, then runs the stages in a fixed order. The stages are delete plugin, analyzer, entity
 * download, many-to-many download, marketing lists, images, shared records, local cleanup,
 * documents and attachments. Every stage advances one progress counter out of a precomputed total,
 * and records the API calls it used in a per-stage field. UpdateCustomization and
 * GetTablesOutdatedDueToSyncFilter compare the stored schema and sync filter with the new ones,
 * and decide whether to patch tables, recreate them or delete the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Online;
using MobileCrm.Data.SharePoint;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.DynamicsCrm;
using Renvaren.Common;
using Renvaren.Data;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		void DoExecute(IDatabase db)
		{
			string modulesWithFailedDownload = null;
			var syncEntityOrder = EntitySyncOrderAlgorithm.Execute();

			// Many-to-many tables are synced after the ordered entities and are also added to the
			// list handed to the delete plugin.
			var NNEntities = Metadata.Entities.Values.Where(e => e.Attributes.HasFlag(MetaAttributes.ManyToMany) && !e.Attributes.HasFlag(MetaAttributes.Virtual)).ToList();

			var corrSourceEntityNames = syncEntityOrder.ToList();
			corrSourceEntityNames.AddRange(NNEntities);

			var filter = new SyncFilter(m_config);

			bool bSyncSharePoint, bSyncSpDocuments, bSyncFileDocuments, bSyncShared;
			HashSet<string> usersWithFinishedDelete;

			int nSyncStages, progressBase;
			StringBuilder sbDBScriptChanges;

			if (SyncEngineSetup.DetailLogs)
			{
				var sFilterLog = filter.AnalyzeLinkedFilterSetup();
				if (sFilterLog != null)
					LogDetails(sFilterLog);
			}
			bSyncSharePoint = !m_syncFlags.HasFlag(SyncFlags.CrmOnlySync) && DocumentSync.CanSyncSharePoint();
			bSyncSpDocuments = !m_syncFlags.HasFlag(SyncFlags.CrmOnlySync) && FileSynchronizationEngine.CanSyncFileDocuments();
			bSyncFileDocuments = bSyncSpDocuments || bSyncSharePoint;
			bSyncShared = m_config.Settings.SyncShared;
			usersWithFinishedDelete = new HashSet<string>();

			// Stage total, e.g. 10 ordered entities and 2 many-to-many tables, with shared sync,
			// SharePoint and file documents on, gives 10+2+3+1+1+1+1 = 19.
			nSyncStages = syncEntityOrder.Count + NNEntities.Count;
			nSyncStages += 3; //cleanup/documents/write-version
			if (bSyncShared)
				nSyncStages++;
			if (bSyncFileDocuments)
				nSyncStages += 1 + (bSyncSharePoint ? 1 : 0) + (bSyncSpDocuments ? 1 : 0); //attachments + spdocs + filedocs
			progressBase = 0;

			SetProgress(progressBase, nSyncStages);

			sbDBScriptChanges = new StringBuilder();

			// One anchor holds the last-sync state that every later stage reads or clears.
			var anchor0 = new Anchor(db);

			if (!m_syncFlags.HasFlag(SyncFlags.OmitDeletePlugin))
			{
				LogDetails("\n*** DeletePlugin ***");
				int apiC = m_service.NumApiCalls;
				SyncServerDeleteRenvarenPlugin(db, anchor0, corrSourceEntityNames, usersWithFinishedDelete);
				// API counts are differences of the service's running total, taken around each
				// stage.
				m_apiCallsDelPlugin = m_service.NumApiCalls - apiC;
			}

			var downloadRelatedEntities = new List<string>();
			// Without the analyzer, every ordered entity is handed to SyncEntities unchanged.
			var syncEntitiesInTwoWaySyncAnalizer = syncEntityOrder;
			if (!SyncEngineSetup.DisableSyncAnalyzer)
			{
				SetSyncTitle("Analyzing");
				int apiC = m_service.NumApiCalls;
				syncEntitiesInTwoWaySyncAnalizer = SyncAnalyzer.SyncEntities(this, db, anchor0, filter, syncEntityOrder, downloadRelatedEntities);
				m_apiCallsAnalyzer = m_service.NumApiCalls - apiC;
			}
			else
			{
				foreach (var entity in syncEntityOrder)
				{
					// Clearing a two-way table's last-sync marker makes the next download of that
					// table a full one; the names are collected for the ForcedFullSync log.
					if (entity.Attributes.HasFlag(MetaAttributes.TwoWaySync))
					{
						anchor0.ClearTableLastSync(entity.Name, db);
						sbDBScriptChanges.Append(" ").Append(entity.Name);
					}
				}
			}

			if (IsSalesforce)
			{
				SetTitle(Localization.Get("Getting Currencies"));
				LogDetails("\n*** Getting Currency from SalesForce ***");
				SalesforceService.UpdateTransactionCurrencies(db);
			}
			// Two-way many-to-many tables get the same full-sync treatment on every run, whether
			// or not the analyzer ran.
			foreach (var entity in NNEntities)
				if (entity.Attributes.HasFlag(MetaAttributes.TwoWaySync))
				{
					anchor0.ClearTableLastSync(entity.Name, null);
					sbDBScriptChanges.Append(" ").Append(entity.Name);
				}
			if (sbDBScriptChanges.Length > 0)
				LogDetails("\nForcedFullSync:" + sbDBScriptChanges.ToString());

			// Filled only by SyncEntities, so it stays null when no entity needed syncing and the
			// marketing-list step is skipped.
			List<Guid> marketingLists = null;
			int syncEntitiesTime = 0;
			if (syncEntitiesInTwoWaySyncAnalizer.Count > 0)
			{
				LogDetails("\n*** SyncEntities ***");
				int t0 = Environment.TickCount;
				int apiC = m_service.NumApiCalls;
				try
				{
					SyncEntities(db, anchor0, syncEntitiesInTwoWaySyncAnalizer, filter, nSyncStages, usersWithFinishedDelete, downloadRelatedEntities, out marketingLists);
				}
				finally
				{
					// Counted in finally so the API total is recorded even when the download
					// throws.
					m_apiCallsDownloader = m_service.NumApiCalls - apiC;
				}
				syncEntitiesTime = Environment.TickCount - t0;
				m_syncStatus.SyncEntitiesTime = syncEntitiesTime;
				m_syncDetails.AppendLine().Append(" Entitys=").Append(syncEntitiesTime).Append("ms");
			}

			progressBase = syncEntityOrder.Count;
			// Many-to-many download runs only against server version 5 or later.
			if (m_service.ServerVersion >= 5 && NNEntities.Count > 0)
			{
				LogDetails("\n*** SyncManyToMany_Download ***");
				int t0 = Environment.TickCount;
				int apiC = m_service.NumApiCalls;
				try
				{
					SyncManyToMany_Download(db, anchor0, NNEntities, filter, progressBase, nSyncStages, usersWithFinishedDelete);
				}
				finally
				{
					m_apiCallsNNDownloader = m_service.NumApiCalls - apiC;
				}
				syncEntitiesTime = Environment.TickCount - t0;
				if (syncEntitiesTime > 100)
				{
					m_syncDetails.Append(" Many=").Append(syncEntitiesTime).Append("ms");
				}
			}

			progressBase += NNEntities.Count;
			SetProgress(progressBase, nSyncStages);

			if (marketingLists != null)
			{
				// The "list" table sync is committed only after members downloaded without an
				// exception; disposing without Commit leaves it uncommitted.
				using (var anchor = anchor0.BeginTableSync(db, "list"))
				{
					SetSyncTitle("MarketingLists");
					int apiC = m_service.NumApiCalls;
					try
					{
						DownloadMarketingListMembers(db, anchor, filter, marketingLists);
					}
					finally
					{
						m_apiCallsMarketingLists = m_service.NumApiCalls - apiC;
					}
					anchor.Commit();
				}
			}

			int t2 = Environment.TickCount;
			int apiImages = m_service.NumApiCalls;
			int nImgSync = DownloadEntityImages(db, anchor0, filter);
			m_apiCallsImages = m_service.NumApiCalls - apiImages;
			int imageSyncTime = Environment.TickCount - t2;
			// Image stats are logged only when something was downloaded or the step took over 100
			// ms.
			if ((nImgSync > 0) || (imageSyncTime > 100))
			{
				m_syncDetails.Append(" Imgs=").Append(nImgSync).Append("x/").Append(imageSyncTime).Append("ms");
			}

			SetProgress(++progressBase, nSyncStages);

			if (bSyncShared)
			{
				int apiC = m_service.NumApiCalls;
				if (IsSalesforce)
				{
					SFSharedSync(db);
				}
				else
				{
					// Non-Salesforce shared sync gets its own fresh anchor rather than anchor0.
					SyncSharedEntities(db, new Anchor(db), filter);
				}
				m_apiCallsSyncShared = m_service.NumApiCalls - apiC;
				SetProgress(++progressBase, nSyncStages);
			}
			LogDetails("\n*** Cleanup ***");
			SetSyncTitle("Cleanup");
			int ticks = Environment.TickCount;
			var deletedCount = new StringBuilder();
			// Cleanup details are appended to the log only when there are no pending local
			// changes.
			bool bAppendCleanupLog = !LocalChangesExist(db);
			int n1to1deleted = DeleteLocalNonMatching(db, IsSalesforce, syncEntityOrder, filter, deletedCount, bAppendCleanupLog);
			int nNNdeleted = 0;
			int nStatusUpd = 0;
			// Many-to-many deletions run in one transaction committed as a whole.
			using (var trans = db.BeginTransaction())
			{
				nNNdeleted = DeleteLocalNonMatchingManyToMany(db, NNEntities, filter, deletedCount);
				trans.Commit();
			}

			if (IsSalesforce)
			{
				using (var trans = db.BeginTransaction())
				{
					nStatusUpd = SalesforceService.CleanupAfterSync(db, LogDetails);
					trans.Commit();
				}
			}

			ticks = Environment.TickCount - ticks;
			// The cleanup summary is written only if anything was deleted or updated, or cleanup
			// took over 100 ms.
			if (n1to1deleted + nNNdeleted + nStatusUpd > 0 || ticks > 100)
			{
				m_syncDetails.AppendLine().Append(syncLogCleanupMark);
				if (deletedCount.Length > 0)
					m_syncDetails.Append(deletedCount).Append("Sum:");
				m_syncDetails.Append(ticks).Append("ms, Deleted ").Append(n1to1deleted).Append('+').Append(nNNdeleted).Append("nn />");
			}

			string parentChildLog = CleanOrphanedDocuments(m_config, db, SyncEngineSetup.DetailLogs, bAppendCleanupLog);
			if (parentChildLog != null)
				m_syncDetails.AppendLine().Append(parentChildLog);

			SetProgress(++progressBase, nSyncStages);

			// documents
			if (bSyncFileDocuments)
			{
				// One download queue is shared by SharePoint and file sync and is disposed when
				// the block ends.
				using (var downloadQueue = new DownloadQueue(GetBlobFilter()?.FilesFilter, m_config, IncrementProgressAndUpdate))
				{
					string spSyncLog = null; ;
					string fileSyncLog = null;
					try
				{
						if (bSyncSharePoint)
						{
							LogDetails("\n*** SharePoint ***");
							// Marker stays set if DownloadSync throws, so the warning at the end
							// names SharePoint; it is cleared only on success.
							modulesWithFailedDownload = "SharePoint";
							DocumentSync.DownloadSync(db, m_config, Log, IncrementProgressAndUpdate, SetAttachmentProgress, SetSyncTitle, downloadQueue, LogDetails, out spSyncLog);
							modulesWithFailedDownload = null;
							SetProgress(++progressBase, nSyncStages);
						}
						if (bSyncSpDocuments)
						{
							LogDetails("\n*** FileSync ***");
							// File sync reports its own failed-module name through the out
							// parameter, overwriting the SharePoint marker.
							FileSynchronizationEngine.DownloadSync(db, m_config, Log, IncrementProgressAndUpdate, SetSyncTitle, downloadQueue, out modulesWithFailedDownload, out fileSyncLog);
							SetProgress(++progressBase, nSyncStages);
						}
						if (downloadQueue.IsRunning)
							SetTitle(Localization.Get("Downloading Documents"));
						// Queued downloads are executed here, after both document sources have
						// filled the queue.
						downloadQueue.ExecuteSync(db);
						SetProgress(++progressBase, nSyncStages);
					}
					catch (Exception exc)
					{
						// On failure the queue is stopped and ExecuteSync is called again before
						// the exception is examined. A user abort is rethrown; any other error is
						// only logged, so the sync continues.
						downloadQueue.Stop(null);
						downloadQueue.ExecuteSync(db);
						if (exc is UserAbortException) throw;
						LogException("Document sync failed", exc);
					}
					finally
					{
						// Partial logs and queue statistics are appended on success, on failure
						// and on abort alike.
						if (!string.IsNullOrEmpty(spSyncLog))
							m_syncDetails.AppendLine().Append(spSyncLog);
						if (!string.IsNullOrEmpty(fileSyncLog))
							m_syncDetails.AppendLine().Append(fileSyncLog);
						var dqSummary = downloadQueue.GetStats();
						if (!string.IsNullOrEmpty(dqSummary))
							m_syncDetails.AppendLine().Append(dqSummary);
					}
				}
			}

			DownloadQueue.Cleanup(m_config, db, bSyncFileDocuments);

			// Attachments download synchronously in background sync or when async download is
			// turned off; otherwise they run through the wrapper service with a progress callback.
			if (m_config.IsBackgroundSync || !SyncEngineSetup.AsyncAttachmentsDownload)
			{
				int apiA = m_service.NumApiCalls;
				try
				{
					AttachmentManager.DownloadQueueSync(m_service, this, db, m_config, n_skippedAttachments, s => m_syncDetails.AppendLine().Append(s));
				}
				finally
				{
					m_apiCallsAttachments = m_service.NumApiCalls - apiA;
				}
			}
			else
			{
				AttachmentManager.DownloadQueueAsync(m_serviceWrapper, this, db, m_config, n_skippedAttachments, s => m_syncDetails.AppendLine().Append(s), ProgressCallback);
			}

			SetProgress(++progressBase, nSyncStages);

			// Forces the bar to its total regardless of how many stages actually ran.
			SetProgress(nSyncStages, nSyncStages);
			// Set only when a document module failed without aborting; the sync itself still
			// finishes.
			if (modulesWithFailedDownload != null)
			{
				IssueWarning(string.Format(Localization.GetTextOrDefault("Sync.WarnSyncModuleFailed", "Warning:\n{0} synchronization failed.\n(The reason is logged.)"), modulesWithFailedDownload));
			}
		}

		/// <summary>
		/// Returns true only when auditing is enabled and the audit entity exists in metadata;
		/// otherwise nothing is sent.
		/// </summary>
		bool SendDatabaseAuditRecord(string operationName, Guid operationId, int operationStatusCode)
		{
			if (m_config.Settings.IsDatabaseAuditEnabled)
			{
				var metaEntity = Metadata.TryGetEntity("renvaren_audit");
				if (metaEntity != null)
				{
					var en = m_service.CreateWritableEntity(metaEntity.Name);
					en.Add(metaEntity.PrimaryFieldName, CrmType.String, operationName);
					en.Add("renvaren_operationid", CrmType.UniqueIdentifier, operationId);
					// The operation id is written to both the operation and transaction fields.
					en.Add("renvaren_transactionid", CrmType.UniqueIdentifier, operationId);
					en.Add("renvaren_source", CrmType.Picklist, 2);
					en.Add("statuscode", CrmType.Picklist, operationStatusCode);
					en.Add("renvaren_changedon", CrmType.DateTime, DateTime.UtcNow);
					m_service.Create(en);
					return true;
				}
			}
			return false;
		}

		private void InitServerSyncStartDate()
		{
			// Local UTC time is the fallback if the server date is missing or fails to parse.
			m_serverSyncStartDate = DateTime.UtcNow;
			try
			{
				var svc = (m_service.InternalWebService as WebServiceBase);
				if (svc != null)
				{
					string resDate = svc.ResponseServerDate;
					if (!string.IsNullOrEmpty(resDate))
					{
						// "r" is the RFC 1123 pattern used by HTTP Date headers; the parsed value
						// is then marked as UTC.
						var serverDate = DateTime.ParseExact(resDate, "r", null);
						serverDate = serverDate.SpecifyKind(DateTimeKind.Utc);
						m_serverSyncStartDate = serverDate;
					}
				}
			}
			catch
			{
			}
		}

		/// <returns>tables whose sync filter became weaker (with dependent tables) or 'null' if filter is unchanged</returns>
		List<string> GetTablesOutdatedDueToSyncFilter(string customizationDirectory)
		{
			// Index 0 is the filter stored with the customization directory, index 1 the one from
			// the external configuration.
			var sFilter0 = SyncFilter.ReadSyncFilter(m_config, customizationDirectory);
			var sFilter1 = SyncFilter.ReadSyncFilter(m_config, m_config.ExternalConfiguration);

			// Both missing, or identical by ordinal compare, means no change. A filter present
			// only in the customization still goes on to comparison.
			if (sFilter1 == null && sFilter0 == null || sFilter1 != null && string.Compare(sFilter1, sFilter0, StringComparison.Ordinal) == 0)
				return null;

			var tablesWithWeakerFilter = SyncFilterUtils.GetTablesWithWeakerSyncFilter(sFilter1, sFilter0);
			if (tablesWithWeakerFilter.Count > 0)
			{
				var requiredParentTables = new List<string>();
				foreach (string strBadTable in tablesWithWeakerFilter)
				{
					// Each weaker table pulls in its children from metadata, added once per weaker
					// table if not already listed. For example, a weaker "account" filter adds
					// "contact" if it is a child of account.
					if (Metadata.Entities.TryGetValue(strBadTable, out var me))
					{
						var relevantEntities = Metadata.GetEntityChildren(strBadTable, true);
						if (relevantEntities != null)
							foreach (string ch in relevantEntities)
								if (!tablesWithWeakerFilter.Contains(ch))
									requiredParentTables.Add(ch);
					}
				}
				tablesWithWeakerFilter.AddRange(requiredParentTables);

				// Candidate junction tables are many-to-many entities with targets on both ends.
				var targets = Metadata.Entities.Values.Where(e => e.Attributes.HasFlag(MetaAttributes.ManyToMany) && (e[0].Targets != null && e[1].Targets != null)).ToList();
				var requiredJunctionTables = new List<string>();
				foreach (var table in tablesWithWeakerFilter)
				{
					// Stops early once every junction table has been claimed.
					if (targets.Count == 0)
						break;
					if (Metadata.Entities.TryGetValue(table, out var me) && !me.Attributes.HasFlag(MetaAttributes.ManyToMany))
					{
						// Each junction table that references the current non-junction table is
						// added if missing. It is then removed from the candidates, so it is
						// matched at most once across all tables.
						for (var jt = targets.Find(e => e[0].Targets.Contains(table) || e[1].Targets.Contains(table)); jt != null; jt = targets.Find(e => e[0].Targets.Contains(table) || e[1].Targets.Contains(table)))
						{
							if (!tablesWithWeakerFilter.Contains(jt.Name))
								requiredJunctionTables.Add(jt.Name);
							targets.Remove(jt);
						}
					}
				}
				tablesWithWeakerFilter.AddRange(requiredJunctionTables);
			}
			if (tablesWithWeakerFilter.Count > 0)
				return tablesWithWeakerFilter;

			// Filter text changed but no table became weaker, so no data needs refreshing.
			m_syncDetails.Append(" FilterBenignChanges");
			return null;
		}

		/// <returns>true if sync can continue</returns>
		bool UpdateCustomization(IDatabase db, DbScripts dbScripts, string customizationDirectory
			, bool bLocalChanges, out bool tablesAdded)
		{
			tablesAdded = false;
			int t0 = Environment.TickCount;
			m_syncDetails.AppendLine().Append("<UpdateCustomization>");
			var config = m_config;
			string error = null;
			List<string> tablesGlobalWithWeakerFilter = null;
			try
			{
				tablesGlobalWithWeakerFilter = GetTablesOutdatedDueToSyncFilter(customizationDirectory);
			}
			catch (Exception exc)
			{
				error = exc.Message;
			}

			if (error == null)
			{
				bool hasGlobalFilterChanged = (tablesGlobalWithWeakerFilter != null);

				// Pending local changes whose change log the new customization would invalidate
				// stop the update before anything is touched.
				if (bLocalChanges && Metadata.CustomizationInvalidatesChangeLog(db, customizationDirectory))
				{
					m_syncDetails.Append(" ChangeLogInvalidated-CustomizationIgnored</UpdateCustomization>");
					return false;
				}

				if (!hasGlobalFilterChanged && !dbScripts.bDbScriptChanged)
				{
					m_syncDetails.Append(" SchemaAndFilterUnchanged</UpdateCustomization>");
					return true; //nothing changed
				}

				string dbSchemaUpdate = null; List<string> recreateTables = new List<string>();
				int t1 = Environment.TickCount;

				try
				{ //use try/catch (not an error) if something goes wrong and do full sync
					if (dbScripts.bDbScriptChanged)
					{
						// Diffing the old and new scripts yields an update script, whether tables
						// were added, and tables that must be recreated.
						SyncDbSchema.DifDbScripts(dbScripts.oldScript, dbScripts.newScript, out tablesAdded,
							out dbSchemaUpdate, recreateTables, out var diffLog);
						// A null update means the schema is effectively unchanged. With an
						// unchanged filter, only the new hash is saved.
						if (dbSchemaUpdate == null)
						{
							if (hasGlobalFilterChanged)
								m_syncDetails.Append(" SchemaUnchanged");
							else
							{
								config.Settings.DatabaseSchemaHash = dbScripts.newHash;
								config.SaveSettings(false);

								m_syncDetails.Append(" SchemaAndFilterUnchanged</UpdateCustomization>");
								return true; // (not false - no full sync)
							}
						}
						else if (!string.IsNullOrEmpty(diffLog))
							LogDetails("\nDBTableChanges: " + diffLog);
					}
					m_syncDetails.Append(" Analyze=").Append(Environment.TickCount - t1).Append("ms");
				}
				catch (Exception exc)
				{
					error = exc.Message;
					m_syncDetails.Append(" AnalysisFailed");
				}

				t1 = Environment.TickCount;

				// Changes are applied only when there are no local changes and analysis succeeded.
				if (!bLocalChanges && error == null)
				{
					try
					{

						if (hasGlobalFilterChanged)
						{
							//if tablesAdded, we cannot recreate only tables, but must recreate db from scragch (see DbRepository.ExecScriptInternal())
							//we include only 'recreateTables' to 'List<string> aRecreateTables'
							foreach (var recreateTable in recreateTables)
								tablesGlobalWithWeakerFilter.Remove(recreateTable);

							// remove tables that don't exist
							for (int i = tablesGlobalWithWeakerFilter.Count - 1; i >= 0; i--)
							{
								string strTableName = tablesGlobalWithWeakerFilter[i];
								if (!db.TableExists(strTableName))
								{
									tablesGlobalWithWeakerFilter.RemoveAt(i);
								}
							}

							// Remaining existing tables with weaker filters are recreated as well,
							// so their data is downloaded again.
							recreateTables.AddRange(tablesGlobalWithWeakerFilter);
						}

						SyncDbSchema.ApplyDatabaseScript(db, dbScripts.newScript, dbSchemaUpdate, recreateTables, tablesGlobalWithWeakerFilter, out string sRecreateLog, Log);

						m_syncDetails.Append(" Apply=").Append(Environment.TickCount - t1).Append("ms (").Append(sRecreateLog).Append(")");
						// The hash is saved only after the script applied, so a failure leaves the
						// old hash in place.
						config.Settings.DatabaseSchemaHash = dbScripts.newHash;
						config.SaveSettings(false);
					}
					catch (Exception exc)
					{
						m_syncDetails.Append(" ApplyCustomizationFailed");
						error = exc.Message;
					}
				}
			}

			if (error != null)
				m_syncDetails.AppendLine().Append(" <error> ").Append(error).Append("</error>").AppendLine();
			if (bLocalChanges)
				m_syncDetails.Append(" CustomizationIgnored");
			else if (error != null)
			{
				// Any error without local changes deletes the local database, so the sync falls
				// back to a full one.
				db.Delete();
				m_syncDetails.Append(" FallbackToFullSync:DbDeleted");
			}
			m_syncDetails.Append(" TotalTim=").Append(Environment.TickCount - t0);
			m_syncDetails.Append("</UpdateCustomization>");
			return !bLocalChanges;
		}

		private static string GetDatabaseScript(Configuration config, string customizationDirectory, out string schemaHash)
		{
			// Without a customization directory, the external configuration directory is used.
			string configDir = customizationDirectory ?? config.ExternalConfiguration;
			return config.ParseDatabaseScript(configDir, out schemaHash);
		}

		void MarkSyncStart()
		{
			if (m_config.IsBackgroundSync)
			{
				// In background sync, the online write queue is drained before syncing.
				var drwRquest = new DrainWriteQueueRequest();
                OnlineRepository.AddRequest(drwRquest, false);
                // Waits in one-second slices so CheckAbort is called between them while the drain
                // is pending.
                while (true)
				{
					if (drwRquest.Signal.Wait(1000))
						break;
					CheckAbort();
				}
			}
		}
	}
}
