/*
 * Reads the stored mail folders, links them into a tree and shows it in a filter list view whose
 * row templates are indented per tree level. LoadFolderTree links each folder to its parent
 * through first-child and next-sibling references, and Load wraps the first root in a TreeModel.
 * Clicking the expand icon of a folder that has children toggles it, while clicking a row closes
 * the form and hands that row's folder to SaveCallback.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.Exchange;
using MobileCrm.Data.Integration;
using MobileCrm.UI;
using Renvaren.Data;
using Renvaren.UI;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Lets the user pick one of the stored mail folders (as a tree); the picked folder goes to SaveCallback.
	/// </summary>
	public class SelectFolderForm : FormController
	{
		const string TemplateConfig = "V1\r\nT;;320;48;320;48\r\nS;Title;0;primary;4;4;312;40;13\r\n";
		const int MaxLevel = 5;
		IFilterListView m_listView;

		public Action<Folder> SaveCallback { get; set; }

		protected override void Initialize()
		{
			base.Initialize();
			DisposeOnClose = true;
			m_form.Caption = Localization.Get("Move");
			m_listView = m_form.AddFilterListView(null, null);
			m_listView.IsFilterVisible = false;
			m_listView.CellClick += OnCellClick;
			m_listView.RowClick += OnRowClick;
			// The level is capped at MaxLevel - 1, doubled, and 1 is added for a selected row; for
			// example, a selected folder at level 7 gives 4 * 2 + 1 = 9.
			m_listView.TemplateSelector = (sender, data, selected, cellStyles) => Math.Min(((FolderTreeItem)data).Level, MaxLevel - 1) * 2 + (selected ? 1 : 0);
		}

		protected override void Load()
		{
			base.Load();
			LoadTemplates();
			var first = LoadFolderTree();
			m_listView.DataSource = first != null ? new TreeModel(first) : null;
		}

		static FolderTreeItem LoadFolderTree()
		{
			var items = new List<FolderTreeItem>();
			var byId = new Dictionary<string, FolderTreeItem>();
			// Rows without a display name are the service's own sync-state rows, not folders.
			using (var reader = Database.Instance.ExecuteReader("SELECT [renvaren_folderid], [renvaren_id], [renvaren_parentid], [renvaren_displayname] FROM [renvaren_folder] WHERE [renvaren_displayname] IS NOT NULL ORDER BY [renvaren_displayname]"))
			{
				while (reader.Read())
				{
					var item = new FolderTreeItem(new Folder { FolderId = reader.GetGuid(0), Id = reader.GetSafeString(1), ParentId = reader.GetSafeString(2), DisplayName = reader.GetSafeString(3), Class = FolderClass.Email });
					items.Add(item);
					// A folder without an id cannot be anyone's parent; with duplicate ids, the
					// row read last wins.
					if (item.Folder.Id != null)
						byId[item.Folder.Id] = item;
				}
			}
			FolderTreeItem first = null, last = null;
			// This map keeps the last child appended to each parent, so new children join the end
			// of the sibling chain and keep the display-name order of the query.
			var lastChild = new Dictionary<FolderTreeItem, FolderTreeItem>();
			foreach (var item in items)
			{
				FolderTreeItem parent;
				// A folder whose parent id is unknown, or names the folder itself, becomes a root.
				if (item.Folder.ParentId != null && byId.TryGetValue(item.Folder.ParentId, out parent) && parent != item)
				{
					FolderTreeItem prev;
					if (lastChild.TryGetValue(parent, out prev)) prev.Sibling = item; else parent.Child = item;
					lastChild[parent] = item;
				}
				else
				{
					if (last != null) last.Sibling = item; else first = item;
					last = item;
				}
			}
			// Levels are set only after all links exist, because a child row can be read before
			// its parent.
			for (var root = first; root != null; root = (FolderTreeItem)root.Sibling)
				SetLevel(root, 0);
			return first;
		}

		static void SetLevel(FolderTreeItem item, int level)
		{
			item.Level = level;
			for (var child = (FolderTreeItem)item.Child; child != null; child = (FolderTreeItem)child.Sibling)
				SetLevel(child, level + 1);
		}

		void LoadTemplates()
		{
			var styles = ControllerFactory.Instance.ListStyles;
			var list = new List<ListTemplateManager.RowInfo>();
			using (var r = new System.IO.StringReader(TemplateConfig))
				ListTemplateManager.Deserialize(list, r, true);
			m_listView.ClearTemplates();
			for (int i = 0; i < MaxLevel; i++)
			{
				// Each level is indented by 10 pixels and shows the expand icon before the title.
				var template = list[0].Clone();
				// For example, with a row height of 48 the icon is 32 wide, so at level 2 the text
				// starts at 2 * 10 + 32 = 52.
				int signWidth = template.Height * 2 / 3;
				int textLeft = i * 10 + signWidth;
				foreach (var c in template.CellTemplates)
				{
					if (c.Bounds[0] < textLeft)
					{
						// The width shrinks by as much as the left edge moves, so the cell's right
						// edge stays put.
						c.Bounds[2] = c.Bounds[0] + c.Bounds[2] - textLeft;
						c.Bounds[0] = textLeft;
					}
				}
				template.CellTemplates.Add(new ListTemplateManager.CellInfo { Bounds = new int[] { i * 10, 1, signWidth, template.Height - 2 }, Style = "ImageCellStyle", Anchor = ListCellAnchor.Left, DataMember = "TreeIcon", Kind = ListCellKind.Image });
				ListTemplateManager.SetTemplate(m_listView, styles, template, null);
			}
		}

		void OnCellClick(object sender, CellClickEventArgs e)
		{
			var item = (FolderTreeItem)e.Data;
			if ((e.Binding as string) == "TreeIcon" && item.Child != null)
			{
				item.IsExpanded = !item.IsExpanded;
				// Toggling a folder must not also pick it.
				e.CancelRowSelect = true;
			}
		}

		void OnRowClick(object sender, EventArgs e)
		{
			var rows = m_listView.DataSource as TreeModel;
			int index = m_listView.SelectedIndex;
			if (rows == null || index < 0 || index >= rows.Count)
				return;
			var item = (FolderTreeItem)rows[index];
			var callback = SaveCallback;
			// The callback is cleared before the form closes, so a later row click finds no
			// callback and picks nothing.
			SaveCallback = null;
			CloseForm();
			callback?.Invoke(item.Folder);
		}
	}
}
