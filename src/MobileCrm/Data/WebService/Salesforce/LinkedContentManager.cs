using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;
using Attribute = MobileCrm.Data.FetchXml.Attribute;

namespace MobileCrm.Data.WebService.Salesforce
{
	public class LinkedContentManager
	{
		#region Fields

		/// <summary>
		/// Salesforce ContentDocument ids that are known to be linked to synced records; it is the
		/// keep-list for cleanup.
		/// </summary>
		private readonly HashSet<string> _contentCache = new HashSet<string>();
		/// <summary>
		/// ContentVersion ids whose document ids are resolved lazily, in batches, by GetContentIds.
		/// </summary>
		private readonly HashSet<Guid> _contentVersionCache = new HashSet<Guid>();
		/// <summary>
		/// Null means not yet computed; once built, it is reused and only narrowed.
		/// </summary>
		private HashSet<Guid> _missingContentCache;
		private readonly object _contentVersionCacheLock = new object();
		private readonly object _missingContentCacheLock = new object();
		private readonly SalesforceService _service;
		private bool _isInFullSyncContext;

		#endregion

		#region Constructor

		public LinkedContentManager(SalesforceService service)
		{
			_service = service;
		}

		#endregion

		/// <summary>
		/// FeedItem is excluded. Outside a full sync, only LinkedRecord entities scan their
		/// fetches.
		/// </summary>
		public bool IsScanForLinkedContentDocumentsInFetchesNeeded(SalesforceEntityMetadata entity) =>
			entity.DownloadAllLinkedContentDocuments
			&& entity.RenvarenName != "sf_feeditem"
			&& (_isInFullSyncContext || entity.RenvarenMetaEntity.Attributes.HasFlag(Renvaren.Common.EntityAttributes.LinkedRecord));

		public bool ScanForMissingContentDocumentsInFetches { get; private set; }

		#region Methods

		public void Init(bool isFullSync)
		{
			if (Metadata.IsEntityEnabled("sf_contentdocument")
				&& Metadata.IsEntityEnabled("sf_contentdocumentlink"))
			{
				ScanForMissingContentDocumentsInFetches = !isFullSync;
				// The flag is flipped around the preload, so the loader runs with the opposite
				// context from the one that holds for the rest of the sync.
				if (isFullSync)
				{
					_isInFullSyncContext = false;
					LoadNormallyVisibleContentDocuments();
					_isInFullSyncContext = true;
				}
				else
				{
					_isInFullSyncContext = true;
					LoadAllLinkedContentDocuments();
					_isInFullSyncContext = false;
				}
			}
		}

		public void LoadContentDocumentIdsFromResults(Dictionary<string, object> resultDict, string entityName)
		{
			var attachmentsDictionary = resultDict.GetChildDict("CombinedAttachments");
			if (attachmentsDictionary == null)
				return;

			// A done value other than "true" means the sub-query was paged, so some links went
			// unseen; the warning is logged and the partial records are still used.
			if (attachmentsDictionary.TryGetValue("done", out var resultDoneObject)
				&& resultDoneObject as string != "true")
			{
				_service.LogSyncDetails($"WARN: Some linked content documents for entity {entityName} were not detected because CombinedAttachment sub-query returned incomplete dataset (done=false).");
			}

			if (!attachmentsDictionary.TryGetValue("records", out var attachmentRecords))
				return;

			if (!(attachmentRecords is IEnumerable<object> recordsEnumerable))
				return;

			foreach (var record in recordsEnumerable)
			{
				string recordId = SalesforceService.GetRecordIdFromResultDict(record as IDictionary<string, object>);
				if (!string.IsNullOrEmpty(recordId))
					AddContentId(recordId);
			}
		}

		public void RegisterContentVersionForDownload(Guid contentVersionId)
		{
			lock (_contentVersionCacheLock)
			{
				_contentVersionCache.Add(contentVersionId);
			}
		}

