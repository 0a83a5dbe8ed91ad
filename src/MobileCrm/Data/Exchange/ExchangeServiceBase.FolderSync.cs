using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using MobileCrm.Data.Integration;
using Renvaren.Data;

namespace MobileCrm.Data.Exchange
{
	using ChangeType = Microsoft.Exchange.WebServices.Data.ChangeType;
	abstract partial class ExchangeServiceBase<T> where T : Item
	{
		/// <summary>
		/// Pages through the folder's item changes from its stored sync state: removals go to onDelete, the other
		/// changed items of a page go to onPage with the page's new sync state. An invalid stored state restarts
		/// the folder from the beginning.
		/// </summary>
		void SyncFolderChanges(Integration.Folder folder, Action<string> onDelete, Action<List<Item>, List<ItemChange>, string> onPage)
		{
			var service = m_context.Service;
			var properties = new PropertySet(m_exchangePropertiesBase);
			string syncState = folder.SyncState;
			ChangeCollection<ItemChange> changes;
			do
			{
				m_context.CheckAbort();
				try
				{
					changes = service.SyncFolderItems(new FolderId(folder.Id), properties, null, m_syncItemsPageSize, m_daysToSync, SyncFolderItemsScope.NormalItems, syncState);
				}
				catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorInvalidSyncStateData && syncState != null)
				{
					syncState = null;
					changes = service.SyncFolderItems(new FolderId(folder.Id), properties, null, m_syncItemsPageSize, m_daysToSync, SyncFolderItemsScope.NormalItems, null);
				}

				var items = new List<Item>();
				var pageChanges = new List<ItemChange>();
				foreach (var change in changes)
				{
					if (change.ChangeType == ChangeType.Delete)
						onDelete(change.ItemId.UniqueId);
					else if (change.Item != null)
					{
						items.Add(change.Item);
						pageChanges.Add(change);
					}
				}
				syncState = changes.SyncState;
				onPage(items, pageChanges, syncState);
			}
			while (changes.MoreChangesAvailable);
		}

		/// <summary>Loads the full properties of the changed items and stores them, linked to the folder, in one transaction.</summary>
		void ProcessItems(IDatabase database, ExchangeService service, DynamicRepository repository, Guid folderId, List<Item> items, List<ItemChange> changes)
		{
			var properties = new PropertySet(m_exchangePropertiesBase);
			if (m_exchangeProperties != null)
				properties.AddRange(m_exchangeProperties.Where(p => !properties.Contains(p)));
			var responses = service.LoadPropertiesForItems(items, properties);
			using (var t = database.BeginTransaction())
			{
				foreach (var response in responses)
				{
					if (response.Result == ServiceResult.Error)
					{
						if (response.ErrorCode == ServiceError.ErrorItemNotFound)
							continue;
						throw new ServiceResponseException(response);
					}
					var record = response.Item as T;
					if (record == null)
						continue;
					var entityId = CreateOrUpdate(repository, database, record);
					if (entityId != null)
					{
						CreateFolderItemAssociation(database, folderId, Meta.Name, (Guid)entityId);
						m_context.Received();
					}
				}
				t.Commit();
			}
		}
	}
}
