/*
 * Builds a full-screen editor in which each filter condition on one entity is a card with a field
 * combo, an operator combo and value editors. Initialize builds the field sources and styles, then
 * the grid and the add-condition view, and then loads the conditions extracted from Filter. Each
 * edit goes through OnItemChanged, which updates the card's Condition and rebuilds its value
 * editors on the next UI cycle. Editors bind only when the user leaves them, so
 * SyncConditionValues copies pending values before a count query, an apply or a save.
 * OnConditionsChanged renumbers the card headers and restarts a debounce timer that asks
 * CountCallback for a record count.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq;
using Renvaren.UI;
using Renvaren.Common;
using System.Threading;
using System.Collections;

namespace MobileCrm.UI.FilterEditor
{
    /// <summary>
    /// The public properties are read by Initialize and the methods it calls, so they need their
    /// values before the form initializes. EntityName is the only IEntityController member defined
    /// here.
    /// </summary>
    public class FilterDialogForm : FormController, IEntityController
    {
        /// <summary>
        /// CreateFieldsSource builds an EntityConditionGroup from this; every condition created
        /// here uses that group as its Parent.
        /// </summary>
        public MetaEntity Meta { get; set; }
        /// <summary>
        /// When null, every field of the group is offered. Otherwise a field whose LogicalName is
        /// not listed is left out of both the initial and the full combo source.
        /// </summary>
        public IList<string> AllowedFields { get; set; }
        public IList<string> ViewFields { get; set; }	// subset of fields to show by default
        /// <summary>
        /// Serialize.ExtractConditions reads the initial conditions from this, matched against
        /// m_group.
        /// </summary>
        public Filter Filter { get; set; }
        /// <summary>
        /// Called with the synchronized conditions, in card order, when Done is pressed and after a
        /// successful save.
        /// </summary>
        public Action<List<Condition>> ApplyCallback { get; set; }
        /// <summary>
        /// Gets the conditions and a callback that receives the count; a negative count is shown as
        /// "?". The returned IDisposable is disposed to drop a request that is still running before
        /// a new one starts and when the form closes. When null, no count row is created.
        /// </summary>
        public Func<List<Condition>, Action<int>, IDisposable> CountCallback { get; set; }
        /// <summary>
        /// When set, the action menu offers "Save as view". The callback receives the conditions
        /// and the trimmed name from SaveViewDialog.
        /// </summary>
        public Action<List<Condition>, string> SaveCallback { get; set; }

        /// <summary>
        /// Null when Meta is null. SaveAsView uses it to propose the next new view name.
        /// </summary>
        public string EntityName
        {
            get { return Meta == null ? null : Meta.Name; }
        }

        /// <summary>
        /// The order matters. AddCondition reads m_fieldsSource and the item styles, so both must
        /// exist before any card. The add view is inserted into m_gridView, so the grid comes
        /// first. Conditions load last so that cards are placed into a finished layout.
        /// </summary>
        protected override void Initialize()
        {
            m_form.PlacementPolicy = FormPlacementPolicy.Fullscreen;
            m_form.Caption = Localization.Get("Cmd.Filter");
            // Done is the secondary command. The primary slot holds the action menu built by
            // CreateActionCommand.
            m_form.SecondaryCommand = CommandFactory.Create<FilterDialogForm>(this, "FilterOK", Localization.Get("Cmd.Done"),
                f => f.ApplyAndClose());

            m_form.PrimaryCommand = CreateActionCommand();

            CreateFieldsSource();
            GetItemStyles();

            CreateGridView();
            CreateAddConditionView();

            LoadInitialConditions();
            base.Initialize();
        }

        /// <summary>
        /// Example: allowed fields A, B, C and ViewFields [B] give m_fieldsSource [B],
        /// m_allFieldsSource [A, B, C] and m_hasHiddenFields true. Both lists hold the same
        /// ComboBoxOption instances, so a field's option is the same object in either combo source.
        /// </summary>
        private void CreateFieldsSource()
        {
            m_group = new EntityConditionGroup(Meta);
            m_fieldsSource = new List<ComboBoxOption>();
            m_allFieldsSource = new List<ComboBoxOption>();
            foreach (var field in m_group.Fields)
            {
                if (AllowedFields != null && !AllowedFields.Contains(field.LogicalName))
                {
                    continue;
                }
                var option = new ComboBoxOption(field.DisplayName, field);
                m_allFieldsSource.Add(option);

                // add to the initial source only fields shown in the view
                if (ViewFields != null && ViewFields.Contains(field.LogicalName))
                {
                    m_fieldsSource.Add(option);
                }
            }

            // if there are no initial fields, use all allowed fields
            if (m_fieldsSource.Count == 0)
            {
                // Both fields now refer to the same list instance, so m_hasHiddenFields below
                // becomes false and no "Show all fields" entry is added.
                m_fieldsSource = m_allFieldsSource;
            }

            // the field combo offers fields beyond the view only when some exist
            m_hasHiddenFields = m_fieldsSource.Count < m_allFieldsSource.Count;
        }
        #region FlexiGridView
        private void CreateGridView()
        {
            // MaxColumns 1 stacks the cards vertically. IsSingleCardExpand works together with
            // ExpandOnlyCard so that only the card being edited is open.
            m_gridView = (IFlexiGridView)m_form.CreateView(typeof(IFlexiGridView), null, null);
            m_gridView.AllowTabBar = false;
            m_gridView.IsFlexible = true;
            m_gridView.IsLayoutStrict = true;
            m_gridView.MaxColumns = 1;			// never two condition cards side by side
            m_gridView.IsSingleCardExpand = true;
            m_gridView.BackgroundColor = (int)Platform.Instance.AppStyle.FormBackground;
            m_form.InsertView(0, m_gridView);
        }

        private void CreateAddConditionView()
        {
            // Holds the optional result-count row and the add-condition button, under the name
            // "add". Card views are named "c" plus the card id.
            m_addView = (IDetailView)m_form.CreateView(typeof(IDetailView), "add", null);

            // result count of the current conditions
            if (CountCallback != null)
            {
                // CreateItem may return null. In that case m_countItem stays null and
                // ScheduleCountUpdate and UpdateCount do nothing.
                var countItem = m_addView.CreateItem(typeof(IDetailItemSeparator));
                if (countItem != null)
                {
                    countItem.Name = "count";
                    countItem.Label = FormatCount("...");
                    m_addView.AddItem(countItem, ControllerFactory.Instance.SystemFilterResultStyle);
                    m_countItem = countItem;
                }
            }

            IDetailItemButton button = m_addView.CreateItem<IDetailItemButton>();
            button.Name = "addCondition";
            button.ClickText = "+  " + Localization.Get("AdvancedFind.AddCondition");
            // Passing null makes AddCondition build a default condition on the first initial
            // field, with refresh enabled.
            button.Handler = new SimpleLinkItemHandler { ClickCallback = (o, s) => AddCondition(null) };
            m_addView.AddItem(button, ControllerFactory.Instance.SystemFilterButtonStyle);
            m_gridView.InsertAt(-1, m_addView, 0, true, GridUnit.Logical(-1));
            (m_gridView as IFlexiGridView2)?.SetViewFlat(m_addView);
        }

        /// <summary>
        /// Uses the localized format when one exists, otherwise the default text. For example,
        /// FormatCount(42) with the default text gives "Result: 42 records". "..." marks a count
        /// that is pending.
        /// </summary>
        private static string FormatCount(object count)
        {
            return string.Format(Localization.GetTextOrDefault("AdvancedFind.ResultCount", "Result: {0} records"), count);
        }

        /// <summary>
        /// The label switches to "..." at once and the query waits CountDelay (500 ms). The period
        /// of Timeout.Infinite makes the timer fire once, and each later call pushes it back. So
        /// five edits within half a second trigger one query, made 500 ms after the last edit.
        /// </summary>
        private void ScheduleCountUpdate()
        {
            if (m_countItem == null)
            {
                return;
            }
            m_countItem.Label = FormatCount("...");

            // debounce so that typing in a text field does not query on every key
            if (m_countTimer == null)
            {
                // The timer callback runs off the UI thread, so UpdateCount is posted back to the
                // form's UI thread.
                m_countTimer = new Timer(o => m_form.InvokeOnUIThread(x => UpdateCount(), null), null, CountDelay, Timeout.Infinite);
            }
            else
            {
                m_countTimer.Change(CountDelay, Timeout.Infinite);
            }
        }

        private void UpdateCount()
        {
            // The property is read once into a local so the null check and the call use the same
            // delegate.
            var callback = CountCallback;
            if (m_countItem == null || callback == null)
            {
                return;
            }

            // the value editors are bound lazily when leaving a field, so current conditions must be synchronized first
            StopCountRequest();
            // Any request still running is dropped before the new one starts, so a late, stale
            // result cannot overwrite the label.
            SyncConditionValues();
            m_countRequest = callback.Invoke(m_cards.Select(c => c.Condition).ToList(), count =>
            {
                // The form close sets m_countItem to null, so a result that arrives after closing
                // is ignored.
                if (m_countItem != null)
                {
                    m_countItem.Label = FormatCount(count < 0 ? (object)"?" : count);
                }
            });
        }

        private void StopCountRequest()
        {
            // Sets the field to null after disposing, so a second call does not dispose again.
            if (m_countRequest != null)
            {
                m_countRequest.Dispose();
                m_countRequest = null;
            }
        }
        #endregion

        /// <summary>
        /// Cards are added with refresh false to avoid an expand and a count query for each one. A
        /// single ExpandOnlyCard and OnConditionsChanged follow at the end.
        /// </summary>
        private void LoadInitialConditions()
        {
            foreach (var condition in Serialize.ExtractConditions(Filter, m_group))
            {
                AddCondition(condition, false);
            }

            // always show at least one condition
            if (m_cards.Count == 0)
            {
                // AddCondition returns early when no field is allowed. The dialog then has no
                // cards, and ExpandOnlyCard(null) collapses nothing.
                AddCondition(null, false);
            }

            // The last card is expanded and all others are collapsed. With one default card, that
            // card is expanded.
            ExpandOnlyCard(m_cards.LastOrDefault());
            OnConditionsChanged();
        }

        /// <summary>
        /// m_countItem is cleared first so that a pending count callback or timer tick finds no
        /// label and does nothing. The timer is then disposed and the handlers of every view are
        /// detached.
        /// </summary>
        protected override void OnFormClosed(object sender, EventArgs e)
        {
            m_countItem = null;
            StopCountRequest();
            if (m_countTimer != null)
            {
                m_countTimer.Dispose();
                m_countTimer = null;
            }
            if (m_addView != null)
            {
                ClearItemHandlers(m_addView);
            }
            foreach (var card in m_cards)
            {
                card.View.ItemChanged -= OnItemChanged;
                ClearItemHandlers(card.View);
            }
            base.OnFormClosed(sender, e);
        }

        /// <summary>
        /// ResetValueItems keeps items below this index and removes everything from it onward.
        /// </summary>
        private const int ValueItemIndex = 2;	// a condition card: [0] field, [1] operator, [2]+ value

        private void ApplyAndClose()
        {
            // Values still being edited would otherwise not reach the callback, because binding
            // happens only when the user leaves an editor.
            SyncConditionValues();
            if (ApplyCallback != null)
            {
                ApplyCallback.Invoke(m_cards.Select(c => c.Condition).ToList());
            }
            CloseForm();
        }

        // binding normally happens on ItemLeave; this catches values still in edit mode on Apply/Save
        private void SyncConditionValues()
        {
            // Options operators take their value from the item only through the inline controller
            // path. In the dialog path, SelectPicklistOptionsDialog writes SelectedValues directly
            // onto the Condition. Value2 is copied only when a second editor exists.
            foreach (var card in m_cards)
            {
                var condition = card.Condition;
                if (IsOptionsOperator(condition))
                {
                    if (card.OptionsController != null && card.ValueItem != null)
                    {
                        condition.SelectedValues = card.ValueItem.Value as string;
                    }
                    continue;
                }
                if (card.ValueItem != null)
                {
                    TrySetConditionValue(condition, card.ValueItem.Value, false);
                }
                if (card.ValueItem2 != null)
                {
                    TrySetConditionValue(condition, card.ValueItem2.Value, true);
                }
            }
        }

        /// <summary>
        /// With no allowed fields nothing is added. A null condition becomes the first initial
        /// field with the first operator from its default (short) list; if that list is empty, the
        /// operator keeps its default value.
        /// </summary>
        private void AddCondition(Condition condition, bool refresh = true)
        {
            if (m_fieldsSource.Count == 0)
            {
                return;
            }
            if (condition == null)
            {
                condition = new Condition { Parent = m_group, Property = (ConditionProperty)m_fieldsSource[0].Value };
                var fieldOperators = GetOperators(condition.Property.Meta, false);
                if (fieldOperators.Count > 0)
                {
                    condition.Operator = (ConditionOperator)fieldOperators[0].Value;
                }
            }
            // Ids only grow, starting at 1, so view names such as "c1" and "c2" stay unique after
            // cards are deleted.
            Card card = new Card { Id = ++m_cardId, Condition = condition };
            // A condition loaded with a non-default operator needs the full operator list, or its
            // operator would be missing from the combo.
            card.ShowAllOperators = !Condition.IsDefaultOperator(condition.Property.Meta, condition.Operator);
            // The same applies to a field that is not in the initial source. The comparison relies
            // on the options holding the group's ConditionProperty objects.
            card.ShowAllFields = !m_fieldsSource.Any(kv => kv.Value == condition.Property);
            var cb = (IDetailView)m_form.CreateView(typeof(IDetailView), "c" + card.Id, null);
            card.View = cb;
            // The view is inserted at the current card count, before the card is added to m_cards,
            // so it follows the existing cards.
            m_gridView.InsertAt(m_cards.Count, cb, ValueItemIndex, true, GridUnit.Logical(-1));
            m_cards.Add(card);

            // attribute field
            var cbFields = cb.CreateItem<IDetailItemComboBox>();
            cbFields.Name = "field";
            cbFields.DisplayMember = "Key";
            cbFields.ValueMember = "Value";
            cbFields.ListDataSource = BuildFieldSource(card.ShowAllFields);
            cbFields.Value = condition.Property;
            card.FieldCombo = cbFields;

            // Field and operator are always items 0 and 1. ValueItemIndex depends on this order.
            cb.AddItem(cbFields, m_filledDropdownStyle);

            // operator
            var cbOperators = cb.CreateItem<IDetailItemComboBox>();
            cbOperators.Name = "operator";
            cbOperators.DisplayMember = "Key";
            cbOperators.ValueMember = "Value";
            cbOperators.ListDataSource = BuildOperatorSource(condition.Property.Meta, card.ShowAllOperators);
            cbOperators.Value = condition.Operator;
            card.OperatorCombo = cbOperators;

            cb.AddItem(cbOperators, m_dropdownStyle);

            // The lambda captures this card, so Delete removes exactly this view even after other
            // cards are removed.
            var deleteCommand = CommandFactory.Create<FilterDialogForm>(this, "Delete", Localization.Get("Cmd.Delete"),
                                                                        f => f.RemoveCondition(card));
            m_gridView.UpdateCommands(cb, deleteCommand, null);

            cb.DataSource = this;
            cb.ItemChanged += OnItemChanged;

            // Value editors are added after the two combos so that they start at ValueItemIndex.
            CreateValueItems(card);

            if (refresh)
            {
                // Only a user-added card expands and refreshes here. LoadInitialConditions does
                // this once for the whole batch.
                ExpandOnlyCard(card);
                OnConditionsChanged();
            }
        }

        // only one condition card can be expanded at a time
        private void ExpandOnlyCard(Card card)
        {
            // Passing null collapses every card. Nothing happens when the grid does not implement
            // IFlexiGridView2.
            var view = m_gridView as IFlexiGridView2;
            if (view == null)
            {
                return;
            }
            foreach (var c in m_cards)
            {
                view.ExpandView(c.View, c == card);
            }
        }

        /// <summary>
        /// Unlike ClearAllConditions, this does not add a replacement, so deleting the last card
        /// leaves the dialog with no conditions.
        /// </summary>
        private void RemoveCondition(Card card)
        {
            RemoveCard(card);
            OnConditionsChanged();
        }

        private void RemoveCard(Card card)
        {
            // The handler is detached and the data source cleared before removal, so the closing
            // view cannot raise OnItemChanged or reach this controller.
            var cardView = card.View;
            cardView.ItemChanged -= OnItemChanged;
            cardView.DataSource = null;
            ClearItemHandlers(cardView);
            m_gridView.RemoveView(cardView);
            (cardView as IDisposable)?.Dispose();
            m_cards.Remove(card);
        }

        private ICommand CreateActionCommand()
        {
            // The commands are told apart by Name in ExecuteActionCommand. "Clear filter" is
            // always present; "Save as view" appears only with SaveCallback.
            var commands = new List<FormCommand>();
            if (SaveCallback != null)
            {
                commands.Add(new FormCommand
                {
                    Name = SaveViewCommand,
                    Label = Localization.GetTextOrDefault("AdvancedFind.SaveAsView", "Save as view"),
                    IsEnabled = true
                });
            }
            commands.Add(new FormCommand
            {
                Name = ClearFilterCommand,
                Label = Localization.Get("Cmd.ClearFilter"),
                IsEnabled = true
            });
            return new FormCommandAdapter(m_form, ExecuteActionCommand, commands.ToArray(), "Action");
        }

        private void ExecuteActionCommand(FormCommand command)
        {
            if (command.Name == SaveViewCommand)
            {
                SaveAsView();
            }
            else if (command.Name == ClearFilterCommand)
            {
                ClearAllConditions();
            }
        }

        // saving also applies the current conditions and closes the dialog
        private void SaveAsView()
        {
            // The conditions are captured before the dialog opens. If the name dialog is cancelled
            // (DialogResult false), nothing is saved and this form stays open. After saving,
            // ApplyAndClose syncs again and passes the current cards to ApplyCallback.
            var callback = SaveCallback;
            if (callback == null)
            {
                return;
            }
            SyncConditionValues();
            var conditions = m_cards.Select(c => c.Condition).ToList();
            var dlg = new SaveViewDialog { ViewName = ViewParser.GetNextNewViewName(EntityName) };
            dlg.Form.FormClosed += (o, e) =>
            {
                if (!dlg.DialogResult)
                {
                    return;
                }
                callback(conditions, dlg.ViewName);
                ApplyAndClose();
            };
            dlg.ShowModal(Form);
        }

        private void ClearAllConditions()
        {
            // Iterating backwards keeps the indices of the remaining cards valid while RemoveCard
            // shrinks the list.
            for (int i = m_cards.Count - 1; i >= 0; i--)
            {
                RemoveCard(m_cards[i]);
            }
            // Leaves one default card. Its refresh also renumbers the headers and schedules a new
            // count.
            AddCondition(null);
        }

        private static void ClearItemHandlers(IDetailView view)
        {
            // Only link items carry handlers. Setting them to null drops their references to cards
            // and this controller.
            for (int i = 0; i < view.Count; i++)
            {
                var link = view[i] as IDetailItemLink;
                if (link != null)
                {
                    link.Handler = null;
                }
            }
        }

        #region Value items
        private void CreateValueItems(Card card)
        {
            // The old editors are always removed first. An operator without a value leaves no
            // editor and clears the stored values. In and NotIn on a field with options get one
            // options item. Every other case gets typed editors.
            ResetValueItems(card);
            Condition condition = card.Condition;
            if (!condition.HasValue)
            {
                condition.ClearValues();
                return;
            }
            if (IsOptionsOperator(condition))
            {
                card.ValueItem = CreateOptionsItem(card);
                return;
            }
            CreateTypedValueItems(card);
        }

        private static void ResetValueItems(Card card)
        {
            var view = card.View;
            // Removing at the fixed index repeatedly works because later items shift down. For
            // example, a view with 4 items loses items 2 and 3 and keeps field and operator.
            while (view.Count > ValueItemIndex)
            {
                var link = view[ValueItemIndex] as IDetailItemLink;
                if (link != null)
                {
                    link.Handler = null;
                }
                view.RemoveItem(ValueItemIndex);
            }
            card.ValueItem = null;
            card.ValueItem2 = null;
            card.OptionsController = null;
        }

        private void CreateTypedValueItems(Card card)
        {
            var view = card.View;
            var condition = card.Condition;
            Type descType = condition.ValueType;
            MetaProperty descMeta = GetValueMeta(condition, descType);
            // Fields with options get editors that do not accept an empty value.
            bool isNullable = !condition.HasOptions;

            var valueItem = CreateValueEditor(view, descType, descMeta, isNullable);
            if (valueItem == null)
            {
                return;
            }
            card.ValueItem = valueItem;
            AddValueItem(view, valueItem, "value", condition.Value);

            // Only two-argument operators get a second editor. For any other operator, Value2 is
            // cleared so an old upper bound is not kept.
            if (Operators.Arity(condition.Operator) != 2)
            {
                condition.Value2 = null;
                return;
            }
            var valueItem2 = CreateValueEditor(view, descType, descMeta, isNullable);
            if (valueItem2 == null)
            {
                return;
            }
            card.ValueItem2 = valueItem2;
            AddValueItem(view, valueItem2, "value2", condition.Value2);
        }

        private static MetaProperty GetValueMeta(Condition condition, Type descType)
        {
            // Returning null meta makes DetailViewBuilder create a plain editor of descType
            // instead of an option-set editor. This happens for date-time operators and for
            // picklists compared as strings.
            MetaProperty descMeta = condition.Property.Meta;
            if (Operators.DateTimeOps.Contains(condition.Operator) ||
                (descType == typeof(string) && descMeta.IsPicklist))
            {
                // on these operators these types are never OptionSets
                descMeta = null;
            }
            return descMeta;
        }

        private static void ClearValue(Condition condition)
        {
            // Also clears SelectedValues, which ClearValues alone may leave set.
            condition.ClearValues();
            condition.SelectedValues = null;
        }

        private IDetailItem CreateOptionsItem(Card card)
        {
            var view = card.View;
            var condition = card.Condition;
            // Two paths exist. An inline link edits the options in place through
            // LateBindStringListController, whose lambda loads the option list only when it is
            // needed. Any other link opens SelectPicklistOptionsDialog through
            // PicklistOptionsHandler. In both paths, the item value is the SelectedValues string.
            IDetailItemLink valueItem = view.CreateItem<IDetailItemLink>();
            valueItem.Name = "value";
            valueItem.IsEnabled = true;

            var inlineItem = valueItem as IDetailItemInlineLink;
            if (inlineItem != null)
            {
                inlineItem.AllowSegmentedControl = false;
                MetaProperty meta = condition.Property.Meta;
                card.OptionsController = new LateBindStringListController(
                    view,
                    inlineItem,
                    CrmDisplayFormat.MultiLine,
                    () => meta.GetStringListOptions(null));
                inlineItem.Handler = card.OptionsController;
                inlineItem.Value = condition.SelectedValues;
            }
            else
            {
                valueItem.Handler = new PicklistOptionsHandler(this, card);
                valueItem.Value = condition.SelectedValues;
            }
            view.AddItem(valueItem, m_filledDropdownStyle);
            return valueItem;
        }

        private IDetailItem CreateValueEditor(IDetailView view, Type descType, MetaProperty descMeta, bool isNullable)
        {
            // Reference values use a single lookup limited to the property's Targets, or to no
            // targets when meta was cleared. Party lists use a lookup that can be multi-line, with
            // "activityparty" as the intersect entity. All other types come from
            // DetailViewBuilder.
            if (descType == typeof(IReference))
            {
                return CreateLookupItem(view, descMeta == null ? null : descMeta.Targets, isNullable, false, null);
            }
            if (descMeta != null && descMeta.Type == CrmType.PartyList)
            {
                return CreateLookupItem(view, descMeta.Targets, isNullable, descMeta.IsMultiParty, "activityparty");
            }
            IDetailItem valueItem = DetailViewBuilder.CreateDetailItem(view, "AdvancedFind.Value", descType, descMeta, isNullable, true);
            var textbox = valueItem as IDetailItemTextBox;
            if (textbox != null)
            {
                textbox.Kind = ItemTextBoxKind.Contact;
            }
            return valueItem;
        }

        private IDetailItemLink CreateLookupItem(IDetailView view, string[] targets, bool isNullable,
            bool isMultiParty, string intersectEntity)
        {
            // Multi-party lookups are also multi-line, so several selected parties stay visible.
            IDetailItemLink valueItem = view.CreateItem<IDetailItemLink>();
            valueItem.IsNullable = isNullable;
            valueItem.IsMultiline = isMultiParty;
            valueItem.Handler = new FilterReferenceLink(view, valueItem, targets)
            {
                IntersectEntity = intersectEntity,
                IsMultiParty = isMultiParty
            };
            return valueItem;
        }

        private class FilterReferenceLink : ItemReferenceLink
        {
            public FilterReferenceLink(IDetailView view, IDetailItemLink item, string[] targets)
                : base(view, item, false, targets, false)
            {
                // With AllowLinkClick false and an empty OnClick, the chosen record cannot be
                // opened from the filter.
                AllowLinkClick = false;
            }

            public override void OnClick(object value, bool textClick)
            {
                // clicking the lookup value does nothing
            }
        }

        private void AddValueItem(IDetailView view, IDetailItem item, string name, object value)
        {
            item.Name = name;
            // Validation is off so an editor can stay empty without blocking the form. An empty
            // value is simply a condition without a value.
            item.Validate = false;
            item.IsEnabled = true;
            var bindable = item as IDetailItemBindingTrigger;
            if (bindable != null)
            {
                // text fields are bound when leaving the field
                bindable.BindingTrigger = BindingTrigger.ItemLeave;
            }
            view.AddItem(item, GetValueItemStyle(item));
            // The value is set after the item is added, and out-of-range values are dropped by
            // TrySetFieldValue.
            TrySetFieldValue(item, value);
        }

        private IDetailViewItemStyle GetValueItemStyle(IDetailItem item)
        {
            // The type tests pick the first matching style, and a text field is the fallback.
            if (item is IDetailItemCheckBox)
            {
                return m_switchStyle;
            }
            if (item is IDetailItemLink)
            {
                return m_lookupStyle;
            }
            if (item is IDetailItemComboBox)
            {
                return m_filledDropdownStyle;
            }
            if (item is IDetailItemDateTime)
            {
                return m_dateTimeStyle;
            }
            return m_textFieldStyle;
        }
        #endregion Value items

        private void GetItemStyles()
        {
            // The styles are cached once, before any card is built, because AddCondition and
            // GetValueItemStyle use the fields.
            ControllerFactory f = ControllerFactory.Instance;
            m_dropdownStyle = f.SystemFilterDropdownStyle;
            m_filledDropdownStyle = f.SystemFilterFilledDropdownStyle;
            m_textFieldStyle = f.SystemFilterTextFieldStyle;
            m_lookupStyle = f.SystemFilterLookupStyle;
            m_dateTimeStyle = f.SystemFilterDateTimeStyle;
            m_switchStyle = f.SystemFilterSwitchStyle;
        }

        #region Event Handlers
        private void OnItemChanged(object sender, DetailViewItemArgs e)
        {
            // Cards are matched by view, so a change from a view that was already removed is
            // ignored.
            Card card = m_cards.FirstOrDefault(c => c.View == sender);
            if (card == null)
            {
                return;
            }
            Condition condition = card.Condition;
            if (e.Item == card.FieldCombo)
            {
                // The "Show all fields" entry carries a FieldCommand instead of a field. Choosing
                // it replaces the list on the next UI cycle, not inside this change event.
                if (card.FieldCombo.Value is FieldCommand)
                {
                    // expand the dropdown on the next UI cycle
                    m_form.InvokeOnUIThread(x => ExpandFields((Card)x), card);
                }
                else if (card.FieldCombo.Value is ConditionProperty field && field != condition.Property)
                {
                    // A new field makes the old values and the extended operator list invalid.
                    // UpdateOperators may therefore replace the operator before the editors are
                    // rebuilt.
                    condition.Property = field;
                    ClearValue(condition);
                    card.ShowAllOperators = false;
                    UpdateOperators(card);
                    // The editors are rebuilt on the next UI cycle, outside the change event of
                    // the combo that raised it.
                    m_form.InvokeOnUIThread(x => { CreateValueItems((Card)x); OnConditionsChanged(); }, card);
                }
            }
            else if (e.Item == card.OperatorCombo)
            {
                if (card.OperatorCombo.Value is OperatorCommand)
                {
                    // Same deferral for "Show all operators".
                    m_form.InvokeOnUIThread(x => ExpandOperators((Card)x), card);
                }
                else if (card.OperatorCombo.Value is ConditionOperator op && op != condition.Operator)
                {
                    // Changing the operator clears the values, because their shape can differ. For
                    // example, In uses a list and two-argument operators use two values.
                    condition.Operator = op;
                    ClearValue(condition);
                    m_form.InvokeOnUIThread(x => { CreateValueItems((Card)x); OnConditionsChanged(); }, card);
                }
            }
            else if (IsOptionsOperator(condition))
            {
                // In the dialog path, SelectedValues was already set by the dialog, so only the
                // headers and the count are refreshed.
                if (e.Item == card.ValueItem)
                {
                    if (card.OptionsController != null)
                    {
                        condition.SelectedValues = card.ValueItem.Value as string;
                    }
                    OnConditionsChanged();
                }
            }
            else if (e.Item == card.ValueItem)
            {
                TrySetConditionValue(condition, card.ValueItem.Value, false);
                OnConditionsChanged();
            }
            else if (e.Item == card.ValueItem2)
            {
                TrySetConditionValue(condition, card.ValueItem2.Value, true);
                OnConditionsChanged();
            }
        }

        private void UpdateOperators(Card card)
        {
            // If the current operator is not in the new list, the first one is taken. The combo
            // source is then swapped without raising OnItemChanged again.
            Condition condition = card.Condition;
            var operators = GetOperators(condition.Property.Meta, card.ShowAllOperators);
            if (operators.Count > 0 && !operators.Any(kv => kv.Value.Equals(condition.Operator)))
            {
                condition.Operator = (ConditionOperator)operators[0].Value;
            }
            SetComboSource(card, card.OperatorCombo, BuildOperatorSource(condition.Property.Meta, card.ShowAllOperators), condition.Operator);
        }

        private void ExpandOperators(Card card)
        {
            // The flag is kept on the card so that later operator refreshes for this field keep
            // the full list.
            card.ShowAllOperators = true;
            SetComboSource(card, card.OperatorCombo, BuildOperatorSource(card.Condition.Property.Meta, true), card.Condition.Operator);
        }

        private void ExpandFields(Card card)
        {
            // The full field list is cached once, so expanding only swaps the source and keeps the
            // selected property.
            card.ShowAllFields = true;
            SetComboSource(card, card.FieldCombo, BuildFieldSource(true), card.Condition.Property);
        }

        // sets the value first, then the new source, without raising change events
        private void SetComboSource(Card card, IDetailItemComboBox combo, List<ComboBoxOption> source, object value)
        {
            // The handler is detached so that neither assignment re-enters OnItemChanged and
            // starts a rebuild or a count.
            card.View.ItemChanged -= OnItemChanged;
            combo.Value = value;
            combo.ListDataSource = source;
            card.View.ItemChanged += OnItemChanged;
        }
        #endregion Event Handlers

        #region Conditions
        private void OnConditionsChanged()
        {
            // Every change to the conditions goes through here: the headers are renumbered and the
            // count is scheduled again.
            UpdateHeaders();
            ScheduleCountUpdate();
        }

        private void UpdateHeaders()
        {
            var view = m_gridView as IFlexiGridView2;
            if (view == null)
            {
                return;
            }
            // Titles are numbered from 1 in card order. For example, the second card on a field
            // labelled Name shows "2. Name".
            for (int i = 0; i < m_cards.Count; i++)
            {
                var card = m_cards[i];
                Condition condition = card.Condition;
                var title = (i + 1) + ". " + condition.FieldLabel;
                var subtitle = GetHeaderValue(condition);
                view.SetViewHeaderSubtitle(card.View, subtitle);
                view.SetViewHeaderTitle(card.View, title);
                view.SetViewHeaderWrapTitle(card.View, false);
            }
        }

        private string GetHeaderValue(Condition condition)
        {
            // An options operator counts as filled only when SelectedValues is non-empty. Other
            // operators count as filled through HasValuesAssigned. An unfilled card has no
            // subtitle.
            bool hasValue = IsOptionsOperator(condition)
                ? !string.IsNullOrEmpty(condition.SelectedValues)
                : condition.HasValuesAssigned;
            return hasValue ? condition.ValueLabel : null;
        }

        private List<KeyValuePair<string, object>> GetOperators(MetaProperty property, bool showAll = true)
        {
            // The default showAll is true, and AddCondition passes false explicitly.
            var operators = new List<KeyValuePair<string, object>>();
            Condition.FilterOperators(property, operators, showAll);
            return operators;
        }

        private List<ComboBoxOption> BuildFieldSource(bool showAll)
        {
            // The full and initial lists are returned as shared instances. The list with the extra
            // entry is a copy, so m_fieldsSource itself never gets the "Show all fields" entry.
            if (showAll)
            {
                return m_allFieldsSource;
            }
            if (!m_hasHiddenFields)
            {
                return m_fieldsSource;
            }
            var list = new List<ComboBoxOption>(m_fieldsSource)
            {
                new ComboBoxOption(Localization.GetTextOrDefault("AdvancedFind.ShowAllFields", "Show all fields"),
                    FieldCommand.ShowAll, true)
            };
            return list;
        }

        private List<ComboBoxOption> BuildOperatorSource(MetaProperty property, bool showAll)
        {
            // The "Show all operators" entry is added for every limited list, even when no
            // operators are hidden.
            var operators = GetOperators(property, showAll);
            var list = new List<ComboBoxOption>();
            foreach (var kv in operators)
            {
                list.Add(new ComboBoxOption(kv.Key, kv.Value));
            }
            if (!showAll)
            {
                list.Add(new ComboBoxOption(Localization.GetTextOrDefault("AdvancedFind.ShowAllOperators", "Show all operators"),
                    OperatorCommand.ShowAll, true));
            }
            return list;
        }

        private bool IsOptionsOperator(Condition condition)
        {
            // Both parts are required. In or NotIn on a field without options is handled as a
            // typed value.
            return condition.HasOptions && (condition.Operator == ConditionOperator.In || condition.Operator == ConditionOperator.NotIn);
        }

        // ignores values outside the supported range instead of failing
        private void TrySetConditionValue(Condition condition, object value, bool second)
        {
            // If the setter rejects the value with ArgumentOutOfRangeException, the condition
            // keeps its earlier value.
            try
            {
                if (second)
                {
                    condition.Value2 = value;
                }
                else
                {
                    condition.Value = value;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        private void TrySetFieldValue(IDetailItem item, object value)
        {
            // Date-time editors are set to the date part before the value is assigned, so only the
            // date is shown.
            try
            {
                var dt = item as IDetailItemDateTime;
                if (dt != null)
                {
                    // show date only
                    dt.Parts = ItemDateTimeParts.Date;
                }
                item.Value = value;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }
        #endregion Conditions

        /// <summary>
        /// Per-card state. Condition is the model and the item fields point into View. ValueItem2
        /// is set only for two-argument operators, and OptionsController only for inline option
        /// editing.
        /// </summary>
        private class Card
        {
            public int Id;
            public Condition Condition;
            public IDetailView View;
            public IDetailItemComboBox FieldCombo;
            public IDetailItemComboBox OperatorCombo;
            public IDetailItem ValueItem;
            public IDetailItem ValueItem2;
            public BaseStringListController OptionsController;
            public bool ShowAllOperators;
            public bool ShowAllFields;
        }

        /// <summary>
        /// Used when the options item is not inline. Clicking it opens SelectPicklistOptionsDialog,
        /// which edits the Condition directly.
        /// </summary>
        private class PicklistOptionsHandler : IDetailViewItemDelegate
        {
            public PicklistOptionsHandler(FilterDialogForm owner, Card card)
            {
                m_owner = owner;
                m_card = card;
            }

            public void OnClick(object value, bool textClick)
            {
                Condition condition = m_card.Condition;
                var dlg = new SelectPicklistOptionsDialog(condition);
                dlg.Form.FormClosed += (o, e) =>
                {
                    // The card's editors may have been rebuilt while the dialog was open, so the
                    // current ValueItem is read when the dialog closes.
                    if (m_card.ValueItem != null)
                    {
                        m_card.ValueItem.Value = condition.SelectedValues;
                    }
                };
                dlg.ShowModal(m_owner.Form);
            }

            public string FormatValue(object value)
            {
                // The displayed text ignores the value it is given and always comes from the
                // condition's own label.
                return m_card.Condition.ValueLabel;
            }

            private readonly FilterDialogForm m_owner;
            private readonly Card m_card;
        }

        /// <summary>
        /// DialogResult becomes true only through Apply, so closing the dialog any other way counts
        /// as cancel in SaveAsView.
        /// </summary>
        private class SaveViewDialog : FormController
        {
            public string ViewName { get; set; }
            public bool DialogResult { get; private set; }

            protected override void Initialize()
            {
                m_form.Caption = Localization.GetTextOrDefault("AdvancedFind.SaveAsView", "Save as view");
                m_form.PrimaryCommand = CommandFactory.Create<SaveViewDialog>(this, "Ok", Localization.Get("Cmd.Save"),
                    d => d.Apply());

                var view = (IDetailView)m_form.CreateView(typeof(IDetailView), "name", null);
                m_nameItem = view.CreateItem<IDetailItemTextBox>();
                m_nameItem.Name = "viewName";
                m_nameItem.Label = Localization.GetTextOrDefault("AdvancedFind.ViewName", "Name");
                m_nameItem.Value = ViewName;
                view.AddItem(m_nameItem, ControllerFactory.Instance.SystemTextFieldStyle);
                m_form.InsertView(0, view);
                base.Initialize();
            }

            private void Apply()
            {
                // A blank or whitespace-only name keeps the dialog open. For example, "  Open
                // deals " is stored as "Open deals".
                var name = m_nameItem.Value as string;
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(name.Trim()))
                {
                    return;
                }
                ViewName = name.Trim();
                DialogResult = true;
                CloseForm();
            }

            private IDetailItemTextBox m_nameItem;
        }

        /// <summary>
        /// Marker values that sit in the combo sources beside real fields and operators.
        /// OnItemChanged tells them apart by type.
        /// </summary>
        private enum FieldCommand
        {
            ShowAll
        }

        private enum OperatorCommand
        {
            ShowAll
        }

        /// <summary>
        /// Card order is the order of the views in the grid, of the header numbers and of the
        /// conditions given to every callback.
        /// </summary>
        private readonly List<Card> m_cards = new List<Card>();
        private IDetailViewItemStyle m_dropdownStyle;
        private IDetailViewItemStyle m_filledDropdownStyle;
        private IDetailViewItemStyle m_textFieldStyle;
        private IDetailViewItemStyle m_lookupStyle;
        private IDetailViewItemStyle m_dateTimeStyle;
        private IDetailViewItemStyle m_switchStyle;
        private IFlexiGridView m_gridView;
        private IDetailView m_addView;
        private EntityConditionGroup m_group;
        private List<ComboBoxOption> m_fieldsSource;
        private List<ComboBoxOption> m_allFieldsSource;
        private bool m_hasHiddenFields;
        private int m_cardId;
        private const string SaveViewCommand = "SaveView";
        private const string ClearFilterCommand = "ClearFilter";
        private IDetailItem m_countItem;
        private Timer m_countTimer;
        private IDisposable m_countRequest;
        /// <summary>
        /// Milliseconds the count query waits after the last change.
        /// </summary>
        private const int CountDelay = 500;
    }
}
