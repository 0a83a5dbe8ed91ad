using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Offline;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using System.Threading.Tasks;
using Renvaren.Data;

#if XAMARIN
#pragma warning disable 108
#endif

namespace MobileCrm.UI.Salesforce.Chatter
{
	internal class SalesforceChatterService
	{
		internal bool IsOnline { get; set; }
		private Reference currentUser;

		private readonly List<IOnlineRequest> runningRequests;

		private DynamicEntity parentEntity;

		public SalesforceChatterService()
		{
			runningRequests = new List<IOnlineRequest>();
		}

		public void Load(DynamicEntity parentEntity, bool online)
		{
			IsOnline = online;
			this.parentEntity = parentEntity;
			currentUser = new Reference(Configuration.Instance.Settings.SystemUserId, "sf_user", Configuration.Instance.Settings.SystemUserName);
		}

		public void Clear()
		{
			foreach (var request in runningRequests)
				request.Dispose();
			runningRequests.Clear();
		}

		internal void FetchFeedItems(int page, int pageSize, List<object> types, Action<string> successCallback, Action<string> failureCallback)
		{
			var fetch = new Fetch("sf_feeditem");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("parentid", parentEntity.Id);
			if (types != null && types.Count > 0)
				fetch.Entity.Filter.In("type", types);
			fetch.Entity.OrderBy("createdon", true);
			ExecuteFetch(fetch, page, pageSize, result => successCallback(result != null ? DynamicEntityJsonSerializer.SerializeEntityQuery(result, "JSON", false) : null), failureCallback, true, IsOnline);
		}

		internal void FetchEntity(string entityName, IDictionary<string, object> filters, Action<string> successCallback, Action<string> failureCallback)
		{
			var fetch = new Fetch(entityName);
			fetch.Entity.AddAttributes();
			if (filters != null)
				foreach (var filter in filters)
					fetch.Entity.Filter.Where(filter.Key, filter.Value);
			if (!IsOnline)
				ExecuteFetch(fetch, 1, 1, entities => ExecuteSuccessCallback(entities, successCallback), failureCallback, false, false);
			else
				ExecuteFetch(fetch, 1, 1, offlineResult =>
				{
					if (offlineResult != null && offlineResult.Count > 0) {
						ExecuteSuccessCallback(offlineResult, successCallback);
					}
					else {
						ExecuteFetch(fetch, 1, 1, onlineResult => ExecuteSuccessCallback(onlineResult, successCallback), failureCallback, false, true);
					}
				}, failureCallback, false, false);
		}

		private void ExecuteSuccessCallback(List<DynamicEntity> entities, Action<string> successCallback)
		{
			if (entities != null && entities.Count > 0)
				LoadBinaryContent(entities);
			successCallback(entities != null ? DynamicEntityJsonSerializer.SerializeEntityQuery(entities, "JSON", false) : null);
		}

		private void LoadBinaryContent(IEnumerable<DynamicEntity> entities)
		{
			foreach (var entity in entities)
			{
				string bin = entity.Meta.BinaryContentProperty();
				if (!string.IsNullOrEmpty(bin))
				{
					string value = entity.TryGetValue<string>(bin);
					if (string.IsNullOrEmpty(value) || value == "UkVTQ082NA==")
					{
						string contents = entity.LoadBinaryContent();
						if (!string.IsNullOrEmpty(contents))
							entity.TrySetValue(bin, contents);
					}
				}
			}
		}

		private void ExecuteFetch(Fetch fetch, int page, int pageSize, Action<List<DynamicEntity>> successCallback, Action<string> failureCallback, bool fetchPending, bool isOnline)
		{
			var retVal = new List<DynamicEntity>();
			if (fetchPending & isOnline)
			{
				List<DynamicEntity> pendingResults = FetchPendingRecords(fetch);
				retVal.AddRange(pendingResults);
			}

			var loadRequest = new LoadWithOfflineCacheRequest
			{
				IsOnline = isOnline,
				Fetch = fetch,
				Page = page,
				PageSize = pageSize,
				Repository = new DynamicRepository(fetch, typeof (DynamicEntity))
			};

			loadRequest.Callback = ctx =>
			{
				LoadWithOfflineCacheRequest request = (LoadWithOfflineCacheRequest)ctx;
				runningRequests.Remove(request);

				if (request.Exception != null)
				{
					failureCallback(request.Exception.Message);
					return;
				}

				if (request.Result != null && request.Result.Count > 0)
				{
					retVal.AddRange(request.Result);
				}
				successCallback(retVal);
			};
			
			runningRequests.Add(loadRequest);
			loadRequest.Execute();
		}

		internal bool HasPengingRecords()
		{
			Guid parentId = parentEntity.Id;
			var database = Database.Instance;
			string feedItemByParentSql = "SELECT id FROM sf_feeditem WHERE parentid=?";
			if (database.ExecuteSingleScalar("SELECT 1 FROM rs_changelog WHERE id IN (" + feedItemByParentSql + ")", parentId) != null)
				return true;
			string commentByParentSql = "SELECT id FROM sf_feedcomment WHERE feeditemid IN (" + feedItemByParentSql + ")";
			if (database.ExecuteSingleScalar("SELECT 1 FROM rs_changelog WHERE id IN (" + commentByParentSql + ")", parentId) != null)
				return true;
			string likeByParentSql = "SELECT id FROM sf_feedlike WHERE feeditemid IN (" + feedItemByParentSql + ")";
			if (database.ExecuteSingleScalar("SELECT 1 FROM rs_changelog WHERE id IN (" + likeByParentSql + ")", parentId) != null)
				return true;
			string attachByParentSql = "SELECT id FROM sf_feedattachment WHERE feedentityid IN (" + feedItemByParentSql + ")";
			return database.ExecuteSingleScalar("SELECT 1 FROM rs_changelog WHERE id IN (" + attachByParentSql + ")", parentId) != null;
		}

