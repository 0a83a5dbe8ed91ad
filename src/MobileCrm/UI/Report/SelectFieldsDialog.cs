/*
 * Lets the user tick fields of the fetch's root entity, and of entities reached through reference
 * properties, shown as an expandable tree in a filter list view. On Load the row templates are
 * built, then a tree is created from Fetch.Entity and LoadSelection marks the items that match its
 * existing attributes and links. Saving walks the tree back through SaveSelection, which rewrites
 * each entity's attribute list and adds outer links only for branches that hold a selection. Fetch
 * must be set before Load, because LoadDataSource reads Fetch.Entity. Closing raises Closed and
 * then detaches the data source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI.Report
{
	public class SelectFieldsDialog : FormController
	{
        MobileCrm.Data.FetchXml.Fetch m_fetch;
        /// <summary>
        /// Row layout text that LoadTemplates parses with ListTemplateManager.Deserialize; its
        /// first row is the base template, cloned once for each tree depth.
        /// </summary>
        const string TemplateConfig = @"V1
T;;320;48;320;48
S;Title;0;primary_center;4;4;312;40;13
";

        public bool? DialogResult { get; set; }
        public event EventHandler Closed;
        TreeModel m_folderTree;
        TreeItem m_rootTreeItem;
        bool m_isMultiSelect = true;
        /// <summary>
        /// Number of depth templates built; TemplateSelector clamps deeper items to the last one.
        /// </summary>
        int MaxLevel = 5;
        IFilterListView m_listView;

        protected override void Initialize()
        {
            base.Initialize();

            DisposeOnClose = true;
            var title = Localization.Get("SelectFields");
            
            m_form.Caption = title;

            m_form.PrimaryCommand = Command.Create(this, "Save", f => SaveAndClose());

            // listview with foldertree
            m_listView = m_form.AddFilterListView(null, null);
            m_listView.IsFilterVisible = false;
            m_listView.RowClick += OnRowClick;
            m_listView.CellClick += OnCellClick;
            // TemplateSelector picks a template index for each row from its depth and selection
            // state.
            m_listView.TemplateSelector = TemplateSelector;
        }

        private void SaveAndClose()
        {
            // Rewrites the attributes and links of Fetch.Entity from the tree; the returned change
            // flag is not used here.
            SaveSelection(m_rootTreeItem, Fetch.Entity);
            DialogResult = true;

            CloseForm();
        }

        void OnCellClick(object sender, CellClickEventArgs e)
        {
            string cellName = e.Binding as string;
            var item = (TreeItem)e.Data;

            if (cellName == "TreeIcon")
            {
                // Toggling IsExpanded also raises TreeIcon, so the plus or minus sign updates;
                // cancelling row select keeps the click from also acting on the row.
                item.IsExpanded = !item.IsExpanded;
                e.CancelRowSelect = true;
            }
            else if (cellName == "SyncImage")
            {
                // Only items without children can be ticked; entity items just expand. Reading
                // Child here builds the children of an entity item if they were not built yet.
                if (item.Child == null)
                    item.IsSelected = !item.IsSelected;
                e.CancelRowSelect = true;
            }
        }

        private static string GetEmptyListText(object sender)
        {
            return string.Empty;
        }

        protected override void Load()
        {
            base.Load();
            ReloadList();
        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
            // Copying the handler to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            var h = Closed;
            if (h != null)
                h(this, EventArgs.Empty);

            ClearDataSource();

            base.OnFormClosed(sender, e);
        }

        public Fetch Fetch
        {
            get => m_fetch;
            set => m_fetch = value;
        }

        #region treemodel
        private void LoadDataSource()
        {
            // The root carries the root entity's metadata; only its children become the list, so
            // the root itself is never shown.
            m_rootTreeItem = new TreeItem("Root", "root", Fetch.Entity.Meta);
            LoadSelection(m_rootTreeItem, Fetch.Entity);
            m_folderTree = new TreeModel(m_rootTreeItem.Child);
            m_listView.DataSource = m_folderTree;
        }

        void LoadSelection(TreeItem item, Entity entity)
        {
            // Reading Child forces the lazy build of this item's children.
            var child = (TreeItem)item.Child;
            if (entity.Attributes != null)
            {
                var list = new HashSet<string>(entity.Attributes.Select(f => f.Name));
                for (; child != null; child = (TreeItem)child.Sibling)
                {
                    if (list.Contains(child.Name))
                        child.IsSelected = true;
                }
            }

            if (entity.Links != null)
            {
                child = (TreeItem)item.Child;

                var linkMap = new Dictionary<string, Entity>();
                foreach (var link in entity.Links)
                {
                    // The key has the same shape as the Name that TreeItem gives a link item
                    // (target entity, its primary key, the reference property), so a link from
                    // "accountid" to "parentid" on "account" matches the item named
                    // "account.accountid.parentid". When two links share a key, the later one
                    // wins.
                    string key = link.Name + "." + link.From + "." + link.To;
                    linkMap[key] = link;
                }

                for (; child != null; child = (TreeItem)child.Sibling)
                {
                    Entity linkEntity;
                    if (linkMap.TryGetValue(child.Name, out linkEntity))
                    {
                        // Recursing reads this child's Child, which builds that branch and makes
                        // IsLoaded true, so SaveSelection revisits it later.
                        LoadSelection(child, linkEntity);
                    }
                }
            }
        }

        bool SaveSelection(TreeItem item, Entity entity)
        {
            var child = (TreeItem)item.Child;
            bool hasChanges = false;
            // The previous attribute list is discarded; only ticked items in this branch survive.
            entity.Attributes = new List<MobileCrm.Data.FetchXml.Attribute>();

            for (; child != null; child = (TreeItem)child.Sibling)
            {
                if (child.IsSelected && child.Tag is MetaProperty prop)
                {
                    entity.Attributes.Add(new MobileCrm.Data.FetchXml.Attribute(prop));
                    hasChanges = true;
                }

                // Only branches whose children were built (expanded, or loaded from an existing
                // link) are written; untouched entity items are skipped.
                if (child.Tag is MetaEntity && child.IsLoaded)
                {
                    // Splits the dotted Name into entity, from and to, in the order TreeItem
                    // composed it.
                    var arr = child.Name.Split('.');
                    int oldLinkCount = entity.Links != null ? entity.Links.Count : 0;
                    var link = entity.AddLink(arr[0], arr[1], arr[2], "outer");

                    // The recursion reports whether anything under this link is selected. If
                    // nothing is and AddLink raised the link count, the new link is removed so no
                    // empty join stays. A link whose addition did not change the count is kept.
                    if (SaveSelection(child, link))
                    {
                        hasChanges = true;
                    }
                    else if (oldLinkCount < entity.Links.Count)
                    {
                        entity.Links.Remove(link);
                    }
                }
            }

            return hasChanges;
        }

        void ClearDataSource()
        {
            m_listView.DataSource = null;
        }
        #endregion

        #region list
        void ReloadList()
        {
            // Templates must exist before rows are bound, and the old source is detached before
            // the new tree is attached.
            LoadTemplates();
            ClearDataSource();
            LoadDataSource();
        }

        void LoadTemplates()
        {
            var style = "primary_center";
            var styles = ControllerFactory.Instance.ListStyles;
            // Derives a vertically centred copy of "primary" once and stores it in the shared
            // ControllerFactory styles, so later dialogs reuse it.
            if (!styles.ContainsKey(style))
            {
                var t = styles["primary"].Clone();
                t.Name = style;
                t.VerticalAlignment = ContentAlignment.MiddleCenter;
                styles[style] = t;
            }

            var list = new List<ListTemplateManager.RowInfo>();
            using (var r = new System.IO.StringReader(TemplateConfig))
                ListTemplateManager.Deserialize(list, r, true);

            m_listView.ClearTemplates();

            string[] derivedStyles = null;
            var template = list[0];
            // One template per depth, each indented 10 pixels more. For a template 30 high,
            // signWidth is 20; at level 2, textLeft is 40, so a cell at left 4 with width 100
            // becomes left 40 with width 64.
            for (int i = 0; i < MaxLevel; i++)
            {
                int pixelLevel = i * 10;

                // deep copy
                var t = template.Clone();
                // The expand sign cell is two thirds of the row height wide and sits at the
                // indent.
                int signWidth = t.Height * 2 / 3;
                int textLeft = pixelLevel + signWidth;

                // move text right
                foreach (var c in t.CellTemplates)
                {
                    // intersecting descriptions
                    if (c.Bounds[0] < textLeft)
                    {
                        c.Bounds[2] = c.Bounds[0] + c.Bounds[2] - textLeft;
                        c.Bounds[0] = textLeft;
                    }
                }

                // cell image
                var cell = new ListTemplateManager.CellInfo()
                {
                    Bounds = new int[] { pixelLevel, 1, signWidth, t.Height - 2 },
                    Style = "ImageCellStyle",
                    Anchor = ListCellAnchor.Left,
                    DataMember = "TreeIcon",
                    Kind = ListCellKind.Image
                };
                t.CellTemplates.Add(cell);

                // The selection mark is a square as wide as the row is high, anchored to the right
                // edge.
                if (m_isMultiSelect)
                {
                    // sync image
                    int imageSize = t.Height;
                    cell = new ListTemplateManager.CellInfo()
                    {
                        Bounds = new int[] { t.Width - imageSize, 1, imageSize, t.Height - 2 },
                        Style = "ImageCellStyle",
                        Anchor = ListCellAnchor.Right,
                        DataMember = "SyncImage",
                        Kind = ListCellKind.Image
                    };
                    t.CellTemplates.Add(cell);
                }

                // TemplateSelector indexes templates as level*2, plus one when the row is
                // selected, so it depends on the templates being registered in this loop order.
                ListTemplateManager.SetTemplate(m_listView, styles, t, derivedStyles);
            }
        }

        int TemplateSelector(object sender, object data, bool selected, IList<ListViewCell> cellStyles)
        {
            // Example: level 7 is clamped to 4, which gives index 8, or 9 for a selected row.
            int n = ((TreeItem)data).Level;
            if (n >= MaxLevel)
                n = MaxLevel - 1;

            n = n * 2;
            if (selected)
                n++;
            return n;
        }

        void OnRowClick(object sender, EventArgs e)
        {
            // In single-select mode a row click saves and closes at once; in multi-select mode,
            // ticking happens through OnCellClick.
            if (!m_isMultiSelect)
            {
                SaveAndClose();
            }
        }
        #endregion
    }
}
