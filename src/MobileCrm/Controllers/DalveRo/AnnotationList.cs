/*
 * Lists attachment notes (annotation) and picks, for each selected row, a row template and a set
 * of action buttons from the note's read-only flag, MIME type, creation time and parent record.
 * The template selector stores the chosen buttons in ListButtons as it runs, and OnRowClick reads
 * them, so a row click reaches the base handler only when the last selection got no buttons.
 * CustomizeQuery splits notes by whether their subject contains "adhoc". Buttons lead to the
 * markup editor, the base handler, or deletion and a reload. When "AttachmentView" is allowed, the
 * new command and a camera command open an annotation form marked as an attachment form.
 */
using System;
using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using Renvaren.UI;
using Renvaren.Data;
using MobileCrm.Model;

namespace MobileCrm.Controllers.DalveRo
{
    public class AnnotationList : AdHocList<annotation>
    {
        /// <summary>
        /// Template ids from ListTemplateManager, set in SetupTemplates; the selector returns one
        /// of these per row.
        /// </summary>
        int _templateRow;
        int _templateRowSelected;
        int _templateRowSelectedMarkup;
        /// <summary>
        /// Selected template that shows only the Delete button.
        /// </summary>
        int _templateRowSelectedMarkup1;
        const string MarkupButton = "Markup";
        const string MoreButton = "More";
        const string DeleteButton = "Delete";

        public AnnotationList()
        {
            // ListButtons starts null, so row clicks pass through until the selector assigns
            // buttons.
            ListButtons = null;
        }

        protected override void SetupCommand()
        {
            base.SetupCommand();

            if (AllowedViews.ContainsKey("AttachmentView"))
            {
                this.ListView.EmptyFilterText = Localization.Format("FmtSearch", Localization.GetPlural("attachment"));
                // Command is replaced only if the base setup created one.
                if (this.Command != null)
                    Command = UI.Command.CreateNewAction<AnnotationList>(this, Localization.Get("attachment"), f => f.OnCommand());
                this.SecondaryCommand = CommandFactory.Create<AnnotationList>(this, Localization.Get("Cmd.Camera"), x => x.NewAttachmentFromCamera());
            }
        }

        protected override void SetupTemplates(IFilterListView listView)
        {
            base.SetupTemplates(listView);

            _templateRow = UI.ListTemplateManager.AddTemplate(listView, UI.ControllerFactory.Instance.ListStyles, this.RowTemplates[0], null);

            _templateRowSelected = UI.ListTemplateManager.AddSelectedTemplate(listView, UI.ControllerFactory.Instance.ListStyles, this.RowTemplates[0], -1, null);
            
            _templateRowSelectedMarkup = UI.ListTemplateManager.AddSelectedTemplate(listView, UI.ControllerFactory.Instance.ListStyles, this.RowTemplates[0], -1, new[] { MoreButton, MarkupButton });

            _templateRowSelectedMarkup1 = UI.ListTemplateManager.AddSelectedTemplate(listView, UI.ControllerFactory.Instance.ListStyles, this.RowTemplates[0], -1, new[] { DeleteButton });

            listView.TemplateSelector = (s, o, b, l) =>
            {
                // When b is false the plain row template is used, and ListButtons is left as it
                // was.
                if (!b)
                    return _templateRow;
                // Only editable notes with a MIME type that MarkupViewUtils supports can get
                // buttons; all others fall through to the plain selected template with no buttons.
                if (o != null && !((annotation)o).isreadonly && Renvaren.UI.MarkupViewUtils.IsSupportedMimeType(((annotation)o).mimetype))
                {
                    var Last = AppSettings.Instance.LastSyncDate;
                    var attachment = annotation.GetById(((annotation)o).id);
                    object parent = null;
                    attachment.TryGetValue("objectid", out parent);
                    // A note created after the last sync (e.g. last sync 10:00 UTC, created 10:05
                    // UTC) gets only Delete.
                    if (Last.Value < attachment.createdon.Value.ToUniversalTime())
                    {
                        this.ListButtons = new[] { DeleteButton };
                        return _templateRowSelectedMarkup1;
                    }
                    else
                    {
                        // Parent servicecall gives no buttons, parent task or no parent gives More
                        // and Markup, and any other parent type falls through to the fallback
                        // below.
                        if (parent != null)
                        {
                            if (((Reference)parent).EntityName == "servicecall")
                            {
                                ListButtons = null;
                                return _templateRowSelected;
                            }
                            else if (((Reference)parent).EntityName == "task")
                            {
                                ListButtons = new[] { MoreButton, MarkupButton };
                                return _templateRowSelectedMarkup;
                            }
                        }
                        else
                        {
                            this.ListButtons = new[] { MoreButton, MarkupButton };
                            return _templateRowSelectedMarkup;
                        }
                    }
                }
                // Fallback: no buttons, so row clicks reach the base handler.
                ListButtons = null;
                return _templateRowSelected;
            };
        }

