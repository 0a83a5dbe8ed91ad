/*
 * Provides generic list behaviour for a list of dynamic entities: it turns row and cell clicks
 * into detail dialogs, multi-select toggles or in-place editors picked by the property's CRM type,
 * and writes the edited values back to the entity. An edit flows from OnListEditingStart through
 * the list view's editor to OnListEditingFinish and SetEntityPropertyValue. Depending on the
 * action flags, that last step either validates and saves the one entity at once or records it in
 * m_editableEntities, which turns on the SaveList secondary command. Optional script rules for
 * cell click, change and save all run through RunScript, which counts running scripts and chains
 * continuation callbacks. The save rule validates pending entities one at a time, possibly
 * asynchronously, before an active iframe gets the last word. ValidateAndSave and SaveStandalone
 * then send every pending entity in one request and clear the pending list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renvaren.UI;
using System.IO;
using System.Linq;
using MobileCrm.Data;
using DataAttribute = MobileCrm.Data.FetchXml.Attribute;
using MobileCrm.Data.Online;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.FilterEditor;
using MobileCrm.UI.Workflow;

namespace MobileCrm.UI
{
    /// <summary>
    /// Typed layer over BaseEntityList that casts the base's untyped selection and callbacks to
    /// TEntity. Binding indexes coming from the list view may carry an offset of 1000, and
    /// TranslateIndex strips it before any property access.
    /// </summary>
    public abstract class EntityList<TEntity> : BaseEntityList where TEntity : DynamicEntity
    {
        /// <summary>
        /// Sentinel value for the extra "[Edit]" combo item added to string lists that allow free
        /// input. When a finished edit carries this value, a text editor is reopened and the
        /// sentinel itself is never stored.
        /// </summary>
        private const string EditInputStringListCmdValue = "BA6E30126AB9";

        /// <summary>
        /// Rule objects are passed by ref to Engine.Setup, which may replace them. A null field
        /// means no rule is configured; a non-null one switches on the matching behaviour:
        /// validation before save, change scripts, button handling, or cell click interception.
        /// </summary>
        protected object m_onSaveRule;
        protected object m_onChangeRule;
        protected object m_onCellClickRule;
        protected object m_onButtonRule;
        /// <summary>
        /// Incremented in RunScript only after Engine.Setup succeeds, and decremented in
        /// OnScriptCompleted.
        /// </summary>
        private int m_runningScripts;
        /// <summary>
        /// Entities edited in place but not yet saved; null or empty means nothing is pending.
        /// Membership decides whether an edit carrying both post and save flags is validated and
        /// saved immediately or stays pending for SaveList.
        /// </summary>
        protected List<TEntity> m_editableEntities;

        [JsonProperty("selectedEntity")]
        protected TEntity Selected { get { return (TEntity)base.Selected; } }

        /// <summary>
        /// Sealed so subclasses override the TEntity overload instead; the cast assumes every row
        /// holds a TEntity.
        /// </summary>
        public sealed override void OnButtonClick(IListView view, string buttonName, DynamicEntity entity, int row)
        {
            OnButtonClick(view, buttonName, (TEntity)entity, row);
        }

        /// <summary>
        /// The default handling reacts only to the "More" button, which opens the entity's detail
        /// dialog.
        /// </summary>
        protected virtual void OnButtonClick(IListView view, string buttonName, TEntity entity, int row)
        {
            if(buttonName == "More")
                ShowEntityDialog(entity); 
        }

        protected override void OnRowClick(object sender, EventArgs args)
        {
            // In multi-select mode a click flips IsSelected. Otherwise the detail dialog opens
            // through the same "More" path as the button, but only when HandleRowClick is set and
            // a detail form exists for the entity.
            var entity = Selected;
            // entity is null for masterDetailEntityList (changing selected row in top control);
            if (entity != null)
            {
                if (IsMultiSelect)
                {
                    // MultiSelect
                    entity.IsSelected = !entity.IsSelected;
                }
                else if (HandleRowClick && HasEntityDialog(entity))
                {
                    OnButtonClick(ListView, "More", entity, ListView.SelectedIndex);
                }
            }
        }

        protected virtual bool HasEntityDialog(IReference entity)
        {
            // True when the controller factory has a detail registered for the entity's logical
            // name.
            return ControllerFactory.Instance.HasDetail(entity.EntityName);
        }

        protected virtual void ShowEntityDialog(IReference entity, Relationship relationship = null)
        {
            var e = entity as DynamicEntity;
            // Entities not yet stored (IsNew) get no detail dialog. The relationship defaults to
            // the list's own Relationship.
            if (e != null && e.IsNew)
                return;
            FormManager.Instance.ShowDetailDialog(entity, relationship ?? Relationship, ListView.Form);
        }

        protected bool CanStartListEditing(object sender, EditingStartEventArgs e)
        {
            // Row -1 and -2 are routed to the header click handling and never start an editor. In
            // multi-select mode editing is refused too, but CancelRowSelect is cleared first so
            // the click can still act on the row.
            if (e.Row == -1 || e.Row == -2)
            {
                OnHeaderClick(sender, e);
                return false;
            }

            if (IsMultiSelect)
            {
                e.CancelRowSelect = false;
                return false;
            }
            return true;
        }

        public override void OnListEditingStart(object sender, EditingStartEventArgs e)
        {
            // Handles editing in three stages: the cell-click rule, then the active iframe, then
            // an editor chosen by property type. FromJavascript marks a re-entry after a script
            // has run; on that pass the rule, the iframe hook and the security checks are all
            // skipped.
            if (!CanStartListEditing(sender, e))
                return;

            var listView = (IListView) sender;
            // With a cell click rule configured, the rule decides first. When RunCellClickRule
            // returns true the edit is postponed, and the continuation re-enters with
            // FromJavascript set so the rule is not run a second time.
            if (m_onCellClickRule != null && !e.FromJavascript)
            {
                var dataRow = listView.GetItemValue(e.Row) as TEntity;
                string changedItemName = string.Empty;
                // Binding is either an int property index, possibly offset by 1000, or a string
                // item name that is used as is.
                var attrNbr = e.Binding as int?;
                if (attrNbr.HasValue)
                {
                    changedItemName = dataRow.GetPropertyName(TranslateIndex(attrNbr.Value));
                    changedItemName = ListRowVariable.MakeWoodfordName(changedItemName, dataRow);
                }
                else
                    changedItemName = e.Binding as string;
                Action continuation = () =>
                    {
                        e.FromJavascript = true;
                        OnListEditingStart(ListView, e);
                    };
                if(RunCellClickRule(dataRow, continuation, changedItemName, m_onCellClickRule))
                    return;
            }

            // An active iframe can take over the edit start by returning true, in which case no
            // editor is opened here.
            var iFrame = ActiveIFrame;
            if (iFrame != null && !e.FromJavascript)
            {
                var entity = (TEntity)listView.GetItemValue(e.Row);
                if (iFrame.OnListEditingStart(entity, e))
                {
                    return;
                }
            }

            var bindingNr = e.Binding as int?;
            if (bindingNr.HasValue)
            {
                // The LookupButton bit means the cell's action button was pressed rather than the
                // value itself. For strings this runs a communication action; for references it
                // opens the referenced record.
                var isLookup = (e.Action & ListCellKind.LookupButton) != 0;
                TEntity entity = (TEntity)listView.GetItemValue(e.Row);
                int index = TranslateIndex(bindingNr.Value);

                object value = entity.GetPropertyValue(index);
                CrmType type = entity.GetPropertyType(index);
                // desc is null when the index lies beyond the repository's attribute list. A
                // MetaProperty is then built from the property's name and type, and the permission
                // check below is skipped.
                DataAttribute desc = entity.Repository.Properties.ElementAtOrDefault(index);

                MetaProperty meta = desc != null ? desc.MetaProperty : new MetaProperty(entity.GetPropertyName(index), type);

                // Permission checks apply only to direct value edits that do not come from a
                // script and are not lookup buttons: create permission for new entities, update
                // permission otherwise, then an editable parent.
                if (!e.FromJavascript && !isLookup)
                { 
                    // dont check security in action (button click)
                    if (desc != null)
                    {
                        if ((entity.IsNew && !meta.CanCreate()) || (!entity.IsNew && !meta.CanUpdate()))
                        {
                            return;
                        }
                    }

                    // check for editable parent
                    if (!CheckParentIsEditable())
                    {
                        return;
                    }
                } 

                switch (type)
                {
                    case CrmType.Decimal:
                    case CrmType.Double:
                    case CrmType.Integer:
                    case CrmType.Money:
                        {
                            // Precision comes from metadata when an attribute description exists,
                            // otherwise it is 0 for Integer and 2 for the other numeric types.
                            // Missing bounds default to ±400000000; for example, a Money cell
                            // without a description edits with 2 decimals between -400000000 and
                            // 400000000.
                            int precision = desc != null ? GetPropertyPrecision(entity, desc) : type == CrmType.Integer ? 0 : 2;
                            listView.StartNumericEdit(e.Row, e.Cell, (value == null) ? (decimal?)null : Convert.ToDecimal(value), (decimal)(meta.Minimum ?? -400000000d), (decimal)(meta.Maximum ?? 400000000d), precision);
                        }
                        break;
                    case CrmType.DateTime:
                        // A DateOnly display format limits the picker to the date part, and the
                        // nullable flag lets the user clear the value.
                        listView.StartDateTimeEdit(e.Row, e.Cell, (DateTime?)value, meta.Format == CrmDisplayFormat.DateOnly ? ItemDateTimeParts.Date : ItemDateTimeParts.DateTime, meta.IsNullable);
                        break;

                    case CrmType.Picklist:
                    case CrmType.State:
                        {
                            // Picklist and State options come from metadata, using Key as the
                            // display member and Value as the stored value.
                            var comboItems = DetailViewBuilder.CreatePropertyComboItems(meta, meta.IsNullable);
                            listView.StartComboEdit(e.Row, e.Cell, value, comboItems, "Key", "Value");
                        }
                        break;                       

                    case CrmType.String:
                    case CrmType.Memo:
                        {
                            string text = value as string;
                            if (isLookup)
                            {
                                // On a lookup button, empty text does nothing. Email, Phone and
                                // Url formats map to a platform action, and any other format does
                                // nothing.
                                if (string.IsNullOrEmpty(text))
                                    return;

                                int pType = -1;
                                switch (meta.Format)
                                {
                                    case CrmDisplayFormat.Email:
                                        pType = (int)PlatformAction.Email;
                                        break;
                                    case CrmDisplayFormat.Phone:
                                        pType = (int)PlatformAction.Phone;
                                        break;
                                    case CrmDisplayFormat.Url:
                                        pType = (int)PlatformAction.Web;
                                        break;
                                }

                                if (pType == -1)
                                    return;

                                CommunicationExecute(entity, (PlatformAction)pType, text);
                                return;
                            }

                            if (meta.Format == CrmDisplayFormat.Path)
                            {
                                // Strings with the Path format are edited in the multi-select
                                // options dialog, reached through goto case.
                                goto case CrmType.MultiSelectPicklist;
                            }

                            // string list
                            if (meta.IsStringList)
                            {
                                var comboItems = DetailViewBuilder.CreatePropertyComboItems(meta, meta.IsNullable);
                                if (meta.IsStringListWithInput)
                                {
                                    comboItems.Insert(0, new KeyValuePair<string, object>("[" + Localization.Get("Cmd.Edit") + "]", EditInputStringListCmdValue));
                                }

                                listView.StartComboEdit(e.Row, e.Cell, value, comboItems, "Key", "Value");
                            }
                            else
                            {
                                // Plain text editor, with its maximum length taken from metadata
                                // Maximum or 2000 when that is absent.
                                listView.StartTextEdit(e.Row, e.Cell, text, (int)(meta.Maximum ?? 2000));
                            }
                        }
                        break;
                    case CrmType.Customer:
                    case CrmType.Lookup:
                    case CrmType.Owner:
                        {
                            // The lookup button opens the referenced record when one is set. On
                            // the value cell itself, a selection dialog opens only when target
                            // entity types are defined, and the chosen reference is written back
                            // with the original action flags.
                            if (isLookup)
                            {
                                var r = value as IReference;
                                if (r != null)
                                {
                                    FormManager.Instance.TryShowDetailDialog(r, ListView.Form);
                                    return;
                                }
                            }
                            else
                            {
                                if (meta.Targets != null && meta.Targets.Length > 0)
                                {
                                    LookupForm.SelectEntityDialog(null,
                                                                  r =>
                                                                  SetEntityPropertyValue(entity, index, r, e.Action),
                                                                  meta.IsNullable, meta.Targets);
                                }
                            }
                        }
                        break;
                    case CrmType.Boolean:
                        {
                            //if opened by keyboard, type the text
                            if (e.FromKeyboard)
                            {
                                var entityName = (meta != null) && (meta.Entity != null) ? meta.Entity.Name : entity.EntityName;
                                var comboList = new List<KeyValuePair<string, object>>();
                                comboList.Add(new KeyValuePair<string, object>(
                                                  Localization.GetTextOrDefault(
                                                      entityName + "." + meta.Name + ".0", "Off"),
                                                  false));
                                comboList.Add(new KeyValuePair<string, object>(
                                                  Localization.GetTextOrDefault(
                                                      entityName + "." + meta.Name + ".1", "On"),
                                                  true));
                                listView.StartComboEdit(e.Row, e.Cell, value, comboList, "Key", "Value");
                                return;
                            }

                            // otherwise, it's already in place => simply toggle the value
                            var newValue = !true.Equals(value);
                            SetEntityPropertyValue(entity, index, newValue, e.Action);
                        }
                        break;
                    case CrmType.MultiSelectPicklist:
                        // value + "" turns null into an empty string for the dialog. The selection
                        // is applied only when the dialog closes with a positive DialogResult.
                        var multiPicklistDlg = new SelectPicklistOptionsDialog(meta, value + "");
                        multiPicklistDlg.Form.FormClosed += (a, b) =>
                            {
                                if (multiPicklistDlg.DialogResult)
                                {
                                    SetEntityPropertyValue(entity, index, multiPicklistDlg.SelectedValues, e.Action);
                                }
                            };
                        multiPicklistDlg.ShowModal(ListView.Form);
                        return;
                }
            }
        }

        /// <summary>
        /// Decimal and Double use the metadata precision, Money uses the precision of the record's
        /// currency, and every other type gets 0.
        /// </summary>
        protected virtual int GetPropertyPrecision(TEntity entity, DataAttribute desc)
        {
            int precision = 0;
            MetaProperty meta = desc.MetaProperty;

            switch (meta.Type)
            {
                case CrmType.Decimal:
                case CrmType.Double:
                    precision = meta.Precision;
                    break;

                case CrmType.Money:
                    // The currency field keeps the attribute's path prefix up to the last dot, so
                    // "a.amount" reads "a.transactioncurrencyid". A name with no dot, or one
                    // starting with a dot, uses the bare field. If the field is missing or is not
                    // a reference, null is passed to GetFormatting.
                    var field = "transactioncurrencyid";
                    object value;
                    var name = desc.FullName;
                    var dot = name.LastIndexOf('.');
                    if (dot > 0)
                        field = name.Substring(0, dot + 1) + field;
                    entity.TryGetValue(field, out value);
                    CurrencyManager.GetFormatting(value as IReference, meta, out precision);
                    break;
            }

            return precision;
        }

        public override void OnListEditingFinish(object sender, EditingFinishEventArgs e)
        {
            IListView listView = (IListView)sender;
            // Only int bindings are handled here, so edits bound by a string name are not applied.
            int? attrNbr = e.Binding as int?;
            if (attrNbr.HasValue)
            {
                int index = TranslateIndex(attrNbr.Value);
                TEntity entity = (TEntity)listView.GetItemValue(e.Row);
                // The user picked the "[Edit]" entry, so a text editor is reopened through
                // InvokeOnUIThread with the current text (empty when null) and the attribute's
                // maximum length, defaulting to 2000.
                if (EditInputStringListCmdValue.Equals(e.EditValue))
                {
                    string oldValue = entity.GetPropertyValue(index) as string ?? string.Empty;
                    int maxLength = 2000;
                    DataAttribute desc = entity.Repository.Properties.ElementAtOrDefault(index);
                    if (desc != null)
                    {
                        maxLength = (int)(desc.MetaProperty.Maximum ?? 2000);
                    }

                    listView.Form.InvokeOnUIThread(dummy => listView.StartTextEdit(e.Row, e.Cell, oldValue, maxLength), null);
                }
                else
                {
                    SetEntityPropertyValue(entity, index, e.EditValue, e.Action);
                }

                // The change rule runs here only for real values, and only when NoSaveAction is
                // set or when both Post and Save are set for an entity that is not pending.
                if (m_onChangeRule != null && !EditInputStringListCmdValue.Equals(e.EditValue) &&
                    ((e.Action & ListCellKind.NoSaveAction) != 0 ||
                     ((e.Action & (ListCellKind.PostAction | ListCellKind.SaveAction)) == (ListCellKind.PostAction | ListCellKind.SaveAction) &&
                      (m_editableEntities == null || !m_editableEntities.Contains(entity)))))
                {
                    string changedItemName;
                    int? attrNr = e.Binding as int?;
                    if (attrNr.HasValue)
                        changedItemName = entity.GetPropertyName(TranslateIndex(attrNr.Value));
                    else
                        changedItemName = e.Binding as string;
                        
                    // The script sees Entity, Configuration, ChangedItem and Shared. A plain
                    // EntityVariable is used, so script writes do not go back through the list's
                    // edit path.
                    var entityVar = new EntityVariable(entity);
                    var configVar = new ConfigurationVariable(Configuration.Instance.Settings);
                    var changedItemVar = new SimpleVariable("ChangedItem", changedItemName);
                    var vars = new Dictionary<string, IVariable>
                        {
                            {"Entity", entityVar},
                            {"Configuration", configVar},
                            {"ChangedItem", changedItemVar},
                            {"Shared", new TemplateSelectorSharedVariable(entity)}
                        };

                    RunScript(ref m_onChangeRule, vars, null);
                }
            }
        }

        public void FinishListEditByName(int rowIndex, string propertyName, object editValue, int action)
        {
            // Script-facing entry by property name. It does nothing when the list is not loaded,
            // the row holds no TEntity, or the name is unknown. The int action is cast to
            // ListCellKind flags.
            if (!IsLoaded)
                return;
            int attIdx;
            var entity = ListView.GetItemValue(rowIndex) as TEntity;
            if (entity != null && entity.TryGetPropertyIndex(propertyName, out attIdx))
                SetEntityPropertyValue(entity, attIdx, editValue, (ListCellKind)action);
        }

        private void SetEntityPropertyValue(TEntity entity, int index, object editValue, ListCellKind action)
        {
            // Translating an index that is already below 1000 leaves it unchanged, so callers may
            // pass either form.
            index = TranslateIndex(index);
            if (editValue != null)
            {
                CrmType type = entity.GetPropertyType(index);
                // Numeric values are clamped to the metadata bounds when an attribute description
                // exists. For example, with Minimum 0 and Maximum 100, an input of 150 stores 100,
                // and -5 stores 0 and jumps straight to setProperty. The stored value is then the
                // metadata bound itself.
                if (type.IsNumeric())
                {
                    DataAttribute da = entity.Repository.Properties.ElementAtOrDefault(index);
                    if (da != null)
                    {
                        double d = Convert.ToDouble(editValue);
                        MetaProperty meta = da.MetaProperty;
                        if (meta.Minimum != null)
                        {
                            if (d < meta.Minimum.Value)
                            {
                                editValue = meta.Minimum;
                                goto setProperty;
                            }
                        }
                        if (meta.Maximum != null)
                        {
                            if (d > meta.Maximum.Value)
                            {
                                editValue = meta.Maximum;
                            }
                        }
                    }
                }
                else if (type.IsReference())
                {
                    // use json to retrieve correct IReference type
                    string refString = editValue as string; // 2 states are possible: 1. if type is known (static entity) string <type>;<number>  2. unknown type (dynamic entity) the whole json                    
                    // A reference given as a non-empty string is parsed from JSON into an
                    // IReference; an empty string is stored as is.
                    if (!string.IsNullOrEmpty(refString))
                    {
                        editValue = Json.Parse(refString, typeof(IReference));
                    }
                }
            }

        setProperty:
            object oldValue = entity.GetPropertyValue(index);
            bool success = entity.SetPropertyValue(index, editValue);
            entity.OnEntityChanged();    // to refresh controls bound to this entity            

            // does not save the value, if no save action
            if ((action & ListCellKind.NoSaveAction) != 0)
                return;

            var iFrame = ActiveIFrame;
            // Immediate validation and save need both the Post and Save bits, and are skipped for
            // entities already pending, which then take the pending branch below.
            bool invokeBuiltInValidation = (action & (ListCellKind.PostAction | ListCellKind.SaveAction)) == (ListCellKind.PostAction | ListCellKind.SaveAction);
            if (invokeBuiltInValidation && m_editableEntities != null && m_editableEntities.Contains(entity))
            {
                invokeBuiltInValidation = false;
            }
            if (invokeBuiltInValidation)
            {
                // call built in validation only in not standalone mode!!!
                if (m_onSaveRule != null || iFrame != null)
                {
                    Action<string> onError = err =>
                        {
                            entity.SetPropertyValue(index, oldValue);
                            entity.OnEntityChanged();
                            entity.MarkLoaded();
                            SayErrorText(err);
                        };
                    InternalValidateAsync(0, new List<TEntity> { entity }, null, err =>
                        {
                            if (err == null)
                                entity.SaveInstance(SayError, () => ListView.Form.ShowLocalizedWait("Msg.Saving"));
                            else
                                onError(err);
                        });
                    return;
                }
                entity.SaveInstance(SayError, () => ListView.Form.ShowLocalizedWait("Msg.Saving"));
            }
            else if (success)
            {
                // Not saving now: the entity joins the pending list. The change rule then runs
                // with DirectEdit false, so script writes come back through
                // SetEntityPropertyValue. The iframe is told of the change after the rule
                // completes, or at once when there is no rule.
                OnListEntityModified(entity);

                Action<object, bool> onContinue = null;
                if (iFrame != null)
                {
                    onContinue = (s, ok) => iFrame.OnListEntityChanged(entity, entity.GetPropertyName(index));
                }

                if (m_onChangeRule != null)
                {
                    string changedItemName = entity.GetPropertyName(index);
                    changedItemName = ListRowVariable.MakeWoodfordName(changedItemName, entity);

                    var entityVar = new ListEntityVariable(entity, this, new SimpleVariable("DirectEdit", false));
                    var configVar = new ConfigurationVariable(Configuration.Instance.Settings);
                    var changedItemVar = new SimpleVariable("ChangedItem", changedItemName);
                    var ivars = new Dictionary<string, IVariable>
                        {
                            {"Entity", entityVar},
                            {"Configuration", configVar},
                            {"Shared", new TemplateSelectorSharedVariable(entity)},
                            {"ChangedItem", changedItemVar}
                        };

                    RunScript(ref m_onChangeRule, ivars, onContinue);
                }
                else if (onContinue != null)
                    onContinue(null, true);
            }
        }

        /// <summary>
        /// Script-side entity variable that sends writes into the list's edit path when the entity
        /// is pending or DirectEdit is false. path[1] is the item name; unknown names and other
        /// cases fall back to the base behaviour. These writes use PostAction only, so they never
        /// trigger an immediate save.
        /// </summary>
        class ListEntityVariable : EntityVariable
        {
            EntityList<TEntity> m_list;
            SimpleVariable m_directEdit;

            public ListEntityVariable(DynamicEntity entity, EntityList<TEntity> list, SimpleVariable directEdit) : base(entity)
            {
                m_list = list;
                m_directEdit = directEdit;
            }

            public override void SetValue(string[] path, object value)
            {
                bool isEditableEntity = false;
                if (m_list.m_editableEntities != null)
                {
                    if (m_list.m_editableEntities.Contains<DynamicEntity>(Entity))
                    {
                        isEditableEntity = true;
                    }
                }

                bool editItem = isEditableEntity || (m_directEdit != null && false.Equals(m_directEdit.Value));
                if (editItem)
                {
                    string itemName = path[1];
                    ProcessItemName(ref itemName);

                    int index;
                    if (Entity.TryGetPropertyIndex(itemName, out index))
                    {
                        m_list.SetEntityPropertyValue((TEntity)Entity, index, value, ListCellKind.PostAction);
                        return;
                    }
                }
                base.SetValue(path, value);
            }
        }

        /// <summary>
        /// Strips the 1000 offset once: 1003 becomes 3, and 3 stays 3.
        /// </summary>
        protected static int TranslateIndex(int index)
        {
            if (index >= 1000)
            {
                index -= 1000;
            }

            return index;
        }

        protected virtual void OnListEntityModified(TEntity entity)
        {
            // Adds the entity only once, marks the list dirty, and refreshes the command so that
            // SetupCommand shows SaveList.
            if (m_editableEntities == null)
                m_editableEntities = new List<TEntity>();
            if (!m_editableEntities.Contains(entity))
                m_editableEntities.Add(entity);
            IsDirty = true;

            RefreshCommand();
        }
        
        protected override void SetupCommand()
        {
            base.SetupCommand();
            // SaveList is offered only while entities are pending, and it runs ValidateAndSave
            // with no continuation.
            if (m_editableEntities != null && m_editableEntities.Count > 0)
            {
                SecondaryCommand = UI.Command.Create<string>("", "SaveList", _ => ValidateAndSave(null));
            }
            else
            {
                SecondaryCommand = null;
            }
        }

        public override string ValidateAsync(DynamicEntity entity, Action<string> validationError)
        {
            // Returns null when validation of the pending list has gone asynchronous, with the
            // outcome delivered to the callback. Returns "OK" when there is nothing to validate,
            // either because there is no rule and no iframe, or because nothing is pending.
            if (m_onSaveRule != null || ActiveIFrame != null)
            {
                if (m_editableEntities != null && m_editableEntities.Count > 0)
                {
                    InternalValidateAsync(0, m_editableEntities, null, validationError);
                    return null;
                }
            }

            return "OK";
        }

        /// <summary>
        /// Walks the entities from startIndex, running the save rule for each one. The variables
        /// dictionary is built once and retargeted by swapping Entity and Shared. A synchronous
        /// result continues the loop, while an asynchronous one resumes by recursion from the
        /// callback with the next index. The callback receives null on success and text on failure.
        /// </summary>
        protected void InternalValidateAsync(int startIndex, List<TEntity> entities, Dictionary<string, IVariable> vars, Action<string> validationError)
        {
            if (m_onSaveRule != null)
            {
                while (startIndex < entities.Count)
                {
                    TEntity ent = entities[startIndex];
                    if (vars == null)
                    {
                        var entityVar = new EntityVariable(ent);
                        var configVar = new ConfigurationVariable(Configuration.Instance.Settings);
                        var errorVar = new SimpleVariable("ErrorMessage", null);
                        var warningVar = new SimpleVariable("WarningMessage", null);
                        vars = new Dictionary<string, IVariable>
                        {
                            {"Entity", entityVar},
                            {"Configuration", configVar},
                            {"ErrorMessage", errorVar},
                            {"WarningMessage", warningVar},
                            {"Shared", new TemplateSelectorSharedVariable(ent)}
                        };
                    }
                    else
                    {
                        ((EntityVariable)vars["Entity"]).Entity = ent;
                        ((TemplateSelectorSharedVariable)vars["Shared"]).Entity = ent;
                    }

                    // A failed rule reports an empty error, which SayErrorText does not show. The
                    // first ErrorMessage stops the walk. A WarningMessage asks Yes or No: Yes
                    // (result 0) resumes at the next entity, and No stops with no further
                    // callback.
                    Func<bool, bool> ruleResultHandler = delegate(bool result)
                        {
                            if (!result)
                            {
                                validationError("");
                                return false;
                            }
                            string errors = (string)((SimpleVariable)vars["ErrorMessage"]).Value;
                            if (!string.IsNullOrEmpty(errors))
                            {
                                validationError(errors); // stop on the first error
                                return false;
                            }
                            string warnings = (string)((SimpleVariable)vars["WarningMessage"]).Value;
                            if (!string.IsNullOrEmpty(warnings))
                            {
                                warnings = Engine.GetRuleLocalizedText(warnings);
                                // ask the user about warning
                                ListView.Form.MessageBox(
                                    r =>
                                    {
                                        if (r == 0)
                                        {
                                            InternalValidateAsync(startIndex + 1, entities, vars, validationError);
                                        }
                                    },
                                    warnings,
                                    false,
                                    null,
                                    Localization.Get("Cmd.Yes"),
                                    Localization.Get("Cmd.No")
                                     );
                                return false;
                            }

                            return true;
                        };

                    // asyncResult is false while Execute runs, so a callback fired synchronously
                    // during Execute is ignored and the returned value is handled below instead.
                    // Only when Execute returns null does a later callback find HasValue false and
                    // carry on the chain.
                    bool? asyncResult = false;
                    asyncResult = RunScript(ref m_onSaveRule, vars, (a, result) =>
                        {
                            if (!asyncResult.HasValue)
                            {
                                if (ruleResultHandler(result))
                                {
                                    InternalValidateAsync(startIndex + 1, entities, vars, validationError);
                                }
                            }
                        });

                    if (!asyncResult.HasValue)
                    {
                        return;
                    }

                    if (!ruleResultHandler(asyncResult.Value))
                    {
                        return;
                    }

                    startIndex++;
                }
            }

            // The iframe validates the whole list only after the rule has passed every entity, or
            // when there is no rule. "OK" reports success, any other text reports an error, and
            // null reports nothing here.
            if ((m_onSaveRule == null || startIndex == entities.Count) && ActiveIFrame != null)
            {
                var interMsg = ActiveIFrame.ValidateListAsync(entities, validationError);
                if (interMsg == "OK")
                {
                    validationError(null);
                    return;
                }
                if (interMsg != null)
                {
                    validationError(interMsg);
                }
                return;
            }
            validationError(null);
        }

        protected bool RunCellClickRule(TEntity entity, Action continuation, string changedItemName, object listRule)
        {
            // Returns false when no item name is known, so editing proceeds normally; otherwise
            // the rule runs and true is returned at once. When Handled stays false, the
            // continuation reopens the editor. When the script sets DirectEdit to true, the entity
            // is validated and saved on its own, and the continuation runs only after a save
            // without error.
            if (!string.IsNullOrEmpty(changedItemName))
            {
                var directEdit = new SimpleVariable("DirectEdit", false);
                var entityVar = new ListEntityVariable(entity, this, directEdit);
                var configVar = new ConfigurationVariable(Configuration.Instance.Settings);
                var changedItemVar = new SimpleVariable("ChangedItem", changedItemName);
                var handlerVar = new SimpleVariable("Handled", false);
                var vars = new Dictionary<string, IVariable>
                               {
                                   {"Entity", entityVar},
                                   {"Configuration", configVar},
                                   {"Shared", new TemplateSelectorSharedVariable(entity)},
                                   {"ChangedItem", changedItemVar},
                                   {"Handled", handlerVar},
                                   {"DirectEdit", directEdit}
                               };
                RunScript(ref listRule, vars,
                    (a, success) =>
                        {
                            Action continueWith = null;
                            if (success && false.Equals(handlerVar.Value))
                            {
                                continueWith = continuation;
                            }
                            // A DirectEdit value cleared by the script is treated as false.
                            if (directEdit.Value == null)
                            {
                                directEdit.Value = false;
                            }
                            if (success && true.Equals(directEdit.Value))
                            {
                                InternalValidateAsync(0, new List<TEntity> { entity }, null, err =>
                                    {
                                        if (err == null)
                                        {
                                            // no errors => save standalone
                                            entity.SaveInstance(ex =>
                                                {
                                                    if (ex == null && continueWith != null)
                                                    {
                                                        continueWith();
                                                    }
                                                    SayError(ex);
                                                }, () => ListView.Form.ShowLocalizedWait("Msg.Saving"));
                                        }
                                        else
                                        {
                                            SayErrorText(err);
                                        }
                                    });
                            }
                            else
                            {
                                entity.OnEntityChanged();
                                if (continueWith != null)
                                {
                                    // open OnActionClick handler again with postponed action => control scrolled to original place
                                    continueWith();
                                }
                            }
                        });
                return true;
            }
            return false;
        }

        protected bool? RunScript(ref object rule, Dictionary<string, IVariable> vars, Action<object, bool> continueWith)
        {
            // Returns Execute's result, where null means the script is still running, or false
            // when setup fails after the error text is shown. The counter rises only once setup
            // has produced a context. A supplied continuation runs after OnScriptCompleted.
            var actions = new ExternalActions(ListView.Form);
            Action<object, bool> onComplete = OnScriptCompleted;
            if (continueWith != null)
            {
                onComplete = (sender, success) =>
                    {
                        OnScriptCompleted(sender, success);
                        continueWith(sender, success);
                    };
            }
            var context = Engine.Setup(ref rule, EntityName, vars, actions, onComplete);
            if (context == null)
            {
                ListView.Form.SayText("Error applying List Rule. See About Log.");
                return false;
            }

            m_runningScripts++;
            return context.Execute();
        }

        void OnScriptCompleted(object sender, bool success)
        {
            // Balances the counter from RunScript. A failed script is logged with the list's
            // entity name and reported on the form when one exists.
            m_runningScripts--;
            if (!success)
            {
                Engine.Log(null, "List:" + EntityName + "|Rule", null);
                IForm form = ListView.Form;
                if (form != null)
                {
                    form.SayText("Error applying Form Rule. See About Log.");
                }
            }
        }

        public override void ValidateAndSave(Action continueWith)
        {
            // A null result means validation went asynchronous and the callback will finish the
            // work. "OK" saves at once, and any other text is shown as an error.
            string error = ValidateAsync(null, err =>
            {
                if (err != null)
                {
                    SayErrorText(err);
                }
                else
                {
                    SaveStandalone(continueWith);
                }
            });
            if (error == null)
            {
                return;
            }
            if (error != "OK")
            {
                SayErrorText(error);
            }
            else
            {
                SaveStandalone(continueWith);
            }
        }

        static string GetRuleLocalizedText(string text)
        {
            // A leading '@' marks a localization key, so "@Msg.X" resolves
            // Localization.Get("Msg.X"). Text is indexed directly, so callers pass non-empty
            // strings.
            if (text[0] == '@')
            {
                text = Localization.Get(text.Substring(1));
            }
            return text;
        }

        protected void SayErrorText(string errorMessage)
        {
            // Messages are shown only while the list is loaded and has a form. Empty messages,
            // such as the one from a failed rule, stay silent.
            if (!string.IsNullOrEmpty(errorMessage) && ListView != null && ListView.Form != null && IsLoaded)
            {
                errorMessage = GetRuleLocalizedText(errorMessage);
                ListView.Form.SayText(errorMessage);
            }
        }

        public override void Clear()
        {
            // Pending edits are dropped before the base clears the list.
            m_editableEntities = null;
            base.Clear();
        }

        private void SaveStandalone(Action continueWith)
        {
            // Sends every pending entity in one SaveMultipleRequest, using the first entity's
            // IsOnline flag. On an exception the error is shown and the pending list stays for a
            // retry. On success the pending list is cleared, IsDirty is reset, SaveList disappears
            // and the continuation runs. With nothing pending, continueWith is never called.
            if (m_editableEntities != null && m_editableEntities.Count > 0)
            {
                OnlineRepository.AddRequest(new SaveMultipleRequest
                    {
                        WaitWindow = ListView.Form.ShowLocalizedWait("Msg.Saving"),
                        Entities = m_editableEntities.Cast<DynamicEntity>().ToList(),
                        ContinueWith = continueWith,
                        Callback = x =>
                            {
                                var request = (SaveMultipleRequest)x;
                                if (request.Exception != null)
                                {
                                    SayError(request.Exception);
                                    return;
                                }
                                m_editableEntities = null;
                                IsDirty = false;
                                RefreshCommand();
                                if (request.ContinueWith != null)
                                {
                                    request.ContinueWith();
                                }
                            }
                    }, m_editableEntities[0].IsOnline);
            }
        }
        
        public override void Save()
        {
            if (m_editableEntities != null && m_editableEntities.Count > 0)
            {
                // When the list belongs to a relationship with a target, the pending entities are
                // attached to that target as a child collection. The name combines "Private-", the
                // entity name and this list's hash code, so each list instance uses its own name.
                // The pending list is then cleared in either case.
                if (Relationship != null && Relationship.Target != null)
                {
                    string relationshipName = "Private-" + EntityName + GetHashCode();
                    var target = (DynamicEntity)Relationship.Target;
                    var newEntities = new DynamicEntityCollection();
                    newEntities.AddRange(m_editableEntities);
                    target.SetChildrenCollection(newEntities, relationshipName, EntityName);
                }
                m_editableEntities = null;
            }
        }

        public override IEnumerable<DynamicEntity> GetEditedEntities()
        {
            // Returns null when nothing is pending.
            return m_editableEntities;
        }

        protected void CommunicationExecute(DynamicEntity entity, PlatformAction action, string address)
        {
            // New entities are not passed on as the related record. For email without a related
            // record, the primary name is put in front of the address: name N and address A become
            // "N <A>".
            DynamicEntity relatedEntity = entity;
            if (relatedEntity != null && relatedEntity.IsNew) relatedEntity = null;

            if (action == PlatformAction.Email && relatedEntity == null)
            {
                string nameProperty = entity.Meta.PrimaryFieldName;
                if (nameProperty != null)
                {
                    string name = entity.TryGetValue<string>(nameProperty);
                    if (!string.IsNullOrEmpty(name))
                    {
                        address = name + " <" + address + ">"; 
                    }
                }
            }
            Communication.Execute(relatedEntity, action, address, ListView.Form);
        }

        #region IEntityList Members
        /// <summary>
        /// The runtime type behind the generic parameter, for callers that only see the untyped
        /// list.
        /// </summary>
        public override Type EntityType
        {
            get { return typeof(TEntity); }
        }
        #endregion
    }
}
