/*
 * Lets the user tick options of a string-list property and returns them as SelectedValues. When
 * the dialog is built from a Condition, saving also writes the choice back into that condition.
 */
using System.Collections.Generic;
using System;

using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.FilterEditor {
	class SelectPicklistOptionsDialog: FormController {

		Condition m_condition;
		MetaProperty m_metaProperty;
		ListController m_listController;
		public SelectPicklistOptionsDialog(Condition condition) : this(condition.Property.Meta, condition.SelectedValues) { m_condition = condition; }
		public SelectPicklistOptionsDialog(MetaProperty meta, string selectedValues) { m_metaProperty = meta; SelectedValues = selectedValues; }
		public string SelectedValues { get; set; }
		public bool DialogResult { get; set; }

		protected override void Initialize() {
			base.Initialize();
			Form.Caption = "Select Options";
			MetaProperty meta = m_metaProperty;
            var CrmDisplayFormatMetaLabelAndIcon = CrmDisplayFormat.MetaLabelAndIcon;
            // The list starts with the current selection and shows each option with its label and
            // icon.
            m_listController = new ListController(meta, CrmDisplayFormatMetaLabelAndIcon) { SelectedItems = SelectedValues };
			var listView = Form.AddFilterListView();
			listView.IsFilterVisible = false;
			m_listController.Load(listView, true);
			Form.PrimaryCommand = Command.Create(this, "Save", f => f.SaveOrDiscard(true));
		}
		protected override void TrySave(bool willClose, Action continueWith) {
			// The list's selection replaces SelectedValues, and DialogResult records that the user
			// saved before the close continues.
			SelectedValues = m_listController.SelectedItems;
			if(m_condition != null) m_condition.SelectedValues = SelectedValues;

			DialogResult = true;
			continueWith?.Invoke();
		
		}

		class ListController : AbstractStringListController {
			MetaProperty m_meta;
			public ListController(MetaProperty meta, CrmDisplayFormat format) : base(format) { m_meta = meta; }
			public override string SelectedItems { get; set; }
			/// <summary>
			/// Labels and options both come from the property's string-list metadata.
			/// </summary>
			protected override string GetLabelForValue(object value) { return m_meta.GetLabelForStringListOption((string)value); }
			protected override KeyValuePair<string, string>[] GetOptions() { return m_meta.GetStringListOptions(null); }
		}
	}
}
