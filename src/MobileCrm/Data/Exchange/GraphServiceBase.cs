using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models.ODataErrors;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Logging.Usage;
using Renvaren.Data;

namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// Syncs one kind of Graph item (contacts, events) of every local folder of FolderClass into Meta's table,
	/// page by page with delta queries; the folder's sync state holds the delta link of the next run.
	/// </summary>
	abstract class GraphServiceBase<T> where T : Microsoft.Graph.Models.Entity
	{
		protected GraphApiSyncContext m_context;
		readonly int m_pageSize;

		protected GraphServiceBase(GraphApiSyncContext context, int pageSize)
		{
			m_context = context;
			m_pageSize = pageSize;
		}

		protected string SyncTitle;
		protected MetaEntity Meta;
		protected string FolderClass;

		/// <summary>One page of a delta query: the changes, the link of the next page (or of the next run) and whether more pages follow.</summary>
		public class DeltaPageResult<TItem> where TItem : Microsoft.Graph.Models.Entity
		{
			public List<GraphItemChange<TItem>> Changes { get; set; }
			public string DeltaLink { get; set; }
			public bool HasMorePages { get; set; }
		}

		protected abstract Task<DeltaPageResult<T>> FetchPageAsync(GraphServiceClient client, Integration.Folder folder, string deltaLink, int pageSize);

		protected abstract void CopyFields(DynamicEntity entity, T record);

		private string _getEntityIdSql;
		protected string GetEntityIdSql
		{
			get { return _getEntityIdSql ?? (_getEntityIdSql = "SELECT [" + Meta.PrimaryKeyName + "] FROM [" + Meta.Name + "] WHERE [renvaren_externalid] = ? COLLATE BINARY"); }
		}

		/// <summary>
		/// For each local folder of FolderClass, drops its items when item sync is off, otherwise applies the
		/// delta pages; an expired delta link (HTTP 410) restarts that folder from a full sync. Cleanup runs last.
		/// </summary>
		protected void SyncInternal()
		{
			m_context.SetTitle(SyncTitle);
			UsageLogger.LogFeature("GraphSync", Meta != null ? Meta.Name : null);
			var database = m_context.Database;
			var repository = DynamicRepository.GetInstance(Meta);
			foreach (var folder in GraphFolderService.LoadFolders(database, m_context.SourceId, f => f.Class == FolderClass))
			{
				if (!folder.InheritedSyncType.HasFlag(SyncType.Items))
				{
					using (var t = database.BeginTransaction())
					{
						database.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", null, folder.FolderId);
						GraphFolderService.DeleteItems(database, repository.MetaEntity, folder);
						t.Commit();
					}
					continue;
				}

				DeltaPageResult<T> page;
				do
				{
					m_context.CheckAbort();
					try
					{
						page = FetchPageAsync(m_context.Client, folder, folder.SyncState, m_pageSize).GetAwaiter().GetResult();
					}
					catch (ODataError ex) when (ex.ResponseStatusCode == 410 && folder.SyncState != null)
					{
						folder.SyncState = null;
						page = FetchPageAsync(m_context.Client, folder, null, m_pageSize).GetAwaiter().GetResult();
					}
					ProcessItems(database, repository, folder.FolderId, page.Changes, folder, page.DeltaLink);
				}
				while (page.HasMorePages);
			}

			Cleanup(database);
		}

		/// <summary>
		/// Applies a page of changes in one transaction and links the items to the folder; with a folder, its
		/// sync state becomes syncState afterwards.
		/// </summary>
		protected void ProcessItems(IDatabase database, DynamicRepository repository, Guid folderId, IList<GraphItemChange<T>> changes, Integration.Folder folder, string syncState)
		{
			using (var t = database.BeginTransaction())
			{
				foreach (var change in changes)
				{
					if (change.ChangeType == GraphChangeType.Delete)
					{
						Delete(repository, database, change.Id);
						continue;
					}
					var entityId = CreateOrUpdate(repository, database, change.Item);
					if (entityId != null)
					{
						CreateFolderItemAssociation(database, folderId, Meta.Name, (Guid)entityId);
						m_context.Received();
					}
				}
				if (folder != null && folder.SyncState != syncState)
				{
					folder.SyncState = syncState;
					database.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", folder.SyncState, folder.FolderId);
				}
				t.Commit();
			}
		}

		protected void CreateFolderItemAssociation(IDatabase database, Guid folderId, string entityName, Guid entityId)
		{
			if (database.ExecuteSingleScalar("SELECT 1 FROM [renvaren_folderitem] WHERE [renvaren_entityname] = ? AND [renvaren_folderid] = ? AND [renvaren_itemid] = ? LIMIT 1", entityName, folderId, entityId) == null)
			{
				database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folderitem] ([renvaren_folderitemid], [renvaren_entityname], [renvaren_folderid], [renvaren_itemid]) VALUES (?, ?, ?, ?)",
					Guid.NewGuid(), entityName, folderId, entityId);
			}
		}

		/// <summary>Unlinks the local entity of the Graph id from every folder (the entity itself stays, as with Exchange).</summary>
		protected virtual void Delete(DynamicRepository repository, IDatabase database, string uniqueId)
		{
			var entityId = database.ExecuteScalar(GetEntityIdSql, uniqueId);
			if (entityId != null)
			{
				database.ExecuteSingleNonQuery("DELETE FROM [renvaren_folderitem] WHERE [renvaren_itemid] = ?", entityId);
				m_context.Received();
			}
		}

		/// <summary>Returns the local id, or null when a new item is already synchronized by the server.</summary>
		protected virtual object CreateOrUpdate(DynamicRepository repository, IDatabase database, T record)
		{
			var entityId = database.ExecuteScalar(GetEntityIdSql, record.Id);
			if (entityId == null)
			{
				if (!IsSynchronizedByServer(database, record))
					entityId = CreateEntity(repository, record);
			}
			else
				UpdateEntity(repository, (Guid)entityId, record);
			return entityId;
		}

		protected Guid CreateEntity(DynamicRepository repository, T record)
		{
			var entity = repository.CreateNewInstance();
			CopyFields(entity, record);
			entity.TrySetValue("renvaren_externalid", record.Id);
			entity.TrySetValue("renvaren_source", Source.Exchange);
			entity.TrySetValue("renvaren_islocal", true);
			entity.IsTracked = false;
			EmailService.SaveEntity(m_context.Database, entity);
			return entity.Id;
		}

		void UpdateEntity(DynamicRepository repository, Guid entityId, T record)
		{
			var entity = repository.LoadInstanceById(entityId);
			CopyFields(entity, record);
			entity.IsTracked = !entity.IsExternal;
			EmailService.SaveEntity(m_context.Database, entity);
		}

		/// <summary>Removes local rows that were re-created on the server (same external id), moving their folder links.</summary>
		protected virtual void Cleanup(IDatabase db)
		{
			var meta = Meta;
			if (meta["renvaren_externalid"] == null || meta["renvaren_islocal"] == null)
				return;
			using (var tr = db.BeginTransaction())
			{
				var sql = string.Format("SELECT A.{0}, B.{0} FROM {1} AS A JOIN {1} AS B ON (A.renvaren_externalid=B.renvaren_externalid COLLATE BINARY AND B.renvaren_islocal=0) WHERE A.renvaren_islocal=1",
					meta.PrimaryKeyName, meta.Name);
				var pairs = new List<KeyValuePair<Guid, Guid>>();
				using (var reader = db.ExecuteReader(sql))
					while (reader.Read())
						pairs.Add(new KeyValuePair<Guid, Guid>(reader.GetGuid(0), reader.GetGuid(1)));
				foreach (var p in pairs)
				{
					db.ExecuteSingleNonQuery("UPDATE [renvaren_folderitem] SET [renvaren_itemid] = ? WHERE [renvaren_itemid] = ?", p.Value, p.Key);
					db.ExecuteSingleNonQuery("DELETE FROM [" + meta.Name + "] WHERE " + meta.PrimaryKeyName + "=?", p.Key);
				}
				tr.Commit();
			}
		}

		/// <summary>Default: every unseen item is created locally.</summary>
		protected virtual bool IsSynchronizedByServer(IDatabase db, T record)
		{
			return false;
		}
	}
}