		internal async Task PostPendingRecords()
		{
			// Post in sequence: FEEDITEM, FEEDITEM_COMMENT, FEEDITEM_LIKE, FEEDITEM_ATTACHMENT
			var fetch = new Fetch("sf_feeditem");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("parentid", parentEntity.Id);
			List<DynamicEntity> feedItems = FetchOfflineRecords(fetch);
			List<DynamicEntity> newFeedItems = feedItems.Where(item => { object value; return item.TryGetValue("id2", out value) && value == null; }).ToList();
			
			if (newFeedItems.Count > 0)
			{
				var saveFeedItemsReq = new SaveWithOfflineCacheRequest(newFeedItems, true);
				await saveFeedItemsReq.Execute(true);
				if (saveFeedItemsReq.Exception != null) throw saveFeedItemsReq.Exception;
			}
			
			fetch = new Fetch("sf_feedcomment");
			fetch.Entity.AddAttributes();
			IEnumerable<Guid> feedItemids = feedItems.Select(item => item.Id);
			fetch.Entity.Filter.In("feeditemid", feedItemids);
			List<DynamicEntity> pendingComments = FetchPendingRecords(fetch);
			if (pendingComments.Count > 0)
			{
				var relatedids = pendingComments.Select(comment => comment.TryGetValue<Reference>("relatedrecordid")).Where(attachRef => attachRef != null).Select(attachRef => attachRef.Id).ToList();
				if (relatedids.Count > 0)
				{
					//Save attachments in chatter comments.
					SaveWithOfflineCacheRequest saveFilesReq = CreateSavePendingFilesRequest(relatedids);
					if (saveFilesReq != null)
					{
						await saveFilesReq.Execute(true);
						if (saveFilesReq.Exception != null) throw saveFilesReq.Exception;
					}
				}

				//Save chatter comments.
				var saveFeedItemsReq = new SaveWithOfflineCacheRequest(pendingComments, true);
				await saveFeedItemsReq.Execute(true);
				if (saveFeedItemsReq.Exception != null) throw saveFeedItemsReq.Exception;
			}

			fetch = new Fetch("sf_feedlike");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.In("feeditemid", feedItemids);
			List<DynamicEntity> pendingLikes = FetchPendingRecords(fetch);
			if (pendingLikes.Count > 0)
			{
				//Save chatter likes.
				var saveFeedItemsReq = new SaveWithOfflineCacheRequest(pendingLikes, true);
				await saveFeedItemsReq.Execute(true);
				if (saveFeedItemsReq.Exception != null) throw saveFeedItemsReq.Exception;
			}

			fetch = new Fetch("sf_feedattachment");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.In("feedentityid", feedItemids);
			List<DynamicEntity> feedAttachments = FetchPendingRecords(fetch);
			if (feedAttachments?.Count > 0)
			{
				var refRecords = feedAttachments.Select(attachment => attachment.TryGetValue<Reference>("recordid")).Where(attachRef => attachRef != null).Select(attachRef => attachRef.Id).ToList();
				if (refRecords?.Count > 0)
				{
					//Save attachments in chatter file attachments.
					SaveWithOfflineCacheRequest saveFilesReq = CreateSavePendingFilesRequest(refRecords);
					if (saveFilesReq != null)
					{
						await saveFilesReq.Execute(true);
						if (saveFilesReq.Exception != null) throw saveFilesReq.Exception;
					}
				}
				
				//Save chatter attachments.
				var saveFeedItemsReq = new SaveWithOfflineCacheRequest(feedAttachments, true);
				await saveFeedItemsReq.Execute(true);
				if (saveFeedItemsReq.Exception != null) throw saveFeedItemsReq.Exception;
			}
		}

		private SaveWithOfflineCacheRequest CreateSavePendingFilesRequest(IEnumerable<Guid> fileIds)
		{
			Fetch fetch = new Fetch("sf_contentversion");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.In("id", fileIds);
			List<DynamicEntity> pendingResults = FetchPendingRecords(fetch);
			if (pendingResults.Count > 0)
			{
				LoadBinaryContent(pendingResults);
				return new SaveWithOfflineCacheRequest(pendingResults, true);
			}
			return null;
		}

		private List<DynamicEntity> FetchPendingRecords(Fetch fetch)
		{
			var fetchClone = fetch.Clone();
			var condition = new Condition {Attribute = "id2", Operator = "null"};
			fetchClone.Entity.Filter.AddCondition(condition);

			return FetchOfflineRecords(fetchClone);
		}

		private List<DynamicEntity> FetchOfflineRecords(Fetch fetch)
		{
			var loadRequest = new LoadRequest
			{
				IsOnline = false,
				Fetch = fetch,
				Repository = new DynamicRepository(fetch, typeof (DynamicEntity))
			};

			using (var database = new DatabaseService())
				loadRequest.Execute(database);
			return loadRequest.Result;
		}

		internal async Task<DynamicEntity> SaveEntity(DynamicEntity newEntity)
		{
			if (newEntity.EntityName == "sf_feeditem")
				newEntity.TrySetValue("parentid", parentEntity);
			newEntity.TrySetValue("createdbyid", currentUser);
			newEntity.TrySetValue("lastmodifiedbyid", currentUser);
			var utcNow = DateTime.Now;
			newEntity.TrySetValue("createdon", utcNow);
			newEntity.TrySetValue("modifiedon", utcNow);
			var req = new SaveWithOfflineCacheRequest(new []{newEntity}, IsOnline);
			await req.Execute(false);
			if (req.Exception != null)
				throw req.Exception;

			return newEntity;
		}
	}
}
