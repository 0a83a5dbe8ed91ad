using System;
using System.Collections.Generic;

namespace MobileCrm.Data.Integration
{
	/// <summary>
	/// A mail server folder as stored locally (renvaren_folder), with its place in the folder tree.
	/// </summary>
	public class Folder
	{
		/// <summary>
		/// Local record id.
		/// </summary>
		public Guid FolderId { get; set; }

		/// <summary>
		/// Server id of the folder and of its parent.
		/// </summary>
		public string Id { get; set; }
		public string ParentId { get; set; }

		public string DisplayName { get; set; }

		/// <summary>
		/// The folder class (FolderClass).
		/// </summary>
		public string Class { get; set; }

		/// <summary>
		/// What is synchronized of this folder; null inherits from the parent.
		/// </summary>
		public SyncType? SyncType { get; set; }

		/// <summary>
		/// The server's synchronization state (delta token) of the folder.
		/// </summary>
		public string SyncState { get; set; }

		public Folder Parent { get; set; }

		public List<Folder> Children { get; set; } = new List<Folder>();

		/// <summary>
		/// The own sync type, else everything when the parent synchronizes its children, else nothing.
		/// </summary>
		public SyncType InheritedSyncType
		{
			get
			{
				if (SyncType.HasValue)
					return SyncType.Value;
				if (Parent != null && Parent.InheritedSyncType.HasFlag(Integration.SyncType.Children))
					return Integration.SyncType.All;
				return Integration.SyncType.None;
			}
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
