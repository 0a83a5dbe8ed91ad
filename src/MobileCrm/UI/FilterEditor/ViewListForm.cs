/*
 * Shows the private view definitions of every entity in one list, sorted by entity label and then
 * by name, with Clone, Delete and More actions on each row. All views are loaded once at start,
 * except the one named "@@SearchResults". Editing happens in EditViewForm, whose save callback
 * copies the result back into the shared list. Any save rewrites the full private view set of only
 * the affected entity.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;
using System.Linq;
using System.IO;

namespace MobileCrm.UI.FilterEditor
{
    public class ViewListForm : FormController
    {
        /// <summary>
        /// Row template text for ListTemplateManager.Deserialize; only the first parsed row
        /// (rows[0]) is used.
        /// </summary>
        const string TemplateConfig =
        "V1\r\n" +
        "T;;240;40\r\n" +
        "S;Name;0;primary;8;2;232;24;13\r\n" +
        "S;EntityLabel;0;gray;8;26;232;11;13\r\n"
        ;

        /// <summary>
        /// One list across all entities. Row indices from the list control index into it directly,
        /// which holds because Reload sorts this same instance and rebinds it.
        /// </summary>
        List<ViewDefinition> m_views;
        IFilterListView m_list;

        protected override void Initialize()
        {
            m_form.Caption = Localization.Get("Setup.PrivateViews");
            InitializeList();
            base.Initialize();
        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
        }

        void InitializeList()
        {
            m_list = m_form.AddFilterListView();
            m_list.IsFilterVisible = false;

            // template for details row
            var rows = new List<ListTemplateManager.RowInfo>();
            using (var sr = new StringReader(TemplateConfig))
                ListTemplateManager.Deserialize(rows, sr, true);

            // With inline buttons, "More" is dropped from the row and a row tap raises it instead
            // (see OnListRowClick).
            var buttons = new[] { "Clone", "Delete", "More" };
            if (ListController.UseInlineButtons)
                buttons = new[] { "Clone", "Delete" };

            ListTemplateManager.SetTemplate(m_list, ControllerFactory.Instance.ListStyles, rows[0], buttons);
            m_list.ButtonClick += ListButtonClick;
            m_list.RowClick += OnListRowClick;

            LoadDataSource();
            Reload();
        }

        void Reload()
        {
            // The sort is in place and case-insensitive under the current culture, e.g. labels
            // "account" and "Account" tie and are then ordered by Name.
            m_views.Sort((a, b) =>
                {
                    int c = string.Compare(a.EntityLabel, b.EntityLabel, StringComparison.CurrentCultureIgnoreCase);
                    if (c == 0)
                        c = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                    return c;
                });
            // Setting null before assigning the same list instance makes the assignment a change
            // of value rather than a repeat of it.
            m_list.DataSource = null;
            m_list.DataSource = m_views;
        }

        void OnListRowClick(object sender, EventArgs e)
        {
            if (ListController.UseInlineButtons)
                ListButtonClick(m_list, new ListButtonEventArgs { Name = "More", Row = m_list.SelectedIndex });
        }

        void ListButtonClick(object sender, ListButtonEventArgs e)
        {
            var idx = e.Row;
            // A negative row, such as a tap with no selection, is ignored.
            if (idx < 0)
                return;

            ViewDefinition view = m_views[idx];

            switch (e.Name)
            {
                case "More":
                    EditView(view);
                    break;
                case "Clone":
                    {
                        // The clone is edited as new and enters m_views only if the dialog saves
                        // (see the Contains check in EditView).
                        view = view.Clone();
                        view.Name = view.Name + "-Copy";
                        EditView(view, true);
                        break;
                    }
                case "Delete":
                    // Removal and saving happen only inside the confirmation callback. idx is
                    // captured when the button is clicked, so it must still point at the same view
                    // when the callback runs.
                    m_form.MessageBox(x =>
                        {
                            m_views.RemoveAt(idx);
                            SaveViews(view.EntityName);
                        }, "Cmd.Delete", "Cmd.Cancel", "Buttons.Delete");
                    break;
            }
        }

        /// <summary>
        /// On save, the edited fetch and name are copied back and the view is added when not yet
        /// listed, and its entity's views are saved. Reload runs whether or not the dialog saved.
        /// </summary>
        void EditView(ViewDefinition view, bool isNew = false)
        {
            string entityName = view.EntityName;
            EditViewForm dlg = new EditViewForm();
            dlg.IsNew = isNew;
            dlg.ShowExecute = false;
            dlg.Meta = MobileCrm.Data.Metadata.Entities[entityName];
            dlg.View = new EntityViewDefinition
                {
                    IsEnabled = true,
                    Name = view.Name,
                    SerializedFilter = view.Fetch,
                };
            dlg.SaveCallback = (_dlg, save) =>
                {
                    if (save)
                    {
                        view.Fetch = _dlg.View.SerializedFilter;
                        view.Name = dlg.View.Name;
                        if (!m_views.Contains(view))
                            m_views.Add(view);
                        SaveViews(entityName);
                    }
                    Reload();
                };
            dlg.Show();
        }

        /// <summary>
        /// Saves every view of that entity together, so the stored set for the entity is replaced
        /// by what is in m_views now.
        /// </summary>
        void SaveViews(string entityName)
        {
            var views = m_views.Where(x => x.EntityName == entityName).ToList();
            ViewParser.SavePrivateViewDefinitions(entityName, views);
            Reload();
        }

        void LoadDataSource()
        {
            m_views = new List<ViewDefinition>();

            foreach (var e in MobileCrm.Data.Metadata.Entities.Keys)
            {
                List<ViewDefinition> views = new List<ViewDefinition>();
                ViewParser.LoadPrivateViewDefinitions(e, views);
                m_views.AddRange(views);
            }

            // The view with this reserved name is loaded like any other and then removed, so it
            // can never be listed, cloned or deleted here.
            m_views.RemoveAll(v => v.Name == "@@SearchResults");
        }
    }
}
