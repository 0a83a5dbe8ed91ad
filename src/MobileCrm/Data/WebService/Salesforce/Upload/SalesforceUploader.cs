/*
 * Uploads a list of requests. Runs of non-Salesforce requests go to the service context's
 * multiple-request executor, and runs of Salesforce requests go through an upload strategy that
 * splits, builds, executes and post-processes batches. Results are yielded lazily in request
 * order, one run and one batch at a time. After each batch, delayed create uploads get a follow-up
 * step: one query per Salesforce entity reads back lookup IDs of the new records, maps them onto
 * the local records those lookups point at, commits the ID map and deletes the matching sync log
 * records. All network access and ID mapping go through the IServiceContext passed in.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data.WebService.Xrm;

namespace MobileCrm.Data.WebService.Salesforce.Upload
{
	internal class SalesforceUploader
	{
		public sealed class Configuration
		{
			public bool ForceLegacyBatchApi { get; }

			public Configuration(bool forceLegacyBatchApi)
			{
				ForceLegacyBatchApi = forceLegacyBatchApi;
			}
		}

		internal IServiceContext Service { get; }
		private Configuration Config { get; }

		private void Log(string message)
		{
			// Sends the message with a null second argument, and does nothing when the context has
			// no log delegate.
			Service.LogDelegate?.Invoke(message, null);
		}

		public SalesforceUploader(IServiceContext service, Configuration configuration)
		{
			Service = service;
			Config = configuration;
			BatchStrategy = new BatchApiStrategy(service);
			// One shared strategy per action, looked up by UploadAction in GetCollectionsStrategy;
			// the composite strategy depends on all three being present.
			CollectionStrategies = new[]
			{
				new CollectionsApiStrategy(service, "Create"),
				new CollectionsApiStrategy(service, "Update"),
				new CollectionsApiStrategy(service, "Delete")
			};
		}

		/// <summary>
		/// Everything the uploader needs from its host: organization URLs, the ID mapper, logging,
		/// REST request creation and execution, the non-Salesforce request executor and sync log
		/// cleanup.
		/// </summary>
		public interface IServiceContext
		{
			SalesforceOrganization SfOrganization { get; }

			IdMapper IdMapper { get; }

			Action<string, string> LogDelegate { get; }

			HttpWebRequestSync CreateRequestForRest(string url, string method, Func<string> requestBodyBuilder);

			string ExecuteRequest(HttpWebRequestSync request);

			IEnumerable ExecuteMultipleXrmRequests(List<object> requests);

			void TryDeleteSyncLogRecords(IEnumerable<Guid> recordIds);
		}

		/// <summary>
		/// Lazy iterator: nothing is sent until the result is enumerated. Every request must be an
		/// XrmEntity, or the casts below throw.
		/// </summary>
		public IEnumerable ExecuteMultiple(IList<object> requests)
		{
			if (requests == null) yield break;

			if (requests.Count == 0) yield break;

			// A request counts as non-Salesforce when its Meta is null or IsSalesforce is not
			// true.
			var nonSalesforceRequests = requests.Where(r => ((XrmEntity)r).Meta?.IsSalesforce != true).ToList();

			if (nonSalesforceRequests.Count > 0)
			{
				// For a mixed list, each maximal run of same-kind requests is passed back into
				// this method, so every recursive call sees a single kind and takes one of the two
				// direct paths.
				if (nonSalesforceRequests.Count != requests.Count)
				{
					int prevNoSfIndex = -1;
					for (int i = 0; i < requests.Count; i++)
					{
						var isNonSfRequest = ((XrmEntity)requests[i]).Meta?.IsSalesforce != true;

						// The last request has no successor, so the final run is always flushed.
						var nextReq = (XrmEntity?)(i != requests.Count - 1 ? requests[i + 1] : null);
						if (nextReq != null)
						{
							var isNextReqNonSf = nextReq.Meta?.IsSalesforce != true;
							if (isNextReqNonSf == isNonSfRequest)
							{
								continue;
							}
						}

						// The run spans the indices after the previous cut up to i. For example,
						// with [X, X, S, S, X] (X non-Salesforce), the cuts at i=1, 3 and 4 give
						// the runs [X,X], [S,S] and [X].
						var partialList = requests.Skip(prevNoSfIndex + 1).Take(i - prevNoSfIndex).ToArray();

						foreach (var result in ExecuteMultiple(partialList))
						{
							yield return result;
						}
						prevNoSfIndex = i;
					}
				}
				else
				{
					foreach (var result in Service.ExecuteMultipleXrmRequests(nonSalesforceRequests))
					{
						yield return result;
					}
				}

				// Every non-Salesforce request has been handled by one of the branches above, so
				// the Salesforce path below never sees a mixed list.
				yield break;
			}

			var strategy = ChooseUploadStrategy(requests);

			var batches = strategy.SplitToBatches(requests);

			foreach (var batch in batches)
			{
				var uploadJob = strategy.BuildUploadJobs(batch);

				IList<object> apiResults = null;
				// When no item built successfully, nothing is sent and ProcessUploadJobResults
				// receives null results.
				if (uploadJob.HasPendingUploads)
				{
					apiResults = strategy.ExecuteUploadJob(uploadJob);
				}

				var uploadResults = strategy.ProcessUploadJobResults(apiResults, uploadJob);
				foreach (var uploadResult in uploadResults)
				{
					yield return uploadResult;
				}

				// Delayed items are yielded after the batch's regular results, once their lookups
				// to local records have been resolved.
				var delayedUploads = uploadJob.GetDelayedUploads();
				if (delayedUploads.Count > 0)
				{
					ProcessLookupsToActivatedRecords(delayedUploads);

					foreach (var uploadItem in delayedUploads)
					{
						yield return uploadItem.ExecuteResult;
					}
				}
			}
		}

		private CollectionsApiStrategy[] CollectionStrategies { get; }
		private BatchApiStrategy BatchStrategy { get; }

		private CollectionsApiStrategy GetCollectionsStrategy(string? action)
		{
			// First throws when no strategy has that action, so only Create, Update and Delete are
			// accepted.
			return CollectionStrategies.First(s => s.UploadAction == action);
		}

		private IUploadStrategy ChooseUploadStrategy(IList<object> requests)
		{
			// Using legacy Batch API also forced by this capability.
			if (Config.ForceLegacyBatchApi)
			{
				return BatchStrategy;
			}

			// Composite strategy is used for more than 200 requests or when the requests mix several actions.
			if (requests.Count > 200 || HasMoreActions(requests))
			{
				// The composite strategy resolves a per-action strategy through
				// GetCollectionsStrategy.
				return new CompositeCollectionsApiStrategy(Service, GetCollectionsStrategy);
			}

			// Requests are known here to share one action (or the list has a single request), so
			// the first request's action stands for all of them.
			var xrmRequest = (XrmEntity)requests[0];
			return new CollectionsApiStrategy(Service, xrmRequest.Action);
		}

		/// <summary>
		/// Returns true as soon as two requests have different actions. A null action at the start
		/// is replaced by the next request's action, so [null, Create, Update] returns true at the
		/// Update.
		/// </summary>
		private static bool HasMoreActions(ICollection<object> requests)
		{
			if (requests.Count < 2)
				return false;

			string? action = null;

			foreach (var request in requests.Cast<XrmEntity>())
			{
				if (action == null)
				{
					action = request.Action;
					continue;
				}

				if (action != request.Action)
					return true;

				action = request.Action;
			}

			return false;
		}

		private void ProcessLookupsToActivatedRecords(IEnumerable<UploadItem> delayedUploads)
		{
			// Only delayed creates that received a new Salesforce ID are handled, grouped by
			// entity metadata so each group needs a single query.
			var seqUploadsByActivatingEntity = delayedUploads.Where(x => x.IsCreate() && !string.IsNullOrEmpty(x.NewSalesforceId)).GroupBy(dr => dr.SfMetaEntity);

			foreach (var sfUploadBatch in seqUploadsByActivatingEntity)
			{
				var sfMeta = sfUploadBatch.Key;

				// Collects the Salesforce names of all lookup fields in the group that point at
				// kept local records. The property lookup is assumed to succeed for each such
				// field.
				var uniqueLookupFields = sfUploadBatch
					.SelectMany(x => GetLookupsToLocalRecordForUpdate(x.SourceEntity, x.RenvarenId))
					.Select(l => sfMeta!.GetPropertyByRenvarenName(l.Key)!.SalesforceName)
					.Distinct()
					.ToArray();

				var newRecordIds = sfUploadBatch.Select(x => x.NewSalesforceId).ToArray();

				// The shared map is passed on, so the per-record handler does not issue its own
				// query.
				var idMap = FetchActivatedRecordIdsMap(newRecordIds, uniqueLookupFields, sfMeta.SalesforceName);
				foreach (var uploadItem in sfUploadBatch)
				{
					OnAfterCreateRecordWithLookupsToLocalRecords(uploadItem.RenvarenId, uploadItem.NewSalesforceId, uploadItem.SourceEntity, idMap);
				}
			}
		}

		/// <summary>
		/// Yields the lookup fields of serverEntity that hold a reference, are marked as keeping a
		/// local record, and whose activating record is activatingRecordId.
		/// </summary>
		internal static IEnumerable<KeyValuePair<string, IReference>> GetLookupsToLocalRecordForUpdate(XrmEntity serverEntity, Guid activatingRecordId)
		{
			if (serverEntity.LookupsToLocalRecords == null) yield break;

			foreach (var renvarenFieldNameDefPair in serverEntity.LookupsToLocalRecords)
			{
				var renvarenFieldName = renvarenFieldNameDefPair.Key;
				var statusInfo = renvarenFieldNameDefPair.Value;

				var activatedRecord = serverEntity.TryGetValue<IReference>(renvarenFieldName);
				var activatingRecord = StatusInfo.TryGetActivatingRecord(statusInfo);
				var keepLocalRecord = StatusInfo.TryGetLocalRecordKind(statusInfo) == StatusInfo.KeptLocalRecord;
				if (activatedRecord != null && keepLocalRecord && activatingRecord != null && activatingRecord.Id == activatingRecordId)
				{
					yield return new KeyValuePair<string, IReference>(renvarenFieldName, activatedRecord);
				}
			}
		}

		/// <summary>
		/// Sets value of salesforce ID field of record that got created in Salesforce CRM
		/// </summary>
		private void OnAfterCreateRecordWithLookupsToLocalRecords(Guid activatingRecordId, string activatingRecordSfId, XrmEntity serverEntity, Dictionary<string, KeyValuePair<string, string>[]>? idMap = null)
		{
			// Set ID of salesforce record for dependent entities, if needed.
			var additionalLookupsToUpdate = GetLookupsToLocalRecordForUpdate(serverEntity, activatingRecordId).ToArray();
			if (additionalLookupsToUpdate.Length == 0)
			{
				return;
			}

			List<Guid>? completedLookupSyncLogRecords = null;

			// Each lookup is handled on its own: missing metadata skips it, and a failure is
			// logged without stopping the remaining lookups.
			foreach (var renvarenFieldNameDefPair2 in additionalLookupsToUpdate)
			{
				string lookupFieldRenvarenName = renvarenFieldNameDefPair2.Key;
				var activatedRecord = renvarenFieldNameDefPair2.Value;

				var activatedEntityMeta = SalesforceMetadata.GetEntityByRenvarenName(activatedRecord.EntityName);
				if (activatedEntityMeta == null)
					continue;

				var sourceEntityMeta = SalesforceMetadata.GetEntityByRenvarenName(serverEntity.LogicalName);
				if (sourceEntityMeta == null)
					continue;

				var lookupFieldMeta = sourceEntityMeta.GetPropertyByRenvarenName(lookupFieldRenvarenName);
				if (lookupFieldMeta == null)
					continue;

				string? activatedRecordSfId = null;

				try
				{
					string lookupFieldSfName = lookupFieldMeta.SalesforceName;

					// Query the response for Id of activated record in case it was not returned because service compiled the resulting entity by combining uploaded entity and the SOURCE entity (which does not contain the ID yet)
					idMap ??= FetchActivatedRecordIdsMap(new[] { activatingRecordSfId }, new[] { lookupFieldSfName }, sourceEntityMeta.SalesforceName);

					// A record or field missing from the map leaves activatedRecordSfId null,
					// which raises the exception below and sends this lookup to the log.
					if (idMap.TryGetValue(activatingRecordSfId, out var lookups))
					{
						activatedRecordSfId = lookups.FirstOrDefault(x => x.Key == lookupFieldSfName).Value;
					}

					if (string.IsNullOrEmpty(activatedRecordSfId))
					{
						throw new ArgumentException("The SalesforceId not found.");
					}

					// Maps the local record to the Salesforce ID read from the created record and
					// commits it immediately, so later lookups in this loop already see it.
					Service.IdMapper.CreateMapPair(activatedRecord.Id, activatedRecordSfId!, activatedEntityMeta.RenvarenName, true);
					Service.IdMapper.Commit();

					completedLookupSyncLogRecords ??= new List<Guid>();
					completedLookupSyncLogRecords.Add(activatedRecord.Id);
				}
				catch (Exception e)
				{
					var activatingRecordsDebugInfo = $"{sourceEntityMeta.RenvarenName}_{activatingRecordSfId}_{activatingRecordId}";
					var activatedRecordDebugInfo = $"{activatedEntityMeta.RenvarenName}_{activatedRecordSfId}_{activatedRecord.Id}_";
					Log($"<EXCEPTION> Failed to update SalesforceId for local record {activatedRecordDebugInfo} after upload of activating record {activatingRecordsDebugInfo}. Any locally created records related to local record will not be synced.\n{e.ExceptionToString()}</EXCEPTION>");
				}
			}

			// Sync log records are deleted only for lookups whose ID mapping was committed.
			if (completedLookupSyncLogRecords != null)
			{
				Service.TryDeleteSyncLogRecords(completedLookupSyncLogRecords);
			}
		}

		/// <summary>
		/// Gets map of activating records' IDs to lookups pointing to the activated entity
		/// </summary>
		private Dictionary<string, KeyValuePair<string, string>[]> FetchActivatedRecordIdsMap(ICollection<string> activatingRecordSfIds, string[] activatedRecordLookupSfNames, string activatingEntitySfName)
		{
			var recordCount = activatingRecordSfIds.Count;
			var idMap = new Dictionary<string, KeyValuePair<string, string>[]>(recordCount);
			try
			{
				// One ID gives Id='a1'; several give Id IN ('a1','b2'). Each ID is escaped before
				// it is quoted.
				string whereClause = activatingRecordSfIds.Count == 1 ? "Id='" + EscapeSoqlLiteral(activatingRecordSfIds.First()) + "'" : "Id IN ('" + string.Join("','", activatingRecordSfIds.Select(EscapeSoqlLiteral)) + "')";
				// For example, lookups [Parent__c] on entity Account give SELECT Id,Parent__c FROM
				// Account WHERE Id IN ('a1','b2').
				string query = "SELECT " + "Id," + string.Join(",", activatedRecordLookupSfNames) + " FROM " + activatingEntitySfName + " WHERE " + whereClause;
				var queryResult = ExecuteSoqlRestQuery(query);
				var entityRecords = queryResult.GetValue<object[]>("records");
				if (entityRecords != null && entityRecords.Length != 0)
				{
					foreach (var entityRecord in entityRecords.Cast<IDictionary<string, object>>())
					{
						var lookups = new KeyValuePair<string, string>[activatedRecordLookupSfNames.Length];

						for (int i = 0; i < lookups.Length; i++)
						{
							string lookupFieldName = activatedRecordLookupSfNames[i];
							lookups[i] = new KeyValuePair<string, string>(lookupFieldName, entityRecord.GetValue<string>(lookupFieldName));
						}

						// Records without an Id are left out of the map, and the count check below
						// reports them.
						string recordId = entityRecord.GetValue<string>("Id");
						if (!string.IsNullOrEmpty(recordId))
						{
							idMap[recordId] = lookups;
						}
					}
				}

				if (idMap.Count < activatingRecordSfIds.Count)
				{
					Log($"<WARNING>Query returned only {idMap.Count}/{recordCount} activated record IDs for lookup(s) {activatingEntitySfName}.{string.Join(",", activatedRecordLookupSfNames)}.</WARNING>");
				}
			}
			catch (Exception e)
			{
				Log($"<EXCEPTION>Failed to download {recordCount - idMap.Count}/{recordCount} activated record IDs for lookup(s) {activatingEntitySfName}.{string.Join(",", activatedRecordLookupSfNames)}\n" + "Exception:" + e.ExceptionToString() + "</EXCEPTION>");
			}

			return idMap;
		}

		private static string EscapeSoqlLiteral(string value)
		{
			// Backslashes are doubled before quotes are escaped, so the backslash added for a
			// quote is not doubled again. For example, a'b becomes a\'b. A null value returns
			// null.
			return value?.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		private IDictionary<string, object> ExecuteSoqlRestQuery(string query)
		{
			// Builds a GET request with no body and parses the JSON response; callers read its
			// "records" array.
			string url = Service.SfOrganization.GetRestQueryUrl("52.0", query, false);
			var request = Service.CreateRequestForRest(url, "GET", null);
			string response = Service.ExecuteRequest(request);
			return JsonFactory.ParseAsDictionary(response);
		}
	}
}