        protected override void OnCommand()
        {
            if (AllowedViews.ContainsKey("AttachmentView"))
            {
                var editor = UI.ControllerFactory.Instance.CreateEntityForm(this.EntityName, false);
                // The editor is registered before the dialog is shown, and the list's own
                // Relationship links the new note to its parent.
                FormManager.Instance.RegisterRunningEditor(editor, null);
                ((AnnotationForm)editor).IsAttachmentForm = true;
                editor.ShowEditDialog(null, this.Relationship, null);
            }
            else
                base.OnCommand();
            
        }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            if(IsAdhoc)
            {
                // Ad hoc mode shows only notes whose subject contains "adhoc".
                fetch.Entity.Filter.Conditions.Add(new Condition() { Attribute = "subject", Operator = "like", Value = "%adhoc%" });
            }
            else
            {
                var subjectFilter = new MobileCrm.Data.FetchXml.Filter() { Operator = "or", Conditions = new System.Collections.Generic.List<Condition>() };
                subjectFilter.Conditions.Add(new Condition() { Attribute = "subject", Operator = "not-like", Value = "%adhoc%" });
                // The null branch keeps notes that have no subject, which a not-like condition
                // alone would leave out.
                subjectFilter.Conditions.Add(new Condition() { Attribute = "subject", Operator = "null" });
                fetch.Entity.Filter.Add(subjectFilter);
            }
            // The base runs after these conditions are added, so its own filter-text handling
            // applies on top of them.
            base.CustomizeQuery(filterText, fetch);
        }

        protected override void OnRowClick(object sender, EventArgs args)
        {
            // Rows whose selection shows buttons take no row click; the buttons handle them.
            if (this.ListButtons == null && this.Selected != null)
                base.OnRowClick(sender, args);
        }

        protected override void OnButtonClick(IListView view, string buttonName, Model.annotation entity, int row)
        {
            // The note is reloaded by primary key; if it cannot be loaded, the press does nothing.
            if (DynamicEntity.LoadByPK<annotation>("annotation", entity.Id) is annotation attachment)
            {
                if (buttonName == MarkupButton)
                {
                    var editor = BaseEntityForm.CreateInstance("annotation", typeof(MarkupForm), null, false);
                    FormManager.Instance.RegisterRunningEditor(editor, null);
                    // The markup form gets the row's entity, not the reloaded copy.
                    editor.ShowEditDialog(entity, null, null);
                    return;
                }
                else if (buttonName == MoreButton)
                {
                    base.OnButtonClick(view, buttonName, entity, row);
                    return;
                }
                else if (buttonName == DeleteButton)
                {
                    attachment.Delete();
                    // Reload refreshes the list after the deletion.
                    Reload();
                    return;
                }
            }
        }

        void NewAttachmentFromCamera()
        {
            var editor = (AnnotationForm)UI.ControllerFactory.Instance.CreateEntityForm("annotation", false);
            editor.GoToCamera = true;
            // A task parent gives its gptaskcode as the default note text; any other parent gives
            // "DEFAULT".
            editor.DefaultNoteText = Relationship.Target.EntityName.Equals("task") ? ((task)Relationship.Target).gptaskcode : "DEFAULT";
            editor.IsAttachmentForm = true;
            FormManager.Instance.RegisterRunningEditor(editor, null);
            // A new relationship on "objectid" links the captured note to the list's current
            // target.
            var rel = new Relationship("objectid") { Target = Relationship.Target };
            editor.ShowEditDialog(null, rel, null);

        }
    }
}
