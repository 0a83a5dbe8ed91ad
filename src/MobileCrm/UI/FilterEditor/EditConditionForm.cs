/*
 * Edits a filter condition through a working copy. The form shows a property combo and an operator
 * combo, and rebuilds one or two value fields whenever either of them changes. Save copies the
 * working copy back into the original condition. Initialize builds the two combos and calls Load.
 * The public Load can rebind the form to another condition once the view exists. On close, the
 * copy is saved if it is new or differs from the original, and CloseCallback is invoked once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.FilterEditor
{
    public class EditConditionForm : FormController, IEntityController
    {
        /// <summary>
        /// Created in Initialize and null until then, so the public Load only rebinds once the form
        /// has been built.
        /// </summary>
        IDetailView m_detailView;
        MetaEntity Meta;

        /// <summary>
        /// Working copy bound to the detail view; edits reach m_editCondition only through Save. It
        /// is null after Clear, which turns off the implicit save on close.
        /// </summary>
        Condition m_condition;
        public Condition EditCondition { get { return m_editCondition; } }
        /// <summary>
        /// The caller's condition, left unchanged until Save assigns the working copy into it.
        /// </summary>
        private Condition m_editCondition;
        public ConditionGroup Group { get; private set; }

        /// <summary>
        /// When true, closing saves the edits and the form offers Delete. When false, the form
        /// offers an explicit Save command instead.
        /// </summary>
        public bool SaveOnClose = true;
        /// <summary>
        /// When set, the first value field (view index 2) is put into edit mode after the value
        /// fields are rebuilt.
        /// </summary>
        public bool FocusValue { get; set; }

        /// <summary>
        /// Before Initialize this only stores the group, its metadata and the target condition;
        /// Initialize then performs the load.
        /// </summary>
        public void Load(ConditionGroup parent, Condition condition)
        {
            this.Meta = parent.Meta;
            this.Group = parent;
            m_editCondition = condition;
            if (m_detailView != null)
                Load();
        }

        public ConditionFormResult DialogResult { get; private set; }
        public Action<EditConditionForm> CloseCallback { get; set; }
        /// <summary>
        /// Implicit save runs only when no explicit Save or Delete set a result, saving on close is
        /// on, and a working copy exists. A condition without a parent is saved even when it
        /// compares equal.
        /// </summary>
        protected override void OnFormClosed(object sender, EventArgs e)
        {
            if (DialogResult == ConditionFormResult.None && SaveOnClose && m_condition != null)
            {
                if (m_editCondition.Parent == null || !m_editCondition.Compare(m_condition))
                {
                    Save();
                    DialogResult = ConditionFormResult.Save;
                }
            }

            // The callback is cleared before it is invoked, so one assignment runs at most once
            // even if the form closes again.
            var cb = CloseCallback;
            CloseCallback = null;
            if (cb != null)
                cb(this);
            base.OnFormClosed(sender, e);
        }

        /// <summary>
        /// Blocks closing while the working copy lacks assigned values, unless Delete was chosen,
        /// since that discards the edits anyway.
        /// </summary>
        protected override void OnFormClosing(object sender, CancelEventArgs e)
        {
            if (SaveOnClose && DialogResult != ConditionFormResult.Delete && !CanClose())
            {
                e.Cancel = true;
            }
            base.OnFormClosing(sender, e);
        }

		/// <summary>
		/// Closing is allowed when nothing is being edited or when the working copy reports its
		/// values as assigned.
		/// </summary>
		public override bool CanClose()
		{
			return m_condition == null || m_condition.HasValuesAssigned;
		}

        public void Save()
        {
            m_editCondition.Assign(m_condition);
        }
        /// <summary>
        /// Bound to the Save command; while CanClose is false it does nothing and the form stays
        /// open.
        /// </summary>
        private void SaveAndClose()
        {
            if (CanClose())
            {
                Save();
                DialogResult = ConditionFormResult.Save;
                CloseForm();
            }
        }
        /// <summary>
        /// A Delete result skips both the CanClose check in OnFormClosing and the implicit save in
        /// OnFormClosed; the caller sees it through DialogResult.
        /// </summary>
        private void DeleteAndClose()
        {
            DialogResult = ConditionFormResult.Delete;
            CloseForm();
        }

        #region Form

        /// <summary>
        /// Builds the view in a fixed order: Property at index 0, then Operator at index 1. Value
        /// fields start at index 2, and RemoveValueFields and StartEditItem(2) rely on that.
        /// </summary>
        protected override void Initialize()
        {
			m_form.PlacementPolicy = FormPlacementPolicy.LowerHalf;
			m_form.Caption = Localization.Get("AdvancedFind.Condition");


            if (!SaveOnClose)
                m_form.PrimaryCommand = Command.Create<EditConditionForm>(this, "Save", f => f.SaveAndClose());
            else
                m_form.SecondaryCommand = Command.Create<EditConditionForm>(this, "Delete", f => f.DeleteAndClose());

            m_detailView = m_form.AddDetailView(null);

            IDetailItem cmbProperty = CreatePropertyCombo();
            cmbProperty.Name = "Property";
            cmbProperty.Label = Localization.Get("AdvancedFind.Property");
            cmbProperty.DataMember = "Property";
            m_detailView.AddItem(cmbProperty, ControllerFactory.Instance.DefaultDetailItemStyle);

            // The operator combo starts from the enum type; UpdateOperatorsCombo replaces its list
            // for each property.
            cmbProperty = DetailViewBuilder.CreateDetailItem(m_detailView, "AdvancedFind.Operator", typeof(ConditionOperator), null, false, false, null);
            cmbProperty.Name = "Operator";
            cmbProperty.DataMember = "Operator";
            m_detailView.AddItem(cmbProperty, ControllerFactory.Instance.DefaultDetailItemStyle);

            // Load must come after both combos exist, because it indexes the view and fills their
            // lists.
            Load();

            base.Initialize();
        }

        /// <summary>
        /// Replaces the operator list with the operators that Condition.FilterOperators gives for
        /// the property. The change handler is detached meanwhile, so setting the value or the list
        /// does not re-enter DetailView_ItemChanged. If the previously selected operator is missing
        /// from the new list, the first entry is selected. Every path returns false, so the caller
        /// always goes on to the operator handling.
        /// </summary>
        bool UpdateOperatorsCombo(MetaProperty property)
        {
            var cmbOperator = m_detailView["Operator"] as IDetailItemComboBox;
            if (cmbOperator != null)
            {
                //remember old selected item
                var selected = cmbOperator.Value;

                m_detailView.ItemChanged -= DetailView_ItemChanged;

                var list = new List<KeyValuePair<string,object>>();
                Condition.FilterOperators(property, list);

                if (!list.Any(p => p.Value.Equals(selected)))
                    cmbOperator.Value = list[0].Value;

                cmbOperator.ListDataSource = list;
                m_detailView.ItemChanged += DetailView_ItemChanged;
            }
            return false;
        }

        /// <summary>
        /// Brings the working copy's operator into line with the combo list, falling back to the
        /// first entry. It reads back the list set by UpdateOperatorsCombo, so it must run after
        /// that call.
        /// </summary>
        void UpdateOperator()
        {
            var cmbOperator = m_detailView["Operator"] as IDetailItemComboBox;
            var list = (List<KeyValuePair<string, object>>)cmbOperator.ListDataSource;

            if (!list.Any(p => p.Value.Equals(m_condition.Operator)))
                m_condition.Operator = (ConditionOperator)list[0].Value;
        }


        /// <summary>
        /// Reattaches the handler that Clear detaches and makes a fresh working copy. It fills the
        /// property list from the available fields and fixes the operator before binding, so the
        /// bound view never shows an operator missing from its list.
        /// </summary>
        private void Load()
        {
            m_detailView.ItemChanged += DetailView_ItemChanged;

            m_condition = new Condition();
            m_condition.Assign(m_editCondition);

            var list = new List<KeyValuePair<string, object>>();
            foreach (var item in m_editCondition.AvailableFields)
                list.Add(new KeyValuePair<string, object>(item.DisplayName, item));
            ((IDetailItemComboBox)m_detailView[0]).ListDataSource = list;

            UpdateOperatorsCombo(m_condition.Property.Meta);
            UpdateOperator();

            m_detailView.DataSource = m_condition;
        }

        /// <summary>
        /// Resets the form for reuse: clears the result, drops the working copy so closing saves
        /// nothing, unbinds the view and removes the value fields.
        /// </summary>
        public void Clear()
        {
            DialogResult = ConditionFormResult.None;

            m_condition = null;
            m_detailView.ItemChanged -= DetailView_ItemChanged;
            m_detailView.DataSource = null;
            RemoveValueFields();
        }

        /// <summary>
        /// Starts with an empty list, which Load replaces with display-name/field pairs; Key is
        /// shown and Value is bound.
        /// </summary>
        IDetailItem CreatePropertyCombo()
        {
            var list = new List<KeyValuePair<string, object>>();
            var item = m_detailView.CreateItem<IDetailItemComboBox>();
            item.ListDataSource = list;
            item.DisplayMember = "Key";
            item.ValueMember = "Value";
            return item;
        }

        /// <summary>
        /// A property change refreshes the operator list and then falls through to the operator
        /// branch, so both kinds of change rebuild the value fields.
        /// </summary>
        private void DetailView_ItemChanged(object sender, DetailViewItemArgs e)
        {
            string itemName = e.Item.Name;
            if (itemName == "Property")
            {
                var selectedProp = (ConditionProperty)e.Item.Value;
                if (!UpdateOperatorsCombo(selectedProp.Meta))
                    itemName = "Operator";
            }
            if (itemName == "Operator")
            {
                // The value fields are rebuilt on the UI thread, reading the working copy as it is
                // when the callback runs.
                m_form.InvokeOnUIThread((_) =>
                {
                    var oldVal = m_condition.Value;
                    RemoveValueFields();
                    // When the condition needs no value, no value field is added and any stored
                    // values are cleared.
                    if (!m_condition.HasValue)
                    {
                        m_condition.ClearValues();
                        return;
                    }

                    var propMeta = m_condition.Property.Meta;
                    var valueType = m_condition.ValueType;
                    var vpropMeta = propMeta;

                    // For date operators, and for string values on a picklist property, the value
                    // field is built without property metadata, so it becomes a plain editor of
                    // valueType.
                    if (Operators.DateTimeOps.Contains(m_condition.Operator) ||
                        valueType == typeof(string) && vpropMeta.IsPicklist)
                        vpropMeta = null;

                    // The old value survives only if it fits the new value type. A reference whose
                    // entity is not among the property's targets is also dropped.
                    if (oldVal != null && valueType.IsInstanceOfType(oldVal))
                    {
                        var r = oldVal as MobileCrm.Data.IReference;
                        if (r != null && vpropMeta.Targets != null && !vpropMeta.Targets.Contains(r.EntityName))
                            m_condition.ClearValues();
                    }
                    else
                        m_condition.ClearValues();


                    // Picklist choices are locked unless the condition reports options.
                    var lockpicklist = !m_condition.HasOptions;

                    var valueItem = DetailViewBuilder.CreateDetailItem(m_detailView, "AdvancedFind.Value", valueType,
                        vpropMeta, lockpicklist, true, null);
                    if (valueItem != null)
                    {
                        var textBox = valueItem as IDetailItemTextBox;
                        if (textBox != null)
                            textBox.Kind = ItemTextBoxKind.Any;
                        valueItem.Name = "Value";
                        valueItem.DataMember = "Value";
                        valueItem.IsEnabled = true;
                        m_detailView.AddItem(valueItem, ControllerFactory.Instance.DefaultDetailItemStyle);
                        TrySetFieldValue(valueItem, m_condition.Value);

                        // Two-value operators such as Between get a second field labelled like the
                        // first plus " 2". For every other operator Value2 is cleared, so no stale
                        // second value remains.
                        if (m_condition.Operator.Arity() == 2)
                        {
                            var valueItem2 = DetailViewBuilder.CreateDetailItem(m_detailView, "AdvancedFind.Value", valueType,
                                vpropMeta, lockpicklist, true, null);
                            valueItem2.Label = valueItem.Label + " 2";
                            valueItem2.Name = "Value2";
                            valueItem2.DataMember = "Value2";
                            valueItem2.IsEnabled = true;
                            m_detailView.AddItem(valueItem2, ControllerFactory.Instance.DefaultDetailItemStyle);
                            TrySetFieldValue(valueItem2, m_condition.Value2);
                        }
                        else
                            m_condition.Value2 = null;
                            
                        
                        if (FocusValue)
                            m_detailView.StartEditItem(2);
                    }
                });
            }
        }


        /// <summary>
        /// Assigns a value to a freshly built field and leaves the field empty if the assignment
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static void TrySetFieldValue(IDetailItem item, object value)
        {
            try
            {
                var dt = item as IDetailItemDateTime;
                if (dt != null)
                    dt.Parts = ItemDateTimeParts.Date; // so that Picklist value does not clear what was being edited

                item.Value = value;
            }
            catch (System.ArgumentOutOfRangeException) //result of parsing of value that doesn't fit into the picklist. Just do not fill in
            {
            }
        }

        /// <summary>
        /// Keeps the Property and Operator items at indexes 0 and 1 and removes everything after
        /// them.
        /// </summary>
        private void RemoveValueFields()
        {
			while (m_detailView.Count > 2)
				m_detailView.RemoveItem(2);
        }

		#endregion

		#region IEntityController implementation

		/// <summary>
		/// Null until a load has set the metadata.
		/// </summary>
		public string EntityName
		{
		    get
		    {
		        return Meta == null ? null : Meta.Name;
            }
		}

		#endregion

    }
}