		/// <summary>
		/// Execute a query for all ContentDocuments which may be relevant and add them to the cache.
		/// </summary>
		public void LoadAllLinkedContentDocuments()
		{
			// If the metadata does not support links, do nothing. All ContentDocuments will be downloaded as they arrive in form of child queries, as recommended when most objects have connected attachments.
			if (!Metadata.IsPropertyEnabled("sf_contentdocumentlink", "linkedentityid"))
				return;

			// Starts from empty so that stale ids do not protect files from cleanup.
			ClearContentDocumentIds();

			// Figure out which unique entities are the targets for the polymorphics fields in ContentDocumentLink.LinkedEntityId.
			var entities = Metadata.TryGetEntity("sf_contentdocumentlink")
				.FindProperty("linkedentityid")
				.Targets.Select(SalesforceMetadata.GetEntityByRenvarenName)
				.Where(m => m != null && m.RenvarenMetaEntity.CanRead() && m.DownloadAllLinkedContentDocuments
							&& !m.RenvarenMetaEntity.Attributes.HasFlag(Renvaren.Common.EntityAttributes.LinkedRecord))
				.Select(m => m.RenvarenName)
				.ToList();

			// All relevant ContentDocuments will surely seem to stem from these entity types.
			var tasks = new Task[entities.Count + 1];

			// Fire up a separate task for each relevant entity and ensure the IDs of all appropriate ContentDocuments will be detected.
			for (int i = 0; i < entities.Count; i++)
			{
				// A per-iteration copy, so each closure captures its own entity and not the loop
				// variable.
				string entity = entities[i];
				tasks[i] = Task.Run(() =>
				{
					int cnt = 0, tim0 = Environment.TickCount;
					foreach (ServerEntity se in _service.ExecuteFetch(CreateIdFetch(entity).Serialize(), SalesforceService.CreateFetchParamsWithSfPaging()))
					{
						cnt++;
					}

					int tim1 = Environment.TickCount;
					_service.LogSyncDiagnostic($"<LoadAllLinkedContentDocuments entity='{entity}' cnt='{cnt}' tim='{tim1 - tim0}ms' />");
				});
			}

			// Take care of the rest.
			tasks[entities.Count] = Task.Run(LoadNormallyVisibleContentDocuments);

			// Blocks until every entity scan has finished, so the cache is complete before the
			// method returns.
			Task.WaitAll(tasks);
		}

