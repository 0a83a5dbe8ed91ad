/*
 * Tracks Salesforce ID mappings that could not be finished during an upload and completes them in
 * later passes. After an upload, ProcessUploadItems turns created records whose lookups point to
 * kept local records into complex items and tries them at once. If the upload throws,
 * ProcessUploadItemsOnFatalUploadException records created records as simple items and rethrows.
 * ProcessMappings later retries the pending set grouped by entity, querying Salesforce over REST,
 * writing pairs through the service's IdMapper and dropping what was processed. The pending set
 * lives in _mappingItems and survives restarts through PersistState and RestoreState, which write
 * and read a versioned text file via MappingItemRepository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MobileCrm.Data.WebService.Xrm;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Salesforce.Upload
{
	/// <summary>
	/// Supports uploading mapped records in multiple passes that are otherwise not possible in a single transaction because of circular references. <br />
	/// Used to e.g. upload an activity (task) for a lead that was inserted in this upload with automatic lead conversion. Activities cannot be inserted with a lead ID in WhoId,
	/// only with a contact ID. <br />
	/// First pass inserts records with a lookup enabled (such as task) while setting the lookup value to NULL (task.WhoId). The second pass updates the looked-up property with salesforce ID
	/// after all relevant records had been inserted (lead to contact conversion).
	/// </summary>
	internal class PendingMappingsManager
	{
		/// <summary>
		/// Contains items that were put on hold during upload until they could be proccessed
		/// </summary>
		private readonly HashSet<MappingItem> _mappingItems = new HashSet<MappingItem>();

		/// <summary>
		/// Used to simulate thread-safe collection
		/// </summary>
		private readonly object _mappingItemsLock = new object();

		private readonly MappingItemRepository _repository;

		/// <summary>
		/// Internal connection and runtime information for Salesforce operations.
		/// </summary>
		private readonly SalesforceUploader.IServiceContext _service;

		public PendingMappingsManager(SalesforceUploader.IServiceContext service)
		{
			_service = service;
			// The repository's logger is bound to the service's log delegate with the diagnostic
			// flag false, so its messages appear as ordinary log entries.
			_repository = new MappingItemRepository(msg => service.LogDelegate?.Invoke(msg, false));
		}

		/// <summary>
		/// Runs the upload action. On any exception it remembers, as simple mappings holding only
		/// entity name and RenvarenId, the created records that carry renvaren_origin_guid__c and
		/// have no pending complex lookups, then rethrows so the caller still sees the failure.
		/// Records with complex lookups are not recorded on this path.
		/// </summary>
		public void ProcessUploadItemsOnFatalUploadException(ICollection<UploadItem> uploadItems, Action uploadAction)
		{
			try { uploadAction(); }
			catch
			{
				// In case of any exception: n:m mappings for relationships can't be processed since the IDs are dynamic.
				// Newly created records are remembered as simple mappings so that their IDs can be looked up on the server later.
				var newMappings = uploadItems
					.Where(i => i.IsCreate() && i.SourceEntity.ContainsKey("renvaren_origin_guid__c") && !IsWithPendingComplexMappings(i.SourceEntity, i.RenvarenId))
					.Select(i => MappingItem.CreateSimple(i.SourceEntity.LogicalName, i.RenvarenId))
					.ToArray();
				if (newMappings.Length > 0)
				{
					AddNewMappings(newMappings, true);
				}
				// A bare throw rethrows the original exception with its stack trace after the
				// mappings are added in memory.
				throw;
			}
		}

		/// <summary>
		/// Handles a completed upload: only created items that received a new Salesforce ID are
		/// considered, grouped by their Salesforce metadata entity. Each item with qualifying
		/// lookups becomes a complex mapping. The group is processed right away, and only items
		/// that did not finish are added to the pending set for ProcessMappings.
		/// </summary>
		public void ProcessUploadItems(IEnumerable<UploadItem> uploadItems)
		{
			if (uploadItems is null) throw new ArgumentNullException(nameof(uploadItems));

			var uploadedRecordsGroupedBy = uploadItems
				.Where(x => x.IsCreate() && !string.IsNullOrEmpty(x.NewSalesforceId))
				.GroupBy(dr => dr.SfMetaEntity);

			var lookupDependentRecordsReadyForProcessing = new List<MappingItem>(); // contains both simple and complex mappings
			foreach (var sfEntityGroupByJoin in uploadedRecordsGroupedBy)
			{
				var complexMappings = new List<MappingItem>();
				foreach (var uploadItem in sfEntityGroupByJoin)
				{
					var lookupsToLocalRecord = GetLookupsToLocalRecordForUpdate(uploadItem.SourceEntity, uploadItem.RenvarenId).ToArray();
					if (lookupsToLocalRecord.Length > 0)
					{
						var mappingItem = MappingItem.CreateComplex(uploadItem.SourceEntity.LogicalName,
							uploadItem.RenvarenId,
							uploadItem.NewSalesforceId,
							lookupsToLocalRecord);
						complexMappings.Add(mappingItem);
					}
					else
					{
						Log($"WARN:Skipping pending mappings for {uploadItem.SourceEntity.LogicalName} ({uploadItem.RenvarenId}): found no lookups to local records.");
					}
				}

				// ProcessMappingItems returns the items that finished. For example, with 5 complex
				// mappings and 3 finished, 3 < 5, so Except adds the other 2 to the pending list.
				// With all 5 finished nothing is added, and an empty group adds nothing because 0
				// < 0 is false.
				var leftoveritems = ProcessMappingItems(complexMappings, sfEntityGroupByJoin.Key);
				if (leftoveritems.Count < complexMappings.Count)
				{
					lookupDependentRecordsReadyForProcessing.AddRange(complexMappings.Except(leftoveritems));
				}
			}

			AddNewMappings(lookupDependentRecordsReadyForProcessing, true);
		}

		public bool HasUnprocessedMappings => _mappingItems.Count > 0;
		public int MappingsCount => _mappingItems.Count;

		/// <summary>
		/// Retry pass over the pending set. Items are grouped by source entity name, each group is
		/// processed against the entity's current Salesforce metadata, and every item reported as
		/// processed is removed at the end. Items that fail stay in the set for a later call.
		/// </summary>
		public void ProcessMappings()
		{
			if (_mappingItems.Count == 0)
			{
				return;
			}

			// ToArray materialises the groups before processing, so the set is changed only by
			// RemoveExistingMappings after the loop.
			var groupedItems = _mappingItems.GroupBy(ai => ai.SourceEntityName).ToArray();
			var processedMappings = new List<MappingItem>();
			foreach (var item in groupedItems)
			{
				var sfMeta = SalesforceMetadata.GetEntityByRenvarenName(item.Key);
				if (sfMeta == null)
				{
					LogDiagnostics($"Unable to process {item.Count()} id mappings for entity {item.Key} because it is no longer in metadata.");
					processedMappings.AddRange(item); // mark as processed since entity is not in metadata and it would cause an infinite loop
				}
				else
				{
					processedMappings.AddRange(ProcessMappingItems(item, sfMeta));
				}
			}

			RemoveExistingMappings(processedMappings);
		}

		/// <summary>
		/// True when the entity has at least one lookup that GetLookupsToLocalRecordForUpdate would
		/// return for this ID. The fatal-upload path uses it to keep such records out of simple
		/// mappings.
		/// </summary>
		public static bool IsWithPendingComplexMappings(XrmEntity entity, Guid entityId) => GetLookupsToLocalRecordForUpdate(entity, entityId).Any();

		/// <summary>
		/// The boolean passed to the log delegate separates normal messages (false) from diagnostic
		/// ones (true, used by LogDiagnostics).
		/// </summary>
		private void Log(string msg) => _service.LogDelegate?.Invoke(msg, false);

		private void LogDiagnostics(string msg) => _service.LogDelegate?.Invoke(msg, true);

		#region State persistence

		/// <summary>
		/// Loads saved items and adds them without the lock. Load wraps any read or parse error in
		/// an Exception, which propagates from here.
		/// </summary>
		public void RestoreState()
		{
			var deserialized = _repository.Load();
			AddNewMappings(deserialized);
		}

		/// <summary>
		/// Writes the current set, or deletes the file when the set is empty, so an earlier file is
		/// not restored on the next RestoreState.
		/// </summary>
		public void PersistState()
		{
			if ((_mappingItems.Count > 0)) _repository.Save(_mappingItems);
			else _repository.Clear();
		}

		/// <summary>
		/// Static so it can run without a service context; it uses the default file storage and no
		/// logger.
		/// </summary>
		public static void ClearPersistedState() => new MappingItemRepository().Clear();

		#endregion

		/// <summary>
		/// Lazily yields each lookup of the server entity whose local target must be re-pointed
		/// after upload. The property must hold a reference value, its status must mark the local
		/// record as kept, and the status's activating record must have activatingRecordId. Keys
		/// are Renvaren property names. Nothing is yielded when LookupsToLocalRecords is null.
		/// </summary>
		private static IEnumerable<KeyValuePair<string, IReference>> GetLookupsToLocalRecordForUpdate(XrmEntity serverEntity, Guid activatingRecordId)
		{
			if (serverEntity.LookupsToLocalRecords == null) yield break;
			foreach (var lookup in serverEntity.LookupsToLocalRecords)
			{
				var propertyRenvarenName = lookup.Key;
				var statusInfo = lookup.Value;
				var lookupValue = serverEntity.TryGetValue<IReference>(propertyRenvarenName);
				var activatingRecord = StatusInfo.TryGetActivatingRecord(statusInfo);
				var isLocalRecordKept = StatusInfo.TryGetLocalRecordKind(statusInfo) == StatusInfo.KeptLocalRecord;
				if (lookupValue != null && isLocalRecordKept
					&& activatingRecord != null && activatingRecord.Id == activatingRecordId)
				{
					yield return new KeyValuePair<string, IReference>(propertyRenvarenName, lookupValue);
				}
			}
		}

		/// <summary>
		/// Splits items by IsSimpleMapping and runs each kind through its own processor. The
		/// returned list collects the items that count as processed, simple ones first.
		/// </summary>
		private List<MappingItem> ProcessMappingItems(IEnumerable<MappingItem> mappingItems, SalesforceEntityMetadata sfMeta)
		{
			var simpleItems = new List<MappingItem>();
			var complexItems = new List<MappingItem>();
			foreach (var item in mappingItems)
			{
				if (item.IsSimpleMapping) simpleItems.Add(item);
				else complexItems.Add(item);
			}

			var results = new List<MappingItem>(simpleItems.Count + complexItems.Count);
			if (simpleItems.Count > 0) ProcessSimpleItems(sfMeta, simpleItems, results);
			if (complexItems.Count > 0) ProcessComplexItems(sfMeta, complexItems, results);
			return results;
		}

		/// <summary>
		/// Collects the distinct Salesforce names of all lookup properties across the items,
		/// dropping names not found in metadata, and fetches them for every item's NewSalesforceId
		/// in one query. When the query fails, idMap is null and no item is marked processed, so
		/// all of them stay pending.
		/// </summary>
		private void ProcessComplexItems(SalesforceEntityMetadata sfMeta, List<MappingItem> items, List<MappingItem> processedMappings)
		{
			var lookups = items.SelectMany(x => x.LookupsToLocalRecord).Select(l => sfMeta.GetPropertyByRenvarenName(l.Key)?.SalesforceName).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToArray();
			var sfIds = items.Select(x => x.NewSalesforceId).ToArray();
			var idMap = FetchActivatedRecordIdsMap(sfIds, lookups, sfMeta.SalesforceName);

			if (idMap != null)
			{
				foreach (var item in items)
					if (ProcessComplexMappingItem(item, idMap))
						processedMappings.Add(item);
			}
		}

		/// <summary>
		/// Re-points the local ID mapping of each lookup target to the Salesforce ID that the
		/// activating record now holds in that lookup field. Lookups whose entity, source entity or
		/// property is missing from metadata are skipped without counting as failure. Example: with
		/// two lookups, the first resolves and commits while the second has no value in idMap; the
		/// result is false, the item stays pending, and the first local ID still goes to
		/// TryDeleteSyncLogRecords.
		/// </summary>
		private bool ProcessComplexMappingItem(MappingItem item, Dictionary<string, KeyValuePair<string, string>[]> idMap)
		{
			// An item with no lookups has nothing to re-point and counts as done.
			if (item.LookupsToLocalRecord.Length == 0)
			{
				return true;
			}

			// Starts true and becomes false on any failed lookup, so the method reports success
			// only when no lookup failed.
			bool anySuccess = true;
			List<Guid> deleteSyncLogRecordsFor = null;

			foreach (var lookup in item.LookupsToLocalRecord)
			{
				var lookupPropertyRenvarenName = lookup.Key;
				var lookupReferenceValue = lookup.Value;

				var activatedRecordMetaEntity = SalesforceMetadata.GetEntityByRenvarenName(lookupReferenceValue.EntityName);
				if (activatedRecordMetaEntity != null)
				{
					var activatingRecordMetaEntity = SalesforceMetadata.GetEntityByRenvarenName(item.SourceEntityName);
					if (activatingRecordMetaEntity != null)
					{
						var activatingLookupMetaProperty = activatingRecordMetaEntity.GetPropertyByRenvarenName(lookupPropertyRenvarenName);
						if (activatingLookupMetaProperty != null)
						{
							string activatedRecordSalesforceId = null;
							try
							{
								// A missing idMap entry or field value leaves the ID empty, and
								// the throw below turns that into a failed lookup in the outer
								// catch.
								if (idMap.TryGetValue(item.NewSalesforceId, out var lookupsToQuery))
								{
									var lookupFieldSfName = activatingLookupMetaProperty.SalesforceName;
									activatedRecordSalesforceId = lookupsToQuery.FirstOrDefault(x => x.Key == lookupFieldSfName).Value;
								}

								if (string.IsNullOrEmpty(activatedRecordSalesforceId))
								{
									throw new ArgumentException($"The SalesforceId not found.");
								}

								try
								{
									// Maps the local record's ID to the activated record's
									// Salesforce ID and commits the mapping immediately.
									_service.IdMapper.CreateMapPair(lookupReferenceValue.Id, activatedRecordSalesforceId, activatedRecordMetaEntity.RenvarenName, true);
									_service.IdMapper.Commit();
								}
								catch (Exception)
								{
									//check if mapping already exists for the look up record
									var checkExistingSfId = _service.IdMapper.FindExternalId(lookupReferenceValue.Id);
									// A failed map attempt is tolerated only when the local ID is
									// already mapped to this same Salesforce ID. A different or
									// missing existing mapping is rethrown to the outer catch, and
									// a conflicting ID is logged first.
									if (checkExistingSfId == activatedRecordSalesforceId)
									{
										Log($"WARN: Mapping already exists for local record {activatedRecordMetaEntity.RenvarenName}_{activatedRecordSalesforceId}_{lookupReferenceValue.Id}.");
									}
									else
									{
										if (!string.IsNullOrEmpty(checkExistingSfId))
										{
											Log($"WARN: Attempt to override existing id mapping for local record {activatedRecordMetaEntity.RenvarenName}_{checkExistingSfId}_{lookupReferenceValue.Id} with another SF ID {activatedRecordSalesforceId}.");
										}
										throw;
									}
								}

								//delete existing sync log records
								deleteSyncLogRecordsFor = deleteSyncLogRecordsFor ?? new List<Guid>();
								// Reached only after a successful commit or an equal existing
								// mapping.
								deleteSyncLogRecordsFor.Add(lookupReferenceValue.Id); //collect all successful SF IDs
							}
							catch (Exception ex)
							{
								// The failure is logged with both records' entity name, Salesforce
								// ID and local ID, and the loop continues with the next lookup.
								anySuccess = false; //when exception while updating ExternalId
								var parentDesc = $"{activatingRecordMetaEntity.RenvarenName}_{item.NewSalesforceId}_{item.RenvarenId}";
								var lookupDesc = $"{activatedRecordMetaEntity.RenvarenName}_{activatedRecordSalesforceId}_{lookupReferenceValue.Id}_";
								Log("<EXCEPTION>Failed to update SalesforceId for local record " + lookupDesc + " after upload of activating record " + parentDesc + ".\n" + ex.ExceptionToString() + "</EXCEPTION>");
							}
						}
					}
				}
			}

			// One deletion call covers all re-pointed local IDs and is made only when at least one
			// lookup succeeded.
			if (deleteSyncLogRecordsFor != null) _service.TryDeleteSyncLogRecords(deleteSyncLogRecordsFor);

			return anySuccess;
		}

		/// <summary>
		/// Looks up records whose renvaren_origin_guid__c holds the items' RenvarenIds, running one
		/// parallel task per chunk and waiting for all of them. Example: chunkSize 200 and 450
		/// items give index / 200 groups 0, 1 and 2 holding 200, 200 and 50 items, so three tasks
		/// run.
		/// </summary>
		private void ProcessSimpleItems(SalesforceEntityMetadata sfMeta, ICollection<MappingItem> simpleItems, List<MappingItem> processedMappings)
		{

			var results = new List<MappingItem>(simpleItems.Count);

			// this mapping can get slower as number of records grows so we parallelize it (chunking just not to send too big filters to server)
			var chunkSize = SalesforceLimits.GetMaxNumberOfItemsInWhereQuery(sfMeta.RenvarenName);
			var chunks = simpleItems.Select((value, index) => new { value, index }).GroupBy(x => x.index / chunkSize)
				.Select(g => g.Select(x => x.value).ToArray()).ToArray();
			var tasks = new Task[chunks.Length];
			for (int i = 0; i < chunks.Length; i++)
			{
				var chunk = chunks[i];
				tasks[i] = Task.Run(() => FetchRecordSfIdsAndUpdateMapping(chunk, results, sfMeta));
			}

			// Each task catches its own exceptions, so WaitAll returns once all queries end and a
			// failed chunk is only logged.
			Task.WaitAll(tasks);
			// This includes items whose record was not found or whose chunk failed, so they also
			// leave the pending set after this pass.
			processedMappings.AddRange(simpleItems); // simple items always get processed in a single iteration
		}

		/// <summary>
		/// Maps each activating record's Salesforce ID to pairs of lookup field name and field
		/// value, read with one SOQL query. Example: for one ID x and lookup L the query is "SELECT
		/// Id,L FROM E WHERE Id='x'"; several IDs use Id IN ('a','b'). Returns null after logging
		/// on any exception; otherwise returns a map that may be partial.
		/// </summary>
		private Dictionary<string, KeyValuePair<string, string>[]> FetchActivatedRecordIdsMap(ICollection<string> activatingRecordSfIds, string[] activatedRecordLookupSfNames, string activatingEntitySfName)
		{
			var requestedCount = activatingRecordSfIds.Count;
			var idMap = new Dictionary<string, KeyValuePair<string, string>[]>(requestedCount);

			try
			{
				var whereCondition = (activatingRecordSfIds.Count == 1)
					? "Id='" + activatingRecordSfIds.First() + "'"
					: "Id IN ('" + string.Join("','", activatingRecordSfIds) + "')";

				var soql = "SELECT Id," + string.Join(",", activatedRecordLookupSfNames) + $" FROM {activatingEntitySfName} WHERE {whereCondition}";
				var result = ExecuteSoqlRestQuery(soql);

				// A missing or empty records array leaves the map empty, and the count check below
				// then logs a warning.
				if (result.GetValue<object[]>("records") is object[] records && records.Length > 0)
				{
					foreach (IDictionary<string, object> record in records)
					{
						var lookupsToQuery = new KeyValuePair<string, string>[activatedRecordLookupSfNames.Length];
						for (int i = 0; i < lookupsToQuery.Length; i++)
						{
							var lookupSfName = activatedRecordLookupSfNames[i];
							lookupsToQuery[i] = new KeyValuePair<string, string>(lookupSfName, record.GetValue<string>(lookupSfName)); // value of lookup to Salesforce ID of activated record
						}

						var sfIdOfActivatingRecord = record.GetValue<string>("Id");

						if (!string.IsNullOrEmpty(sfIdOfActivatingRecord)) // ignore in case of unexpected errors
						{
							idMap[sfIdOfActivatingRecord] = lookupsToQuery;
						}
					}
				}

				// Fewer entries than requested IDs means some records were not returned or had no
				// Id. Those items find no entry in ProcessComplexMappingItem and fail there.
				if (idMap.Count < activatingRecordSfIds.Count)
				{
					Log($"WARN: Query returned only {requestedCount - idMap.Count}/{requestedCount} activated record IDs for lookup(s) {activatingEntitySfName}.{string.Join(",", activatedRecordLookupSfNames)}.");
				}
			}
			catch (Exception ex)
			{
				var lookupsStr = string.Join(",", activatedRecordLookupSfNames);
				Log($"<EXCEPTION>Failed to download {requestedCount - idMap.Count}/{requestedCount} activated record IDs for lookup(s) {activatingEntitySfName}.{lookupsStr}\n" + "Exception:" + ex.ExceptionToString() + "</EXCEPTION>");
				return null;
			}

			return idMap;
		}

		/// <summary>
		/// Sends the SOQL as a GET to the organization's absolute REST query URL through the
		/// service and parses the response bytes as a JSON dictionary. Request errors propagate to
		/// the caller.
		/// </summary>
		private IDictionary<string, object> ExecuteSoqlRestQuery(string query)
		{
			var queryUrl = _service.SfOrganization.GetRestQueryUrl("66.0", query, SalesforceOrganization.QueryUrlType.Absolute);
			var request = _service.CreateRequestForRest(queryUrl, WebRequestMethods.Http.Get);
			var responseBytes = _service.ExecuteRequest(request);
			var jsonResponse = JsonFactory.ParseAsDictionary(responseBytes);
			return jsonResponse;
		}

		/// <summary>
		/// Runs on a worker task. It finds the Salesforce name of the renvaren_origin_guid__c
		/// property and queries records whose value is among the chunk's RenvarenIds. For each
		/// record with an Id and a parseable GUID, it creates an ID map pair for the matching chunk
		/// item. Any exception, including a missing property, is logged as a warning and swallowed,
		/// so one failing chunk does not stop the others.
		/// </summary>
		private void FetchRecordSfIdsAndUpdateMapping(MappingItem[] chunk, List<MappingItem> allResults, SalesforceEntityMetadata sfMetaEntity)
		{
			try
			{
				var renvarenOriginGuidPropertyName = sfMetaEntity.GetPropertyByRenvarenName("renvaren_origin_guid__c")?.SalesforceName;
				if (string.IsNullOrEmpty(renvarenOriginGuidPropertyName)) throw new InvalidOperationException($"Property 'renvaren_origin_guid__c' missing in entity {sfMetaEntity.SalesforceName}.");
				var soql = $"SELECT Id, {renvarenOriginGuidPropertyName} FROM {sfMetaEntity.SalesforceName} WHERE {renvarenOriginGuidPropertyName} IN ('{string.Join("','", chunk.Select(x => x.RenvarenId))}')";
				var result = ExecuteSoqlRestQuery(soql);
				if (result.GetValue<object[]>("records") is object[] records && records.Length > 0)
				{
					// query returns only records that exist, no need to check
					// records can also be duplicate - previously failed upserts may duplicate the record.

					var results = new List<MappingItem>(chunk.Length);
					foreach (IDictionary<string, object> record in records)
					{
						var renvarenIdStr = record.GetValue<string>(renvarenOriginGuidPropertyName);
						var id = record.GetValue<string>("Id");
						if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(renvarenIdStr) && Guid.TryParse(renvarenIdStr, out var renvarenId)) // ignore in case of unexpected errors
						{
							// Duplicate server records for one GUID match the same item, so
							// CreateMapPair runs once per record and the item is added to results
							// once per record.
							var mappingItem = chunk.FirstOrDefault(x => x.RenvarenId == renvarenId);
							if (mappingItem != null)
							{
								// update id mapping - that's the main part of N:M uploading and what we're doing here
								_service.IdMapper.CreateMapPair(renvarenId, id, sfMetaEntity.RenvarenName, false);
								results.Add(mappingItem);
							}
						}
					}
					if (results.Count > 0)
					{
						// allResults is shared by all chunk tasks, so adds to it are locked.
						lock (allResults) allResults.AddRange(results);
					}
				}
			}
			catch (Exception ex)
			{
				Log($"WARN: Failed to download and update up to {chunk.Length} mappings between Salesforce and Renvaren IDs: {ex.ExceptionToString()}.");
			}
		}

		/// <summary>
		/// UnionWith adds items to the set. MappingItem does not override equality, so the set
		/// compares instances by reference and two separate items with equal data are both kept.
		/// The lock is taken only when threadSafe is true.
		/// </summary>
		private void AddNewMappings(IEnumerable<MappingItem> items, bool threadSafe = false)
		{
			void AddItems() => _mappingItems.UnionWith(items);
			if (threadSafe)
				lock (_mappingItemsLock) AddItems();
			else AddItems();
		}

		/// <summary>
		/// ExceptWith removes the given instances by reference; items not in the set are ignored.
		/// </summary>
		private void RemoveExistingMappings(IEnumerable<MappingItem> items) => _mappingItems.ExceptWith(items);

		/// <summary>
		/// Immutable pending mapping. A simple item holds only an entity name and RenvarenId and is
		/// resolved through the origin GUID on the server. A complex item also holds the uploaded
		/// record's new Salesforce ID and the lookups whose local targets need re-pointing.
		/// </summary>
		private sealed class MappingItem
		{
			public static MappingItem CreateSimple(string sourceEntityName, Guid renvarenId) => new MappingItem(sourceEntityName, renvarenId);

			public static MappingItem CreateComplex(string sourceEntityName, Guid renvarenId, string newSalesforceId, KeyValuePair<string, IReference>[] lookupsToLocalRecord)
			{
				// The non-empty check keeps complex items distinct from simple ones, since
				// IsSimpleMapping depends only on the lookup count.
				if (lookupsToLocalRecord == null || lookupsToLocalRecord.Length == 0) throw new ArgumentException("Cannot create complex mapping item with no lookups to local records.");
				return new MappingItem(sourceEntityName, renvarenId, newSalesforceId, lookupsToLocalRecord);
			}

			public KeyValuePair<string, IReference>[] LookupsToLocalRecord { get; } = Array.Empty<KeyValuePair<string, IReference>>();

			private MappingItem(string sourceEntityName, Guid renvarenId, string newSalesforceId = null, KeyValuePair<string, IReference>[] lookupsToLocalRecord = null)
			{
				SourceEntityName = sourceEntityName;
				RenvarenId = renvarenId;
				NewSalesforceId = newSalesforceId;
				if (lookupsToLocalRecord != null) LookupsToLocalRecord = lookupsToLocalRecord;
			}

			public string SourceEntityName { get; }
			public Guid RenvarenId { get; }
			public string NewSalesforceId { get; }
			public bool IsSimpleMapping => LookupsToLocalRecord.Length == 0;

			/// <summary>
			/// The format is Name|RenvarenId|SfId| followed by key|value pairs. A simple item
			/// serializes as "task|&lt;guid&gt;||" with an empty Salesforce ID and an empty
			/// trailing field.
			/// </summary>
			public string Serialize() => $"{SourceEntityName}|{RenvarenId}|{NewSalesforceId}|"
				+ $"{string.Join(@"|", LookupsToLocalRecord.Select(x => x.Key + "|" + x.Value.ToText()))}";

			/// <summary>
			/// Splits on '|', reads fields 0 to 2 as name, RenvarenId and Salesforce ID, and reads
			/// lookup pairs from index 3. Example: "task|&lt;guid&gt;||" splits into four parts,
			/// giving (4 - 3) / 2 = 0 lookups and a simple item;
			/// "task|&lt;guid&gt;|&lt;sfid&gt;|prop|&lt;ref&gt;" has five parts and yields one
			/// lookup. A restored simple item gets an empty string rather than null as
			/// NewSalesforceId, and Guid.Parse throws on a malformed ID.
			/// </summary>
			public static MappingItem Deserialize(string serialized)
			{
				var parts = serialized.Split('|');
				var lookupsToLocalRecord = Array.Empty<KeyValuePair<string, IReference>>();
				if (parts.Length > 3)
				{
					var lookupCount = (parts.Length - 3) / 2;
					if (lookupCount > 0)
					{
						lookupsToLocalRecord = new KeyValuePair<string, IReference>[lookupCount];
						var resultIndex = 0;
						for (int i = 3; i < parts.Length; i += 2)
						{
							string lookupPropertyRenvarenName = parts[i];
							var lookupValue = Reference.ParseText(parts[i + 1]);
							lookupsToLocalRecord[resultIndex] = new KeyValuePair<string, IReference>(lookupPropertyRenvarenName, lookupValue);
							resultIndex++;
						}
					}
				}

				return new MappingItem(parts[0], Guid.Parse(parts[1]), parts[2], lookupsToLocalRecord);
			}
		}

		/// <summary>
		/// Stores pending items in a text file whose first line is the V1 header; each further line
		/// is one serialized item.
		/// </summary>
		class MappingItemRepository
		{
			private const string StorageFileName = "SalesforcePendingIdMappings.txt";
			private const string FileHeaderV1 = "V1";
			private readonly Action<string> _loggerDelegate;
			private readonly FileStorageWrapper _fileStorage;

			public MappingItemRepository(Action<string> loggerDelegate = null, FileStorageWrapper fileStorage = null)
			{
				_fileStorage = fileStorage ?? new FileStorageWrapper();
				_loggerDelegate = loggerDelegate ?? (s => { });
			}

			/// <summary>
			/// Returns an empty list when the file does not exist. A header other than V1,
			/// including the null read from an empty file, or any read or parse error, is rethrown
			/// wrapped in an Exception that names the file.
			/// </summary>
			public ICollection<MappingItem> Load()
			{
				var items = new List<MappingItem>();
				try
				{
					if (_fileStorage.FileExists(StorageFileName))
					{
						using (var stream = _fileStorage.OpenFile(StorageFileName, FileMode.Open))
						using (var reader = new StreamReader(stream))
						{
							var header = reader.ReadLine();
							if (header != FileHeaderV1)
							{
								throw new InvalidOperationException($"{StorageFileName} - unsupported file version: {header}");
							}

							while (!reader.EndOfStream)
							{
								var item = MappingItem.Deserialize(reader.ReadLine());
								items.Add(item);
							}
						}
					}

					return items;
				}
				catch (Exception ex)
				{
					throw new Exception($"Failed to load state from {StorageFileName}.", ex);
				}
			}

			/// <summary>
			/// Does nothing for a null or empty collection and leaves any existing file as it is.
			/// Otherwise FileMode.Create creates or truncates the file and it is rewritten in full.
			/// Only write errors are wrapped; errors opening the file propagate unwrapped.
			/// </summary>
			public void Save(ICollection<MappingItem> items)
			{
				if (items == null || items.Count == 0)
				{
					return;
				}

				_loggerDelegate?.Invoke($"Saving {items.Count} items in {StorageFileName}.");

				using (var stream = _fileStorage.OpenFile(StorageFileName, FileMode.Create))
				using (var writer = new StreamWriter(stream))
				{
					try
					{
						writer.WriteLine(FileHeaderV1);
						foreach (var item in items)
						{
							var serialized = item.Serialize();
							writer.WriteLine(serialized);
						}
					}
					catch (Exception ex)
					{
						throw new Exception($"Failed to save state to {StorageFileName}.", ex);
					}
				}
			}

			/// <summary>
			/// Deletes the storage file through the configured delegate.
			/// </summary>
			public void Clear() => _fileStorage.DeleteFile(StorageFileName);

			/// <summary>
			/// Holds the file operations as delegates so storage can be replaced. The default
			/// constructor takes them from Configuration.Instance.
			/// </summary>
			public class FileStorageWrapper
			{
				public readonly Func<string, bool> FileExists;
				public readonly Func<string, FileMode, Stream> OpenFile;
				public readonly Action<string> DeleteFile;

				public FileStorageWrapper()
				{
					var config = Configuration.Instance;
					this.FileExists = config.FileExists;
					this.OpenFile = config.OpenFile;
					this.DeleteFile = config.DeleteFile;
				}

				public FileStorageWrapper(Func<string, bool> fileExists, Func<string, FileMode, Stream> openFile, Action<string> deleteFile)
				{
					this.FileExists = fileExists;
					this.OpenFile = openFile;
					this.DeleteFile = deleteFile;
				}
			}
		}
	}
}
