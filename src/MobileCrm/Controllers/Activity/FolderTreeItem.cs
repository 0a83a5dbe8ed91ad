/*
 * Wraps an integration folder as a node in a first-child/next-sibling tree, keeping a sync
 * checkbox flag and an expand/collapse flag. Each change raises PropertyChanged for the derived
 * image-name properties so a bound view can refresh its icons. Sync marking can cascade through a
 * whole subtree.
 */
using Renvaren.Common;
using Renvaren.Data;
using S = MobileCrm;
using SD = Renvaren.Data;
using SL = MobileCrm.Localization;
using SU = Renvaren.UI;
using System.ComponentModel;
using SD2 = MobileCrm.Data;

namespace MobileCrm.Controllers.Activity
{
	public class FolderTreeItem : ITreeNode, INotifyPropertyChanged
	{
		private bool m_isSynced;
		private bool m_isExpanded;

		public FolderTreeItem(SD2.Integration.Folder folder)
		{
			Folder = folder;
		}

		public bool IsSynced
		{
			get { return m_isSynced; }
			// Raises only SyncImage, not IsSynced, and fires even when the value is unchanged.
			set 
			{ 
				m_isSynced = value; 
				OnPropertyChanged("SyncImage");
			} 
		}

		public void SetSyncType(bool sync, bool recursive)
		{
			IsSynced = sync;
			// Walks the child's sibling chain and recurses into each child, so every descendant
			// gets the same flag; a child that is not a FolderTreeItem makes the cast throw.
			if (recursive)
				for (var child = this.Child; child != null; child = child.Sibling)
					((FolderTreeItem)child).SetSyncType(sync, recursive);
		}

		public string SyncImage
		{
			get
			{
				return IsSynced ? "Controls.SelectMark.png" : "Controls.CheckMarkEmpty.png";
			}
		}

		public int Level
		{
			get;
			set;
		}

		public string Title
		{
			get { return Folder.DisplayName; }
		}

		public bool IsExpanded
		{
			get { return m_isExpanded; }
			set 
			{
				// Notifies only on a real change, and also raises TreeIcon because that icon
				// depends on this flag.
				if (m_isExpanded != value)
				{
					m_isExpanded = value;
					OnPropertyChanged("IsExpanded");
					OnPropertyChanged("TreeIcon");
				}
			}
		}

		public string TreeIcon
		{
			get 
			{
				// A leaf has no expand icon, so null is returned whatever IsExpanded holds.
				if (Child == null)
					return null;
				return m_isExpanded ? "Buttons.Minus.png" : "Buttons.Plus.png";
			}
		}

		public MobileCrm.Data.Integration.Folder Folder
		{
			get;
			private set;
		}

		public ITreeNode Child
		{
			get;
			set;
		}

		public ITreeNode Sibling
		{
			get;
			set;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void OnPropertyChanged( string name ) 
		{
			// Copying to a local means an unsubscribe between the null check and the call cannot
			// cause a null invocation.
			PropertyChangedEventHandler handler = PropertyChanged;
			if( null != handler )
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
