/*
 * Removes local records that no longer match the sync filter or whose parent records are gone,
 * together with their cached blob files. It also holds the sync steps for customization download,
 * permission queries, blob filter loading, API-call logging and Salesforce shared sync.
 * DeleteLocalNonMatching walks the entity list in order, builds one cleanup query per entity and
 * appends guards for pending changes, local-only rows and unsent emails. It then clears activity
 * parties and orphaned notes. ExecuteDelete adds to m_changeCounts, which later steps read to skip
 * unchanged entities, and m_lastSyncExecutedCleanup is set at the end so the next run can rely on
 * those counts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Renvaren.Data;
using Renvaren.Common;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Integration;
using MobileCrm.Data.WebService;
using MobileCrm.DynamicsCrm;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		/// <summary>
		/// Returns the number of rows deleted across all steps and writes per-entity timing to sb
		/// through LogDeleteLocalNonMatching. Callers that already know whether local changes exist
		/// pass _changeLogEmpty, which saves the LocalChangesExist query.
		/// </summary>
		private int DeleteLocalNonMatching(IDatabase db, bool isSalesforce, List<MetaEntity> entityList, 
			SyncFilter syncFilter, StringBuilder sb, bool? _changeLogEmpty = null)
		{
			if (m_syncCleanupOptimization)
			{
				// The optimization block below sets link filters to null on fetch objects taken
				// from this filter, so it works on a newly constructed filter rather than the one
				// passed in.
				syncFilter = new SyncFilter(m_config);
			}

			// The rows of these entities own files in BlobStore, and the same list drives the
			// orphaned-note cleanup after the loop.
			string[] docEntities = isSalesforce 
				? new string[] { "sf_attachment", "sf_quotedocument", "sf_document" }
				: new string[] { "annotation", "activitymimeattachment" }; 

			List<object> sqlArgs = new List<object>();
			int total = 0;
			// When there are no local changes, the rs_changelog guard is left out of every
			// generated query.
			bool changeLogEmpty = _changeLogEmpty ?? !LocalChangesExist(db);

			for (int entityIndex = 0; entityIndex < entityList.Count; entityIndex++)
			{
				MetaEntity metaEntity = entityList[entityIndex];
				string entityName = metaEntity.Name;

				// A non-null cachedBlobs means the entity keeps blobs, so the ids of deleted rows
				// must be collected to remove their files as well.
				List<Guid> cachedBlobs = null;
				if (docEntities.Contains(entityName) && BlobStore.Exists(m_config, metaEntity.Name))
				{
					cachedBlobs = new List<Guid>();
				}

				// sqlArgs is shared across entities and cleared here so parameters from the
				// previous entity do not carry over.
				sqlArgs.Clear();
				string sql = null;
				// Child entities without their own filter, and the two question entities always,
				// are cleaned through their parent. Rows whose parent lookup points to no local
				// parent are deleted, but only for single-parent children and only when the entity
				// or its parent changed.
				if (entityName == "renvaren_question" || entityName == "renvaren_questiongroup" || !syncFilter.Exists(entityName))
				{
					string parentName = Metadata.GetEntityParent(entityName, false);
					if (parentName != null && this.m_changeCounts.ContainsKey(parentName) && 
						(m_changeCounts[entityName] > 0 || m_changeCounts[parentName] > 0))
					{
						// skip parent if there is no change
						var parentEntity = Metadata.Entities[parentName];
						var parentLookupName = Metadata.GetEntityParentLookupName(entityName, parentName);
						if (SyncFilter.IsSingleParentChild(entityName, parentLookupName))
						{
							sql = "DELETE FROM [" + entityName + "] WHERE [" + parentLookupName + "] NOT IN (SELECT [" + parentEntity.PrimaryKeyName + "] FROM [" + parentName + "])";
						}
					}
				}
				else
				{
					Fetch fetch = syncFilter.GetFilter(metaEntity.Name);
					if (fetch.Entity.IsSubset)
					{
						// Deletion runs if the last sync did no cleanup, if this entity or any
						// linked entity changed, or if the filter is time dependent. Example: the
						// entity has 0 changes but a linked entity has 3, so the query is built.
						bool deleteRecords = false;
						if (!m_lastSyncExecutedCleanup || m_changeCounts[entityName] > 0)
						{
							deleteRecords = true;
						}
						else if (fetch.Entity.Links != null)
						{
							foreach (var link in fetch.Entity.Links)
							{
								string linkName = link.Name;
								if (m_changeCounts[linkName] > 0)
								{
									deleteRecords = true;
									break;
								}
							}
						}
						if (!deleteRecords)
						{
							deleteRecords = fetch.IsTimeDependent;
						}
						if (deleteRecords)
						{
							// DeleteNonMatchingQuery fills sqlArgs and can return either a DELETE
							// or a query that selects ids, and the two are handled in different
							// branches below.
							sql = FetchXmlToSql.DeleteNonMatchingQuery(fetch, sqlArgs);
						}
						if (m_syncCleanupOptimization)
						{
							try
							{
								// drop inner link filters of later entities that are covered by this entity's filter
								if (!fetch.Entity.HasEmptyFilter && !fetch.Entity.HasLinks)
								{
									var entityFilter = fetch.Entity.Filter;
									for (int nextIndex = entityIndex + 1; nextIndex < entityList.Count; nextIndex++)
									{
										MetaEntity nextEntity = entityList[nextIndex];
										if (Metadata.GetEntityParent(nextEntity.Name, false) == null && syncFilter.Exists(nextEntity.Name))
										{
											var nextFetchEntity = syncFilter.GetFilter(nextEntity.Name).Entity;
											if (nextFetchEntity.Links != null)
											{
												foreach (var nextLink in nextFetchEntity.Links)
												{
													if (!nextLink.HasLinks && nextLink.Name == metaEntity.Name && nextLink.LinkType == "inner" && !nextLink.HasEmptyFilter && entityFilter.IsSubset(nextLink.Filter))
													{
														nextLink.Filter = null;
													}
												}
											}
										}
									}
								}
							}
							catch (Exception)
							{
							}
						}
					}
				}
				// Guards are appended with AND, which relies on every query built above ending in
				// a WHERE condition.
				if (sql != null)
				{
					if (!changeLogEmpty)
					{
						// Records with pending local changes are kept, so edits that are not yet
						// uploaded are not lost.
						sql += " AND [" + metaEntity.Name + "].[" + metaEntity.PrimaryKeyName + "] NOT IN (SELECT id from rs_changelog)";
					}
					// Local-only records, flagged by a boolean renvaren_islocal, never exist on the
					// server and would otherwise always look non-matching.
					if (metaEntity["renvaren_islocal"] != null && metaEntity["renvaren_islocal"].Type == CrmType.Boolean)
					{
						sql += " AND [" + metaEntity.Name + "].[renvaren_islocal] <> '1'";
					}
					if (entityName == EmailModel.Schema.EntityName && MobileCrm.Data.Integration.Synchronization.IsEmailEnabled)
					{
						// don't delete sending emails, the service is not aware of it
						sql += " AND [" + metaEntity.Name + "].[" + metaEntity.PrimaryKeyName + "] NOT IN (" + EmailModel.Query.SqlGetPendingSendEmails + ")";
					}
					int startTime = Environment.TickCount;
					int startTotal = total;
					// A query with more than 999 parameters is not run, and the entity is only
					// logged with a warning.
					const int MaxSQLArgs = 999;
					if (sqlArgs.Count > MaxSQLArgs)
					{
						Log("WARN: Can't perform " + entityName + " cleanup: Too complex SQL command with " + sqlArgs.Count + " parameters generated. (Simplify your SyncFilter.)\n");
					}
					else if (sql.StartsWith("DELETE"))
					{
						if (cachedBlobs != null)
						{
							// To find which blob files to remove, the DELETE is rewritten into a
							// key SELECT with the same WHERE clause and arguments. For example,
							// "DELETE FROM [annotation] WHERE …" becomes "SELECT annotationid FROM
							// [annotation] WHERE …".
							var getKeysSql = sql.Replace("DELETE FROM", "SELECT " + metaEntity.PrimaryKeyName + " FROM");
							if (getKeysSql.StartsWith("SELECT "))
							{
								using (IDataReader dr = db.ExecuteReader(getKeysSql, CommandBehavior.Default, sqlArgs))
								{
									while (dr.Read())
									{
										cachedBlobs.Add(dr.GetGuid(0));
									}
								}
							}
						}
						// For blob entities the DELETE runs only if the SELECT found keys. If the
						// rewrite did not yield a SELECT, the list stays empty and the delete is
						// skipped too.
						if (cachedBlobs == null || cachedBlobs.Count > 0)
						{
							ExecuteDelete(db, ref total, entityName, entityName, sql, sqlArgs);
						}
					}
					else
					{
						// For an id query, the rows are removed through DelRecords and counted
						// into total and m_changeCounts, just as ExecuteDelete does.
						List<Guid> ids = new List<Guid>();
						using (IDataReader dr = db.ExecuteReader(sql, CommandBehavior.Default, sqlArgs))
						{
							while (dr.Read())
							{
								ids.Add(dr.GetGuid(0));
							}
						}
						int count = DelRecords(db, metaEntity.Name, metaEntity.PrimaryKeyName, ids);
						if (count > 0)
						{
							total += count;
							LogDetails("Del " + entityName + "*" + count);
							m_changeCounts[entityName] += count;
						}
						if (cachedBlobs != null)
						{
							// The deleted ids double as the list of blob files to remove.
							cachedBlobs = ids;
						}
					}
					if (cachedBlobs != null)
					{
						DeleteBlobs(cachedBlobs, entityName);
					}

					int durationSQL = Environment.TickCount - startTime;
					LogDeleteLocalNonMatching(sb, entityName, total - startTotal, durationSQL);
					// The abort check runs only after a slow cleanup of more than 300 ms, so fast
					// entities are not interrupted.
					if (durationSQL > 300)
					{
						CheckAbort();
					}
				}

				// These entity-specific cleanups run whether or not a filter query was built for
				// the entity.
				if (entityName == "connection")
				{
					// slaves that are not master and do not have master vice versa
					const string SlaveConnectionQuery = @"DELETE FROM connection WHERE rowid IN
(
SELECT S.rowid FROM
connection AS S LEFT JOIN connection AS M on (S.relatedconnectionid = M.connectionid)
WHERE S.ismaster='0' AND (M.connectionid IS NULL OR M.relatedconnectionid <> S.connectionid)
)";
					// The label only changes the log text, and the count still goes to the
					// connection entry in m_changeCounts.
					ExecuteDelete(db, ref total, "connection", "slave connection", SlaveConnectionQuery);
				}
				else if (entityName == "businessprocessflowinstance")
				{
					// wf rules can create local bpfi that have not been synced yet, don't delete them...
					const string BPFiQueryCrm = "DELETE FROM businessprocessflowinstance WHERE versionnumber IS NULL AND businessprocessflowinstanceid NOT IN (SELECT id from rs_changelog)";
					ExecuteDelete(db, ref total, entityName, entityName, BPFiQueryCrm);
				}
				else if (entityName == "renvaren_mobileaudit")
				{
					// answered and send (those recordID = NULL -> older than 1 hour)
					string mobleAuditQuery = "DELETE FROM renvaren_mobileaudit WHERE ((renvaren_entityid IS NOT NULL) OR (renvaren_loggedon < ? )) AND [" + metaEntity.PrimaryKeyName + "] NOT IN (SELECT id FROM rs_changelog)";
					// Rows with an entity id, or logged more than one hour before now in UTC, are
					// deleted unless they are in rs_changelog.
					ExecuteDelete(db, ref total, entityName, entityName, mobleAuditQuery, new object[] { DateTime.UtcNow.AddHours(-1) });
				}
				else if (entityName == "renvaren_audit")
				{
					// Every audit row that is not in rs_changelog is removed.
					string metaDataSyncAuditQuery = "DELETE FROM renvaren_audit WHERE id NOT IN (SELECT id from rs_changelog)";
					ExecuteDelete(db, ref total, entityName, entityName, metaDataSyncAuditQuery);
				}
			}

			// durationActivity holds the start tick here and the elapsed time after the
			// activity-party pass.
			int durationActivity = Environment.TickCount;
			int subtotal = 0;
			for (int i = 0; i < entityList.Count; i++)
			{
				MetaEntity metaEntity = entityList[i];
				if (!IsActivityParty(metaEntity))
					continue;
				// After a previous cleanup, activity entities with no changes are skipped.
				if (m_lastSyncExecutedCleanup && m_changeCounts[metaEntity.Name] <= 0)
					continue;
				string entityName = metaEntity.Name;
				// 1st: delete ActivityParty records of current entity activities
				int deleted = db.ExecuteNonQuery("DELETE FROM activityparty WHERE activityidTarget=? AND activityid NOT IN (SELECT [" + metaEntity.PrimaryKeyName + "] FROM [" + entityName + "])", entityName);
				if (deleted > 0)
				{
					subtotal += deleted;
					LogDetails("Del ActivityParty." + entityName + "*" + deleted);
				}
				CheckAbort();
			}
			// 2nd: delete ActivityParty records of unknown entity activities (just to be sure)
			string sqlEntityName = "";
			List<object> deadEntityNames = new List<object>();
			using (IDataReader dr = db.ExecuteReader("SELECT DISTINCT activityidTarget FROM activityparty"))
			{
				while (dr.Read())
				{
					string entityName = dr.GetSafeString(0);
					MetaEntity metaEntity = Metadata.TryGetEntity(entityName);
					if (metaEntity !=  null && IsActivityParty(metaEntity))
						continue;
					if (sqlEntityName.Length > 0)
						sqlEntityName += ", ";
					sqlEntityName += "?";
					deadEntityNames.Add(entityName);
				}
			}
			CheckAbort();
			if (sqlEntityName.Length > 0)
			{
				int deleted = db.ExecuteNonQuery("DELETE FROM activityparty WHERE activityidTarget IN(" + sqlEntityName + ")", deadEntityNames.ToArray());
				if (deleted > 0)
				{
					LogDetails("Del DeadActivityParties*" + deleted);
					subtotal += deleted;
				}
			}
			CheckAbort();
			total += subtotal;
			durationActivity = Environment.TickCount - durationActivity;
			LogDeleteLocalNonMatching(sb, "ActivityParty", subtotal, durationActivity);

			// Notes and attachments whose parent record is gone are removed for each document
			// entity.
			foreach (var entity in docEntities)
			{
				DeleteOrphanedNotes(db, entity, ref total, sb);
				CheckAbort();
			}

			DeviceControl.Cleanup(db);

			// This marks the cleanup as done, so the next run can skip entities whose change count
			// stays at zero.
			m_lastSyncExecutedCleanup = true;
			m_cleanupNeeded = false;

			return total;
		}

		/// <summary>
		/// Deletes note or attachment rows whose parent record is missing, or whose parent type is
		/// absent from metadata, together with their blob files. Any exception is logged and not
		/// rethrown, so one entity's failure does not stop the sync.
		/// </summary>
		private void DeleteOrphanedNotes(IDatabase db, string entityName, ref int totalDeleted, StringBuilder sb)
		{
			try
			{
				// check only *annotations whose parent entity got deleted (so we don't have to check everything every time we call sync)
				MetaEntity metaEntity = Metadata.TryGetEntity(entityName);
				string parentIdField = metaEntity != null ? Metadata.GetAttachmentParentProperty(metaEntity) : null;
				if (string.IsNullOrEmpty(parentIdField))
				{
					return;
				}

				// The parent type column is the parent id field plus "Target" when
				// m_serviceVersion is 1000 or the entity has no objecttypecode attribute;
				// otherwise it is objecttypecode.
				string parentTypeField = m_serviceVersion == 1000 || metaEntity["objecttypecode"] == null ? parentIdField + "Target" : "objecttypecode";

				int startTime = Environment.TickCount;
				int startTotalDeleted = totalDeleted;
				var entityTypesToCheck = new List<string>();
				using (var dr = db.ExecuteReader("SELECT DISTINCT " + parentTypeField + " FROM " + entityName))
				{
					while (dr.Read())
					{
						if (!dr.IsDBNull(0))
						{
							string parentType = dr.GetString(0);
							// A parent type is checked if no cleanup ran before, if it has no
							// change count entry, or if its count is above zero.
							if (!m_lastSyncExecutedCleanup || !this.m_changeCounts.TryGetValue(parentType, out int changeCount) || changeCount > 0)
							{
								entityTypesToCheck.Add(parentType);
							}
						}
					}
				}
				if (entityTypesToCheck.Count > 0)
				{
					bool metaBlobsDefined = BlobStore.Exists(m_config, entityName);
					var deletedIDs = new List<Guid>();

					// All deletes for this entity share one transaction, and blob files are
					// deleted only after it commits.
					using (var transaction = db.BeginTransaction())
					{
						var sqlArg = new object[1];
						foreach (string parentType in entityTypesToCheck)
						{
							MetaEntity parentMeta = Metadata.TryGetEntity(parentType);
							if (parentMeta != null)
							{
								string comparedParams = " WHERE " + parentTypeField + "=? AND " + parentIdField +
									" NOT IN (SELECT [" + parentMeta.PrimaryKeyName + "] FROM [" + parentType + "])";
								// startId marks where this parent type's ids begin in deletedIDs,
								// so the DELETE runs only if the SELECT found rows for this type.
								int startId = deletedIDs.Count;
								if (metaBlobsDefined)
								{
									using (var idReader = db.ExecuteReader("SELECT " + metaEntity.PrimaryKeyName + " FROM " + entityName + comparedParams, new object[] { parentType }))
									{
										while (idReader.Read())
										{
											deletedIDs.Add(idReader.GetGuid(0));
										}
									}
								}
								if (!metaBlobsDefined || deletedIDs.Count > startId)
								{
									var notesQ = "DELETE FROM " + entityName + comparedParams;
									sqlArg[0] = parentType;
									ExecuteDelete(db, ref totalDeleted, entityName, entityName + "." + parentType, notesQ, sqlArg);
								}
							}
							else
							{
								// The parent type is unknown to metadata, so every row pointing at
								// that type is deleted.
								var comparedParams = " WHERE " + parentTypeField + "=?";
								int startId = deletedIDs.Count;
								if (metaBlobsDefined)
								{
									using (var idReader = db.ExecuteReader("SELECT " + metaEntity.PrimaryKeyName + " FROM " + entityName + comparedParams, new object[] { parentType }))
									{
										while (idReader.Read())
										{
											deletedIDs.Add(idReader.GetGuid(0));
										}
									}
								}
								if (!metaBlobsDefined || deletedIDs.Count > startId)
								{
									var notesQ = "DELETE FROM " + entityName + comparedParams;
									sqlArg[0] = parentType;
									ExecuteDelete(db, ref totalDeleted, entityName, entityName + "." + parentType, notesQ, sqlArg);
								}
							}
						}
						transaction.Commit();
					}

					DeleteBlobs(deletedIDs, entityName);
				}

				int durationSQL = Environment.TickCount - startTime;
				LogDeleteLocalNonMatching(sb, entityName + ".orphans", totalDeleted - startTotalDeleted, durationSQL);
			}
			catch (Exception ex)
			{
				LogException("ERROR during cleanup " + entityName, ex);
			}

		}

		/// <summary>
		/// Removes one blob file per id, and an empty list does nothing.
		/// </summary>
		private void DeleteBlobs(List<Guid> ids, string entityName)
		{
			foreach (var blobId in ids)
			{
				BlobStore.Delete(m_config, entityName, blobId);
			}
		}

		/// <summary>
		/// Runs q and, if rows were deleted, adds the count to totalDeleted, logs it under label
		/// and adds it to m_changeCounts[metaName], which later cleanup decisions read.
		/// </summary>
		private void ExecuteDelete(IDatabase db, ref int totalDeleted, string metaName, string label, string q, IEnumerable<object> args = null)
		{
			int count = db.ExecuteNonQuery(q, args);
			if (count > 0)
			{
				totalDeleted += count;
				LogDetails("Del " + label + "*" + count);
				this.m_changeCounts[metaName] += count;
			}
		}

		/// <summary>
		/// Static cleanup of SharePoint document rows and their cached files whose regarding record
		/// or type is gone. It returns a log fragment, or null when nothing is worth logging.
		/// </summary>
		public static string CleanOrphanedDocuments(Configuration config, IDatabase db, bool withDetails, bool? _changeLogEmpty = null)
		{
			int startTime = Environment.TickCount;
			bool changeLogEmpty = _changeLogEmpty ?? !LocalChangesExist(db);
			// If the document entity is no longer in metadata, its whole blob cache is dropped and
			// no rows are touched.
			if (Metadata.TryGetEntity("renvaren_sharepointdoc") == null)
			{
				// Doc entity deleted, clean up all doc-cache
				BlobStore.DeleteAll(config, "renvaren_sharepointdoc");
				return null;
			}

			bool blobsAvailable = BlobStore.Exists(config, "renvaren_sharepointdoc");

			var sb = new StringBuilder("<DocCleanup ");
			int totalDeleted = 0;
			List<string> entityTypesToCheck = new List<string>();
			// The regarding types are collected first, so this reader is closed before the
			// per-type queries run.
			using (var dr = db.ExecuteReader("SELECT DISTINCT renvaren_regardingidTarget FROM renvaren_sharepointdoc"))
			{
				while (dr.Read())
				{
					string regardingType = dr.GetSafeString(0);
					if (!string.IsNullOrEmpty(regardingType))
						entityTypesToCheck.Add(regardingType);
				}
			}
			foreach (var regardingType in entityTypesToCheck)
			{
				var query = "SELECT renvaren_sharepointdocid FROM renvaren_sharepointdoc WHERE renvaren_regardingidTarget=?";
				MetaEntity metaEntityRegardingType = Metadata.TryGetEntity(regardingType);
				int currentCountDeleted = 0;
				string delQuery = null;
				// For a regarding type unknown to metadata, every document of that type is counted
				// and its file removed.
				if (metaEntityRegardingType == null)
				{
					using (var dr = db.ExecuteReader(query, regardingType))
					{
						while (dr.Read())
						{
							if (blobsAvailable)
							{
								var documentId = dr.GetGuid(0);
								BlobStore.Delete(config, "renvaren_sharepointdoc", documentId);
							}
							++currentCountDeleted;
						}
					}
					if (currentCountDeleted > 0)
					{
						delQuery = "DELETE FROM renvaren_sharepointdoc WHERE renvaren_regardingidTarget=?";
					}
				}
				else
				{
					// For a known type, only documents whose regarding record is missing locally
					// are selected, and pending local changes are excluded.
					string keyAndChangeLogCondition = "renvaren_regardingid NOT IN (SELECT [" + metaEntityRegardingType.PrimaryKeyName + "] FROM [" + regardingType + "])";
					if (!changeLogEmpty)
					{
						keyAndChangeLogCondition += " AND [renvaren_sharepointdocid] NOT IN (SELECT id FROM rs_changelog)";
					}

					using (var dr = db.ExecuteReader(query + " AND " + keyAndChangeLogCondition, regardingType))
					{
						while (dr.Read())
						{
							if (blobsAvailable)
							{
								var documentId = dr.GetGuid(0);
								BlobStore.Delete(config, "renvaren_sharepointdoc", documentId);
							}
							++currentCountDeleted;
						}
					}
					if (currentCountDeleted > 0)
					{
						delQuery = "DELETE FROM renvaren_sharepointdoc WHERE renvaren_regardingidTarget=? AND " + keyAndChangeLogCondition;
					}
				}
				// The logged count comes from the earlier SELECT rather than from the DELETE
				// result, and the blob files have already been removed by this point.
				if (currentCountDeleted > 0)
				{
					db.ExecuteNonQuery(delQuery, regardingType);
					totalDeleted += currentCountDeleted;
					sb.Append(regardingType).Append('*').Append(currentCountDeleted).Append(' ');
				}
			}

			int durationTime = Environment.TickCount - startTime;
			// Null is returned when nothing was deleted, no details were asked for and the run
			// took under 100 ms. Otherwise the result reads like "<DocCleanup account*2
			// TotalTim=15ms />".
			if (totalDeleted == 0)
			{
				if (!withDetails && durationTime < 100)
					return null;
				sb.Append("Deleted=0 ");
			}
			sb.Append("TotalTim=").Append(durationTime).Append("ms />");
			return sb.ToString();
		}

		#region DownloadCustomization

		/// <summary>
		/// Downloads project if not available or versions do not match.
		/// </summary>
		/// <param name="customizationDirectory">string with path to csdl file.</param>
		/// <param name="projectVersion">string with project version.</param>
		/// <param name="customizationLevel">int with customization level.</param>
		/// <param name="finalizer">if needed will contain the customization finalizer. Call Invoke to process the custom JS files.</param>
		private bool DownloadCustomization(ref string customizationDirectory, ref string projectVersion,
			ref int customizationLevel, out Data.Customization.Service.CustomizationFinalizer finalizer)
		{
			finalizer = null;

			bool updated = false;
			SetSyncTitle("Metadata");

			try
			{
				// Execute may update the three ref values and returns whether the customization
				// changed.
				updated = Data.Customization.Service.Execute(m_service, m_config, ref customizationDirectory, ref projectVersion, ref customizationLevel,
					Log, OnlyCheckAbort, out finalizer);
			}
			catch (Exception exception)
			{
				// Abort and customization errors propagate. Other errors are only logged, and
				// updated stays false because the assignment never completed.
				if (exception is UserAbortException || exception is Data.Customization.CustomizationException)
				{
					throw;
				}
				LogException("Customization download failed", exception);
			}

			// Without multi-threaded sync the downloader flag is cleared after this step.
			if (!m_config.Settings.MultiThreadSync)
			{
				m_bUseDownloader = false;
			}

			return updated;
		}

		#endregion

		/// <summary>
		/// Loads privileges and organization data for the current service and appends a "&lt;Perm …
		/// /&gt;" element with step timings to m_syncDetails.
		/// </summary>
		private void DownloadPermissions()
		{
			SetSyncTitle("Permissions");
			m_syncDetails.AppendLine().Append("<Perm");
			int startTime = Environment.TickCount;
			if (m_service.ServerVersion == 1000)
			{
				// On this path a mobile project directory is required before any permission query
				// runs.
				if (string.IsNullOrEmpty(m_config.CustomizationDirectory))
				{
					throw new InvalidOperationException("No mobile project found!");
				}

				if (m_service is WebService.Xrm.XrmService xrmService)
				{
					QueryXrmUserPrivileges();
					int tick = Environment.TickCount;
					m_syncDetails.Append(" Priv=").Append(tick - startTime).Append("ms");
					startTime = tick;

					QueryXrmOrganization();
					tick = Environment.TickCount;
					m_syncDetails.Append(" Org=").Append(tick - startTime).Append("ms");
				}
				else if (IsSalesforce)
				{
					UpdateSalesforcePermissions();
					int tick = Environment.TickCount;
					m_syncDetails.Append(" Tim=").Append(tick - startTime).Append("ms");
				}
				else
				{
					// For other services, every entity gets the same fixed permission mask and no
					// user roles are set.
					var entityPermissions = new Dictionary<string, uint>();
					foreach (MetaEntity entity in Metadata.Entities.Values)
					{
						entityPermissions[entity.Name] = 0x88888888;
					}
					Metadata.UpdateEntityPermissions((Dictionary<int, uint>)null, entityPermissions);
					Metadata.UpdateUserRoles(null);
				}
			}
			else
			{
				if (m_config.Settings.UpdateObjectTypeCodes)
				{
					QueryObjectTypeCodes();
					int tick = Environment.TickCount;
					// Object type code timing is logged only above 200 ms, while privilege and
					// organization timings are always logged.
					if (tick - startTime > 200)
					{
						m_syncDetails.Append(" Codes=").Append(tick - startTime).Append("ms");
					}

					startTime = tick;
				}

				QueryUserPrivileges();
				int t1 = Environment.TickCount;
				m_syncDetails.Append(" Priv=").Append(t1 - startTime).Append("ms");
				startTime = t1;

				QueryOrganization();
				t1 = Environment.TickCount;
				m_syncDetails.Append(" Org=").Append(t1 - startTime).Append("ms");
			}

            m_syncDetails.AppendLine("/>");
        }

		internal BlobStoreFilter GetBlobFilter()
		{
			// A separate loaded flag caches the result of Load even when that result is null, so
			// Load runs at most once per engine.
			if (!m_blobFilterLoaded)
			{
				m_blobFilter = BlobStoreFilter.Load(Log);
				m_blobFilterLoaded = true;
			}
			return m_blobFilter;
		}

		#region API calls logging

		string GetApiCallsInfo()
		{
			// An empty string means no API calls were counted.
			if (m_apiCallsTotal < 1)
			{
				return string.Empty;
			}

			// Only counters above zero become attributes, for example "<ApiCalls Prepare='2'
			// Downloader='5' Total='7' />".
			StringBuilder sb = new StringBuilder("<ApiCalls ");
			if (m_apiCallsPrepare > 0)
				sb.Append("Prepare='").Append(m_apiCallsPrepare).Append("' ");
			if (m_apiCallsSalesforceLayouts > 0)
				sb.Append("Layouts='").Append(m_apiCallsSalesforceLayouts).Append("' ");
			if (m_apiCallsUploader > 0)
				sb.Append("Uploader='").Append(m_apiCallsUploader).Append("' ");
			if (m_apiCallsDelPlugin > 0)
				sb.Append("DelPlugin='").Append(m_apiCallsDelPlugin).Append("' ");
			if (m_apiCallsAnalyzer > 0)
				sb.Append("SyncAnalyzer='").Append(m_apiCallsAnalyzer).Append("' ");
			if (m_apiCallsDownloader > 0)
				sb.Append("Downloader='").Append(m_apiCallsDownloader).Append("' ");
			if (m_apiCallsNNDownloader > 0)
				sb.Append("NNDownloader='").Append(m_apiCallsNNDownloader).Append("' ");
			if (m_apiCallsMarketingLists > 0)
				sb.Append("MarketingLists='").Append(m_apiCallsMarketingLists).Append("' ");
			if (m_apiCallsSyncShared > 0)
				sb.Append("SyncShared='").Append(m_apiCallsSyncShared).Append("' ");
			if (m_apiCallsImages > 0)
				sb.Append("Images='").Append(m_apiCallsImages).Append("' ");
			if (m_apiCallsSalesforceXrm > 0)
				sb.Append("XrmServer='").Append(m_apiCallsSalesforceXrm).Append("' ");
			if (m_apiCallsAttachments > 0)
				sb.Append("Attachments='").Append(m_apiCallsAttachments).Append("' ");
			sb.Append("Total='").Append(m_apiCallsTotal).Append("' />");
			return sb.ToString();
		}

		#endregion

		/// <summary>
		/// Runs the Salesforce shared-record sync and hands it this engine's callbacks and the
		/// m_changeCounts dictionary. User aborts are rethrown, and other errors are logged without
		/// stopping the sync.
		/// </summary>
		private void SFSharedSync(IDatabase db)
		{
			LogDetails("\n*** SyncSharedEntities ***");
			var salesforceShareMap = GetSalesforceShareMap();
			WebService.Salesforce.SFSharing.SFSyncContext sfSyncContext = new WebService.Salesforce.SFSharing.SFSyncContext
			{
				AttachmentReceived = AttachmentReceived,
				IncrementDownloadCounter = IncrementDownloadCounter,
				SetTitle = SetTitle,
				m_changeCounts = m_changeCounts,
				CheckAbort = CheckAbort,
				Logger = Log,
				LogDetails = m_config.Settings.LogSyncDetails
			};

			try
			{
				WebService.Salesforce.SFSharing sfSharing = new WebService.Salesforce.SFSharing(salesforceShareMap, db, m_config, sfSyncContext);
				sfSharing.SharedSync(SalesforceService);
			}
			catch (UserAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				LogException("SyncSharedEntities", ex);
			}
		}
	}
}
