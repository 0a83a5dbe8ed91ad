using System;
using System.Collections.Generic;
using Microsoft.Graph.Models;
using MobileCrm.Data.Integration;
using Folder = MobileCrm.Data.Integration.Folder;

namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// The local folder records (renvaren_folder) of Microsoft Graph mail, contact and calendar folders.
	/// </summary>
	internal static class GraphFolderExtensions
	{
		public static Folder ToFolder(this MailFolder folder, Guid folderId, SyncType? syncType)
		{
			return new Folder { FolderId = folderId, Id = folder.Id, ParentId = folder.ParentFolderId, DisplayName = folder.DisplayName, Class = FolderClass.Email, SyncType = syncType };
		}

		/// <summary>children (kept as the same list, filled later or null for none) become the folder's children.</summary>
		public static Folder ToFolder(this ContactFolder folder, Guid folderId, List<Folder> children, SyncType? syncType)
		{
			var result = new Folder { FolderId = folderId, Id = folder.Id, ParentId = folder.ParentFolderId, DisplayName = folder.DisplayName, Class = FolderClass.Contact, SyncType = syncType };
			if (children != null)
				result.Children = children;
			return result;
		}

		public static Folder ToFolder(this Calendar calendar, Guid folderId, SyncType? syncType)
		{
			return new Folder { FolderId = folderId, Id = calendar.Id, DisplayName = calendar.Name, Class = FolderClass.Appointment, SyncType = syncType };
		}
	}
}