		/// <summary>
		/// Deletes ContentDocuments, ContentDocumentLinks and ContetVersions which are no longer linked to any record, since they are no longer accessible via the API.
		/// </summary>
		public int ExecuteContentDocumentCleanup()
		{
			int rowCount = 0;
			var ids = GetContentIds();

			// If FeedItem is included in entities with LoadContentDocuments=true, do not run the cleanup on purpose at all: FeedItem is currently the only entity from which ContentDocuments cannot be expected to be downloaded in sync time. Cleanup may result in massive redownloads otherwise.
			var metaEntity = SalesforceMetadata.GetEntityByRenvarenName("sf_feeditem");
			// Returning -1 distinguishes "skipped" from "nothing deleted".
			if (metaEntity?.DownloadAllLinkedContentDocuments == true)
			{
				_service.LogSyncDiagnostic($"<ExecuteContentDocumentCleanup skippedReason='DownloadAllLinkedContentDocuments enabled on FeedItem.' />");
				return -1;
			}

			// An empty id set would turn NOT IN into a match on every document and delete them
			// all, so cleanup is skipped in that case.
			if (ids.Count != 0)
			{
				IDatabase db = _service.LocalDatabase;
				string subquery = $@"SELECT [id] FROM [sf_contentdocument] WHERE [id2] NOT NULL
					AND [id2] NOT IN ('{string.Join("','", ids.Select(id => id?.Replace("'", "''")))}')";
				int tim0 = Environment.TickCount;
				// Versions and links are deleted before documents because both subqueries select
				// from sf_contentdocument; deleting documents first would empty the subquery.
				int cntVersions = db.ExecuteNonQuery($@"DELETE FROM [sf_contentversion]
					WHERE [contentdocumentid] IN ({subquery})");
				int cntLinks = db.ExecuteNonQuery($@"DELETE FROM [sf_contentdocumentlink]
					WHERE [contentdocumentid] IN ({subquery})");
				int cntDocuments = db.ExecuteNonQuery($@"DELETE FROM [sf_contentdocument]
					WHERE [id] IN ({subquery})");
				int tim1 = Environment.TickCount;
				_service.LogSyncDiagnostic($"<ExecuteContentDocumentCleanup contentVersions='{cntVersions}' contentDocumentLinks='{cntLinks}' contentDocuments='{cntDocuments}' tim='{tim1 - tim0}ms' />");
				rowCount = cntVersions + cntLinks + cntDocuments;
			}

			return rowCount;
		}

		/// <summary>
		/// Enumerates those content versions and documents, that also appear in some already loaded ContentDocumentLink, but have not been downloaded yet.
		/// </summary>
		public IEnumerable<ServerEntity> FetchMissingLinkedContent(string entityName, HashSet<Guid> knownIdsNotInDatabase, Func<Fetch, IEnumerable<ServerEntity>> executeFetch)
		{
			string filterColumnName = null;
			bool accountGuids = false;
			switch (entityName)
			{
				case "sf_contentversion":
					filterColumnName = "contentdocumentid";
					break;
				case "sf_contentdocument":
					filterColumnName = "id";
					accountGuids = true;
					break;
			}

			if (filterColumnName != null)
			{
				// Only ContentDocument fetches exclude known ids here; ContentVersion applies the
				// exclusion as a server filter instead.
				var linkedContentDocumentIds = GetLinkedContentDocumentsIdsMissingInLocalDatabase(accountGuids ? knownIdsNotInDatabase : null);
				if (linkedContentDocumentIds.Count > 0)
				{
					var syncFilter = _service.GetSyncFilter(entityName);
					syncFilter.Entity.AddAttributes();

					// Avoid sending versiondata twice.
					if (entityName == "sf_contentversion")
					{
						var versiondataAttribute = syncFilter.Entity.Attributes.FirstOrDefault(a => a.Name == "versiondata");
						if (versiondataAttribute != null)
						{
							syncFilter.Entity.Attributes.Remove(versiondataAttribute);
						}
					}

					var fetch = new Fetch(entityName);

					// We can always apply ContentDocumentId filter.
					// For ContentDocuments, we cannot really apply a 'NOT IN' filter until all documents from ContentDocumentLinks are accounted for, because
					// artificial 'sf_id2' values were artificially generated in cases when real Salesforce ID was not collected but an upload was done, in which case ignoring such an artificial GUID would cause damage.
					fetch.Entity.Filter = new Filter(filterColumnName, linkedContentDocumentIds, "in");

					if (!accountGuids)
					{
						// But since artificial 'sf_id2' values are constructed from ContentVersion LocalIds and not ContentDocument LocalIds, we can safely ignore them for ContentVersions.
						if (knownIdsNotInDatabase?.Count > 0)
						{
							fetch.Entity.Filter.And().Where("id", "not-in", knownIdsNotInDatabase);
						}
					}

					syncFilter.MergeFilter(fetch);
					// Only the first MoveNext is guarded, because a yield cannot sit inside a try
					// with a catch; later failures propagate to the caller.
					var enm = executeFetch(syncFilter).GetEnumerator();
					ServerEntity firstEntity = null;
					try
					{
						if (enm.MoveNext())
						{
							firstEntity = enm.Current;
						}
					}
					catch (Exception ex)
					{
						_service.LogSyncDetails($"<EXCEPTION>{nameof(FetchMissingLinkedContent)} failed due to exception: {ex}");
					}

					if (firstEntity != null)
					{
						yield return firstEntity;

						while (enm.MoveNext())
						{
							yield return enm.Current;
						}
					}

					// This is reached only if the caller enumerates to the end; abandoning the
					// enumeration early leaves enm undisposed.
					enm.Dispose();
				}
			}
		}

		private ICollection<Guid> GetLinkedContentDocumentsIdsMissingInLocalDatabase(HashSet<Guid> ignoredGuids)
		{
			lock (_missingContentCacheLock)
			{
				if (_missingContentCache == null)
				{
					var result = new HashSet<Guid>();
					var ids = GetContentIds();
					if (ids.Count > 0)
					{
						int tim0 = Environment.TickCount;
						try
						{
							foreach (string id in ids)
							{
								if (!string.IsNullOrEmpty(id))
								{
									Guid guid = _service.IdMapper.SalesforceIdConverter.ToGuid(id);
									if (ignoredGuids == null || !ignoredGuids.Contains(guid))
									{
										result.Add(guid);
									}
								}
							}

							using (IDataReader r = _service.LocalDatabase.ExecuteReader("SELECT [id2] FROM [sf_contentdocument]"))
							{
								while (r.Read())
								{
									string id = r.GetSafeString(0);
									if (!string.IsNullOrEmpty(id))
									{
										result.Remove(_service.IdMapper.SalesforceIdConverter.ToGuid(id));
									}
								}
							}
						}
						catch (Exception ex)
						{
							_service.LogSyncDetails($"<EXCEPTION>{nameof(GetLinkedContentDocumentsIdsMissingInLocalDatabase)} failed due to exception: {ex}");
							// On failure nothing is reported as missing, and the empty set is
							// cached.
							result.Clear();
						}
						finally
						{
							int tim1 = Environment.TickCount;
							_service.LogSyncDiagnostic($"<{nameof(GetLinkedContentDocumentsIdsMissingInLocalDatabase)} cnt='{result.Count}' tim='{tim1 - tim0}ms' />");
						}
					}

					_missingContentCache = result;
				}
				else if (ignoredGuids?.Count > 0)
				{
					// Each call can only shrink the cached set and never re-adds ids.
					_missingContentCache = new HashSet<Guid>(_missingContentCache.Except(ignoredGuids));
				}
			}

			return _missingContentCache;
		}

		public IEnumerable<string> GetAllContentDocumentIds() => GetContentIds();

		public void LoadNormallyVisibleContentDocuments() // Taking care of lazy-downloaded (non-standard) files.
		{
			int cnt = 0, tim0 = Environment.TickCount;

			foreach (var se in _service.ExecuteFetch(CreateIdFetch("sf_contentdocument").Serialize(), SalesforceService.CreateFetchParamsWithSfPaging(), false, null))
			{
				AddContentId((string)se["id2"]);
				cnt++;
			}

			int tim1 = Environment.TickCount;
			_service.LogSyncDiagnostic($"<LoadNormallyVisibleContentDocuments cnt='{cnt}' tim='{tim1 - tim0}ms' />");
		}

		public static void AddContentDocumentQueryToSoql(SalesforceEntityMetadata sfMetaEntity, Entity entity, StringBuilder builder)
		{
			builder.Append(", (SELECT Title, LastModifiedDate " +
				"FROM CombinedAttachments WHERE (RecordType = 'File') ");

			if (entity.Filter != null)
			{
				var sfmPropertyModifiedOn = sfMetaEntity.GetPropertyByRenvarenName("modifiedon");
				if (sfmPropertyModifiedOn != null)
				{
					var queue = new Queue<Filter>();
					queue.Enqueue(entity.Filter);

					while (queue.Count > 0)
					{
						var filter = queue.Dequeue();

						if (filter.Conditions != null)
						{
							// Only the first modifiedon condition found breadth-first is copied
							// into the sub-query; the break stops scanning only the current
							// filter's conditions, not the queue.
							var conditionModifiedOn = filter.Conditions.FirstOrDefault(c => c.Attribute == "modifiedon");
							if (conditionModifiedOn != null)
							{
								builder.Append("AND LastModifiedDate")
									.Append(FetchToSoql.GetSalesforceOperator(conditionModifiedOn.Operator))
									.Append(sfmPropertyModifiedOn.GetSalesforceValue(conditionModifiedOn.Value, null, false));
								break;
							}
						}

						if (filter.Filters != null)
						{
							foreach (var subfilter in filter.Filters)
								queue.Enqueue(subfilter);
						}
					}
				}
			}

			builder.Append(")");
		}

		/// <summary>
		/// Queries ContentVersions for given IDs, adds all the ContentDocument links found to <see cref = "_contentCache" /> and clears <see cref = "_contentVersionCache" />.
		/// </summary>
		private HashSet<string> GetContentIds()
		{
			lock (_contentVersionCacheLock)
			{
				if (_contentVersionCache.Count > 0)
				{
					// Ids are split into batches of 200 to keep each IN filter bounded.
					var fetchGroups = _contentVersionCache.Select((s, i) => new { Value = s, Index = i })
														  .GroupBy(x => x.Index / 200)
														  .Select(grp => grp.Select(x => x.Value));

					foreach (var fetchGroup in fetchGroups)
					{
						var syncFilter = _service.GetSyncFilter("sf_contentversion");
						syncFilter.Entity.Attributes = syncFilter.Entity.Attributes ?? new List<Attribute>();
						syncFilter.Entity.Attributes.Clear(); // Only need contentdocumentid actually.
						syncFilter.Entity.AddAttribute("contentdocumentid", false);
						syncFilter.Entity.Filter = new Filter("id", fetchGroup, "in");
						foreach (var se in _service.ExecuteFetch(syncFilter.Serialize(), SalesforceService.CreateFetchParamsWithSfPaging()))
						{
							if (se.TryGetValue("contentdocumentid", out var idValue) && idValue is Guid guidValue)
							{
								// Versions whose document has no known Salesforce id are skipped.
								var llid = _service.IdMapper.FindExternalId(guidValue);
								if (llid != null)
									AddContentId(llid);
							}
						}
					}

					// Cleared only after every batch succeeds; an exception leaves the cache in
					// place for a retry.
					_contentVersionCache.Clear();
				}
			}

			return _contentCache;
		}

		/// <summary>
		/// HashSet writes are locked, because per-entity fetches and the loader task may add ids
		/// concurrently.
		/// </summary>
		private void AddContentId(string salesforceId)
		{
			lock (_contentCache)
			{
				_contentCache.Add(salesforceId);
			}
		}

		private void ClearContentDocumentIds()
		{
			_contentCache.Clear();
			lock (_missingContentCacheLock)
			{
				_missingContentCache = null;
			}
			lock (_contentVersionCacheLock)
			{
				_contentVersionCache.Clear();
			}
		}

		private Fetch CreateIdFetch(string entityName)
		{
			var syncFilter = _service.GetSyncFilter(entityName);
			syncFilter.Entity.Attributes = syncFilter.Entity.Attributes ?? new List<Attribute>();
			syncFilter.Entity.Attributes.Clear(); // Want just sf_id2 in the result dataset.
			syncFilter.Entity.AddAttribute("id2", false);
			return syncFilter;
		}

		#endregion
	}
}
