/*
 * Drives a list view that edits a tree of filter conditions. Row 0 holds the view name, and the
 * other rows hold the groups and conditions that Root.Flatten yields. Row taps and cell editing
 * events lead to pop-up menus, field and operator pickers, inline value editors or a single
 * EditConditionForm. Each change sets IsDirty and reloads the rows through IsLoaded. Selection
 * flags on conditions and groups feed DoGroup, which wraps selected siblings in a new and/or
 * group, while PruneGroup collapses groups that deletes leave with one member or none. SetView
 * runs from the constructor and registers the row templates and styles that TemplateSelector picks
 * from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using MobileCrm.Data;
using Renvaren.UI;
using Renvaren.Data;
using Renvaren.Controls.CommonControls;
using MobileCrm.UI;

namespace MobileCrm.UI.FilterEditor
{
	/// <summary>
	/// List controller for the condition tree; it owns the optional open edit form and the
	/// show-search-conditions toggle.
	/// </summary>
	public class EditConditionList : ListController
	{
		/// <summary>
		/// Hides the list's filter box, creates the name row item, and builds templates and styles
		/// before any rows load.
		/// </summary>
		public EditConditionList (IFilterListView list)
		{
			m_list = list;
			m_list.IsFilterVisible = false;
			m_viewName = new ViewNameItem ();
			SetView (m_list);
		}

		/// <summary>
		/// Set to true by each mutation in this class; nothing here clears it.
		/// </summary>
		public bool IsDirty { get; set; }

		public string Name {
			get { return m_viewName.Name; }
			set { m_viewName.Name = value; }
		}

		/// <summary>
		/// Must be assigned before the list loads, because LoadDataSource flattens it without a
		/// null check.
		/// </summary>
		public EntityConditionGroup Root {get; set;}

		/// <summary>
		/// Indexes below 1 are clamped to 1 so the name row at 0 is never used as a target; when
		/// the chosen row is a condition, its parent group receives the new condition.
		/// </summary>
		public void AddCondition() {
			var index = m_list.SelectedIndex;
			if (index < 1)
				index = 1;

			var group = m_list.GetItemValue (index) as ConditionGroup;
			if (group == null)
				group = ((Condition)m_list.GetItemValue (index)).Parent;
			AddNewCondition (group);
		}

		void InsertGroup (int index, bool isAndGroup, ConditionGroup parent)
		{
			var group = new ConditionGroup (parent, isAndGroup ? "and" : "or");
			Reload (group);
			IsDirty = true;
		}

		/// <summary>
		/// Does nothing when the object is not among the current rows.
		/// </summary>
		void SelectObject(object obj) {
			var index = FindObject (obj);
			if (index >= 0)
				m_list.SelectedIndex = index;
		}

		/// <summary>
		/// Compares rows by reference, moving forward until GetItemValue returns null, which it
		/// treats as the end of the list; returns -1 if the object is not found.
		/// </summary>
		int FindObject(object obj) {
			for (int i = 0;; ++i) {
				var item = m_list.GetItemValue (i);
				if (item == null)
					return -1;
				if (item == obj)
					return i;
			}
		}

		/// <summary>
		/// Sets IsLoaded, then selects obj when one is given.
		/// </summary>
		void Reload (object obj = null) {
			IsLoaded = true;
			if (obj != null)
				SelectObject (obj);
		}

		/// <summary>
		/// Only one edit form exists at a time. With none open, a form is created, wired to
		/// EditConditionFormClosed and shown; focusValue applies only then. With one open, its
		/// current edit is saved if CanClose allows, and the same form is reloaded with the new
		/// group and condition.
		/// </summary>
		void ShowEditConditionForm (ConditionGroup group, Condition condition, bool isNew, bool focusValue = false) {
			if (m_editForm == null) {
				m_editForm = new EditConditionForm ();
				m_editForm.FocusValue = focusValue;
				m_editForm.Load (group, condition);
				m_editForm.CloseCallback = EditConditionFormClosed;
				m_editForm.Show ();
				return;
			}
			if (m_editForm.CanClose ()) {
				m_editForm.Save ();
				// A condition without a parent has not been attached yet, so the group is chosen
				// as the row to select instead.
				EditConditionFormSaved (m_editForm, condition.Parent == null ? (object)group : condition);
				m_editForm.Clear ();
				m_editForm.Load (group, condition);
			}
		}

		/// <summary>
		/// m_editForm is cleared first, so CanClose and CloseEditors stop treating the form as open
		/// even when it was dismissed without saving.
		/// </summary>
		void EditConditionFormClosed (EditConditionForm form) {
			m_editForm = null;
			if (form.DialogResult == ConditionFormResult.Save) {
				EditConditionFormSaved (form, form.EditCondition);
			} else if (form.DialogResult == ConditionFormResult.Delete) {
				DoDeleteCondition (form.EditCondition);
			}
		}

		/// <summary>
		/// A parentless condition is new and only joins its group here, after the form has saved
		/// it.
		/// </summary>
		void EditConditionFormSaved (EditConditionForm form, object select) {
			if (form.EditCondition.Parent == null)
				form.Group.AddCondition (form.EditCondition);
			Reload (select);
			IsDirty = true;
		}

		public bool CanClose () {
			return m_editForm == null || m_editForm.CanClose ();
		}

		/// <summary>
		/// Returns false only when saving was requested and the form refuses to close; otherwise
		/// any open form is cleared and closed, and the result is true.
		/// </summary>
		public bool CloseEditors (bool save) {
			if (m_editForm != null) {
				if (save) {
					if (!m_editForm.CanClose ())
						return false;
					m_editForm.Save ();
					EditConditionFormSaved(m_editForm, null);
				}
				m_editForm.Clear ();
				m_editForm.CloseForm ();
			}
			return true;
		}

		/// <summary>
		/// Groups flagged IsIntersect receive nothing. The new condition defaults to the group's
		/// primary field, or to the first meta field when there is none, with Equal as its
		/// operator. The field picker then opens as a new-condition flow, which chains to the
		/// operator picker and then to value entry.
		/// </summary>
		void AddNewCondition(ConditionGroup group) {
			if (!group.IsIntersect) {
				var condition = new Condition ();
				condition.Property = group.EntityParent.FindField (group.Meta.PrimaryField ?? group.Meta [0]);
				condition.Operator = ConditionOperator.Equal;
				group.AddCondition (condition);
				Reload (condition);
				ShowSelectField (condition, true);
				IsDirty = true;
			}
		}

		/// <summary>
		/// Menu choice 0 means edit and 1 means delete; ConditionMenuCallback acts on the currently
		/// selected row, not on the condition passed here.
		/// </summary>
		void DoConditionMenu(Condition condition) {
			ListView.Form.MessageBox (ConditionMenuCallback, Localization.Get ("AdvancedFind.Condition"), false, Localization.Get ("Cmd.Cancel"), new string[] { Localization.Get ("Cmd.Edit"), Localization.Get ("Cmd.Delete") });
		}

		void ConditionMenuCallback(int action) {
			var row = m_list.SelectedIndex;
			var condition = (Condition)m_list.GetItemValue (row);
			switch (action) {
				case 0: 
					ShowEditConditionForm (condition.Parent, condition, false);
					break;
				case 1:
					DoDeleteCondition (condition);					
					break;
			}
		}

		/// <summary>
		/// A condition with no parent is left alone. After removal the parent may be pruned away,
		/// and in that case Reload finds no row to select.
		/// </summary>
		void DoDeleteCondition(Condition obj) {
			var group = obj.Parent;
			if (group != null) {
				group.Conditions.Remove (obj);
				PruneGroup (group);
				Reload (group);
				IsDirty = true;
			}
		}

		/// <summary>
		/// Removes the group from its parent and prunes the parent; a group with no parent, such as
		/// the root, is left in place.
		/// </summary>
		void DeleteGroup (ConditionGroup obj)
		{
			if (obj.Parent != null) {
				var group = obj.Parent;
				group.RemoveChild (obj);
				PruneGroup (group);
				Reload (group);
				IsDirty = true;
			}
		}

		/// <summary>
		/// index is the position picked from the menu built from eg.Related, in the same order.
		/// </summary>
		void AddLinkCallback(EntityConditionGroup eg, int index) {
			EntityConditionGroup newGroup = eg.AddLink (eg.Related[index]);
			Reload (newGroup);
			IsDirty = true;
		}

		/// <summary>
		/// Entry 0 toggles the sort direction and has a null property; the remaining entries are
		/// the linked entity's properties, sorted by localized name, ignoring case, in the current
		/// culture.
		/// </summary>
		void SelectSortOrder(EntityConditionGroup eg) {
			var properties = eg.Link.Entity.Properties
                .Select(p => new KeyValuePair<string, MetaProperty>(Localization.Get(p.Entity.Name, p.Name), p)).ToList();
			properties.Sort ((a, b) => string.Compare (a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase));
			properties.Insert(0, new KeyValuePair<string, MetaProperty>(eg.SortDescriptor.IsDescending ? Localization.Get ("AdvancedFind.SwitchToAscending") : Localization.Get("AdvancedFind.SwitchToDescending"), null));

			ListView.Form.MessageBox ((index) => {
				OrderByCallback (eg, index, properties);
			}, Localization.Get ("AdvancedFind.OrderBy"), false, Localization.Get ("Cmd.Cancel"), properties.Select (x => x.Key).ToArray ());
		}

		/// <summary>
		/// A null value marks the direction-toggle entry, so index 0 flips IsDescending and any
		/// other index picks a property.
		/// </summary>
		void OrderByCallback (EntityConditionGroup eg, int index, List<KeyValuePair<string, MetaProperty>> props)
		{
			var order = eg.SortDescriptor;
			var meta = props [index].Value;
			if (meta == null) {
				order.IsDescending = !order.IsDescending;
			} else {
				order.Property = meta;
				// A newly picked date-time or integer property starts in descending order; all
				// other types start ascending.
				order.IsDescending = meta.Type == CrmType.DateTime || meta.Type == CrmType.Integer;
			}
			Reload (eg);
			IsDirty = true;
		}

		/// <summary>
		/// A condition row opens the field picker and skips the base handler. A group row opens its
		/// action menu and then still calls the base. The name row and negative indexes go straight
		/// to the base.
		/// </summary>
		protected override void OnRowClick(object sender, EventArgs args) {
			var row = m_list.SelectedIndex;
			if (row >= 0) {
				var val = m_list.GetItemValue (row);
				var cond = val as Condition;
				if (cond != null) {
					ShowSelectField (cond);
					return;
				} else if (val is ConditionGroup) {
					ShowDropMenu (row);
				}
			}
			base.OnRowClick (sender, args);
		}

		/// <summary>
		/// The name item is always first, so tree rows start at index 1; m_showSearch controls what
		/// Flatten includes.
		/// </summary>
		protected override object LoadDataSource (IFilterListView view)
		{
			var l = new List<Object> { m_viewName };
			l.AddRange (Root.Flatten (m_showSearch).Cast<object>());
			return l;
		}

		/// <summary>
		/// Returns 1 for the name row. A group gets (level+1)*2, and a condition is shifted by
		/// MaxTemplateDepth and one extra level; in both cases the depth is capped at
		/// MaxTemplateDepth-1 and 1 is added when the item is selected. Example: a selected group
		/// at level 0 gives 3, and an unselected condition in a level-1 group gives depth 2 and
		/// (6+2+1)*2 = 18.
		/// </summary>
		int TemplateSelector (object sender, object data, bool selected, IList<ListViewCell> cellStyles) {
			if (data is ViewNameItem)
				return 1;

			var group = data as ConditionGroup;
			int offset = 0;
			if (group == null) {
				var condition = (Condition)data;
				offset = MaxTemplateDepth;
				group = condition.Parent;
				selected = condition.IsSelected;
			} else {
				selected = group.IsSelected;
			}
			int level = group.Level;
			int depth = level + offset / MaxTemplateDepth;
			if (depth >= MaxTemplateDepth)
				depth = MaxTemplateDepth - 1;
			return (offset + depth + 1) * 2 + (selected ? 1 : 0);
		}
			
		/// <summary>
		/// The config describes three row templates in order: the name row, the group row with its
		/// menu glyph and link-type cell, and the two-line condition row.
		/// </summary>
		void SetView (IFilterListView listView) {
			const string TemplateConfig =
@"V1
T;;320;40;320;48
SE;Binding;0;viewNameStyle;10;0;300;40;15
T;;240;30
S;Label;0;box;8;0;182;30;15
SE;▾;1;center_center;0;0;0;30;5
SE;LinkTypeLabel;0;center_center;200;0;32;30;9
T;;240;30
SE;FieldLabel;0;af_label;8;0;112;15;15
SE;OperatorLabel;0;af_op;80;15;80;15;15
SE;ValueLabel;0;af_value;120;0;112;15;15
SE;FieldLabel2;0;af_label;0;15;80;15;5
SE;ValueLabel2;0;af_label;160;15;80;15;9
SE;▾;1;center_center;0;0;0;30;5
";
			List<ListTemplateManager.RowInfo> rowTemplates = new List<ListTemplateManager.RowInfo>();
			using (var reader = new StringReader(TemplateConfig))
				ListTemplateManager.Deserialize(rowTemplates, reader, true);

			RowTemplates = rowTemplates;
			// Sets the background of the group row template.
			rowTemplates [1].Background = unchecked((int)0xFFF8F8F8);

			listView.TemplateSelector = TemplateSelector;
			listView.EditingStart += EditConditionList_EditingStart;
			listView.EditingFinish += EditConditionList_EditingFinish;

			SetListView (true, listView);

			// Styles live in the shared factory dictionary and are created only when missing, so
			// later controllers reuse them; the "box" check also guards the three af_ styles.
			var styles = ControllerFactory.Instance.ListStyles;
			ListCellStyle st;
			if (!styles.TryGetValue ("box", out st)) {
				st = styles ["primary"].Clone ();
				st.Name = "box";
				st.FontWeight = FontWeight.Semibold;
				st.VerticalAlignment = ContentAlignment.Middle;
				styles [st.Name] = st;
				CreateStyle (styles, "black", "af_label", ContentAlignment.Near, ContentAlignment.Near);
				CreateStyle (styles, "black", "af_op", ContentAlignment.Middle, ContentAlignment.Far);
				CreateStyle (styles, "black", "af_value", ContentAlignment.Far, ContentAlignment.Near);
			}
			if (!styles.TryGetValue ("viewNameStyle", out st)) {
				st = styles ["primary"].Clone ();
				st.Name = "viewNameStyle";
				st.FontWeight = FontWeight.Bold;
				st.VerticalAlignment = ContentAlignment.Middle;
				styles [st.Name] = st;
			}
			if (!styles.TryGetValue ("center_center", out st)) {
				st = styles ["primary"].Clone ();
				st.Name = "center_center";
				st.FontWeight = FontWeight.Normal;
				st.VerticalAlignment = ContentAlignment.Middle;
				st.HorizontalAlignment = ContentAlignment.Far;
				styles [st.Name] = st;
			}
			// The name template is registered once. Each other template is cloned MaxTemplateDepth
			// times, with its first cell moved right by 20 per indent level and narrowed by the
			// same amount. Example: at indent 3 the group label shifts from x 8 to 68, and its
			// width drops from 182 to 122.
			ListTemplateManager.SetTemplate (listView, styles, rowTemplates[0], null);
			for (int level = 1; level < rowTemplates.Count; ++level) {
				for (int indent = 0; indent < MaxTemplateDepth; ++indent) {
					var ri = rowTemplates [level].Clone ();
					var cell = ri.CellTemplates[0];
					var ix = 20 * indent;
					cell.Bounds [0] += ix;
					cell.Bounds [2] -= ix;

					// The menu-glyph cell, if present, is widened by the same indent amount.
					var binding = ri.CellTemplates.FirstOrDefault (x => x.DataMember == MenuBinding);
					if (binding != null)
						binding.Bounds[2] += ix;

					ListTemplateManager.SetTemplate (listView, styles, ri, null);
				}
			}
		}

		/// <summary>
		/// On row 0 the name cell starts a text edit limited to 100 characters. The menu glyph
		/// opens the row's menu, and the link-type cell flips IsOuter on an entity group. Any other
		/// cell is treated as a condition: a condition with no property always goes to the field
		/// picker first.
		/// </summary>
		void EditConditionList_EditingStart(object sender, EditingStartEventArgs e) {
			var bindingMember = e.Binding as string;
			if (e.Row == 0) {
				if (bindingMember == "Binding")
					((IListView)sender).StartTextEdit (0, 0, Name, 100);
			} else if (bindingMember == MenuBinding) {
				ShowDropMenu (e.Row);
			} else if (bindingMember == "LinkTypeLabel") {
				var eg = (EntityConditionGroup)m_list.GetItemValue (e.Row);
				eg.IsOuter = !eg.IsOuter;
			} else {
				var cond = (Condition)m_list.GetItemValue (e.Row);
				if (bindingMember == "FieldLabel" || bindingMember == "FieldLabel2" || cond.Property == null) {
					ShowSelectField (cond);
				} else if (bindingMember == "OperatorLabel") {
					ShowSelectOperator (cond);
			    } else if (cond.HasValue && (bindingMember == "ValueLabel" || bindingMember == "ValueLabel2")) {
					BeginConditionValueEdit (cond, e.Row, 2);
				}
			}
		}

		/// <summary>
		/// Only the name cell and the first value cell write back here; numeric, date and text
		/// edits from BeginConditionValueEdit arrive through this path.
		/// </summary>
		void EditConditionList_EditingFinish(object sender, EditingFinishEventArgs e) {
			var bindingMember = e.Binding as string;
			if (e.Row == 0 && bindingMember == "Binding") {
				Name = (string)e.EditValue;
			} else if (bindingMember == "ValueLabel") {
				var cond = (Condition)m_list.GetItemValue (e.Row);
				cond.Value = e.EditValue;
				IsDirty = true;
			}
		}

		/// <summary>
		/// Builds one of three menus. Menu indices follow the list order, so the grouping entries
		/// are always last: for conditions 2 means and and 3 means or, and for plain groups 5 means
		/// and and 6 means or.
		/// </summary>
		void ShowDropMenu(int index) {
			var item = ListView.GetItemValue (index);
			var condition = item as Condition;
			if (condition != null) {
				// A condition without a property gets no menu.
				if (condition.Property == null)
					return;
				var list = new List<string> {
					condition.IsSelected ? "AdvancedFind.DeselectCondition" : "AdvancedFind.SelectCondition",
					"Cmd.Delete",
				};
				if (CanGroup (condition)) {
					list.Add ("AdvancedFind.GroupAnd");
					list.Add ("AdvancedFind.GroupOr");
				}
				ListView.Form.MessageBox ((x) => {
					if (x == 0)
						condition.IsSelected = !condition.IsSelected;
					else if (x == 1)
						DoDeleteCondition (condition);
					else {
						// The element is marked selected before grouping, so it is always part of
						// the group DoGroup creates.
						condition.IsSelected = true;
						DoGroup (x == 2);
					}
				}, "Cmd.Action", "Cmd.Cancel", list.ToArray ());
				return;
			}
			var eg = item as EntityConditionGroup;
			if (eg != null) {
				var list = new List<string> { "AdvancedFind.AddCondition", "AdvancedFind.AddLink", "AdvancedFind.OrderBy", "Cmd.Delete" };
				// Only the root entity group offers the search-conditions toggle, as index 4.
				if (eg.Parent == null)
					list.Add (m_showSearch ? "AdvancedFind.HideSearchConditions" : "AdvancedFind.ShowSearchConditions");
				ListView.Form.MessageBox ((x) => {
					if (x == 0) 
						AddNewCondition (eg);
					else if (x == 1) {
						ListView.Form.MessageBox ((l) => {
							AddLinkCallback (eg, l);
						}, Localization.Get ("AdvancedFind.AddLink"), false, Localization.Get ("Cmd.Cancel"), eg.Related.Select (r => r.DisplayName).ToArray ());
					}
					else if (x == 2)
						SelectSortOrder (eg);
					else if (x == 3)
						DeleteGroup (eg);
					else {
						m_showSearch = !m_showSearch;
						Reload ();
					}
				}, "Cmd.Action", "Cmd.Cancel", list.ToArray ());
				return;
			}
			var group = (ConditionGroup)item;
			var actions = new List<string> { 
				group.IsSelected ? "AdvancedFind.DeselectGroup" : "AdvancedFind.SelectGroup",
				"AdvancedFind.AddCondition",

				group.Operator == "and" ? "AdvancedFind.ChangeGroupOr" : "AdvancedFind.ChangeGroupAnd" ,
				"AdvancedFind.Ungroup",
				"Cmd.Delete"
			};
			if (CanGroup (group)) {
				actions.Add ("AdvancedFind.GroupAnd");
				actions.Add ("AdvancedFind.GroupOr");
			}

			ListView.Form.MessageBox ((x) => {
				if (x == 0)
					group.IsSelected = !group.IsSelected;
				else if (x == 1)
					AddNewCondition (group);
				else if (x == 2)
					group.Operator = group.Operator == "and" ? "or" : "and";
				else if (x == 3)
					Ungroup (group);
				else if (x == 4)
					DeleteGroup (group);
				else {
					group.IsSelected = true;
					DoGroup (x == 5);
				}
			}, "Cmd.Action", "Cmd.Cancel", actions.ToArray ());
		}

		/// <summary>
		/// Picking a field resets the value and keeps the operator only if the new field allows it.
		/// A condition missing from its parent's list is added and treated as new, and a new
		/// condition continues to the operator picker.
		/// </summary>
		void ShowSelectField(Condition condition, bool isNew = false) {
			var list = new List<KeyValuePair<string, object>> ();
			foreach (var p in condition.AvailableFields) 
				list.Add (new KeyValuePair<string, object> (p.DisplayName, p));

			ListView.Form.MessageBox ((x) => {
				condition.Property = (ConditionProperty)list [x].Value;
				CheckOperator (condition);
				condition.Value = null;
				IsDirty = true;
				if (!condition.Parent.Conditions.Contains (condition)) {
					isNew = true;
					condition.Parent.Conditions.Add (condition);
					Reload (condition);
				}
				if (isNew)
					ShowSelectOperator (condition, isNew);
			}, "Select Field", false, Localization.Get ("Cmd.Cancel"), list.Select (kv => kv.Key).ToArray ());
		}

		/// <summary>
		/// Picking an operator clears both the single value and the multi-select values. For a new
		/// condition that takes a value, editing starts in cell 2 of its row if the row can be
		/// found.
		/// </summary>
		void ShowSelectOperator(Condition condition, bool isNew = false) {
			var comboItems = new List<KeyValuePair<string, object>>();
			Condition.FilterOperators(condition.Property.Meta, comboItems);
			ListView.Form.MessageBox((x) =>
				{
					condition.Operator = (ConditionOperator)comboItems [x].Value;
					condition.Value = null;
					condition.SelectedValues = null;
					IsDirty = true;
					if (isNew && condition.HasValue) {
						var index = FindObject (condition);
						if (index >= 0)
							BeginConditionValueEdit (condition, index, 2, isNew);
					}
				}, "Select Operator", false, Localization.Get("Cmd.Cancel"), comboItems.Select(kv => kv.Key).ToArray()); 
		}

		/// <summary>
		/// Falls back to the first allowed operator; this relies on FilterOperators returning at
		/// least one entry.
		/// </summary>
		void CheckOperator(Condition condition) {
			var ops = new List<KeyValuePair<string, object>> ();
			Condition.FilterOperators (condition.Property.Meta, ops);
			if (!ops.Any (p => p.Value.Equals (condition.Operator)))
				condition.Operator = (ConditionOperator)ops[0].Value;
		}

		/// <summary>
		/// meta is dropped for date-time operators and for string-typed picklist values, so neither
		/// is handled as a picklist. String lists and operators taking more than one operand open
		/// the full form, and In/NotIn on picklists or string lists opens the multi-select dialog.
		/// Everything else is edited in place: booleans toggle (null becomes true), picklists show
		/// a single-choice menu, references open a lookup, and numbers are limited to ±1e9 with 0
		/// decimals for int and 4 for double or decimal.
		/// </summary>
		void BeginConditionValueEdit(Condition condition, int row, int cell, bool isNew = false)
		{
			bool useConditionAsForm = true;
			var prop = condition.Property.Meta;
			var type = condition.ValueType;
			var meta = prop;
			var op = condition.Operator;
			if (Operators.DateTimeOps.Contains (op) || 
				(type == typeof(string) && meta.IsPicklist))
				meta = null;
			if ((meta != null && meta.IsStringList) || Operators.Arity (condition.Operator) > 1)
				useConditionAsForm = false;

			if (meta != null) {
				if (op == ConditionOperator.In || op == ConditionOperator.NotIn) {
					if (meta.IsPicklist || meta.IsStringList) {
						new SelectPicklistOptionsDialog (condition).ShowModal (ListView.Form);
						return;
					}
				}
			}
			if (!useConditionAsForm) {
				ShowEditConditionForm (condition.Parent, condition, false, isNew);
				return;
			}

			var lv = m_list;
			if (type == typeof(bool))
				condition.Value = !((condition.Value as bool?) ?? false);
			else if (meta != null && meta.IsPicklist) {
				var options = DetailViewBuilder.CreatePropertyComboItems (meta, false);
				lv.Form.MessageBox ((idx) => {
					condition.Value = options [idx].Value;
				}, "Select Value", false, Localization.Get ("Cmd.Cancel"), options.Select (k => k.Key).ToArray ());
			} else if (type == typeof(IReference))
				LookupForm.SelectEntityDialog (null, (rr) => {	
					condition.Value = rr;
				}, false, meta.Targets);
			else if (type == typeof(string))
				lv.StartTextEdit (row, cell, (condition.Value as string), 100);
			else if (type == typeof(int))
				lv.StartNumericEdit (row, cell, condition.Value as int?, -1000000000, 1000000000, 0);
			else if (type == typeof(double))
				lv.StartNumericEdit (row, cell, (decimal)(condition.Value as double?).GetValueOrDefault (), -1000000000, 1000000000, 4);
			else if (type == typeof(decimal))
				lv.StartNumericEdit (row, cell, condition.Value as decimal?, -1000000000, 1000000000, 4);
			else if (type == typeof(DateTime))
				lv.StartDateTimeEdit (row, cell, condition.Value as DateTime?, ItemDateTimeParts.Date, false);
		}

		/// <summary>
		/// Moves the group's conditions and child groups up into its parent, then removes the
		/// group.
		/// </summary>
		void Ungroup(ConditionGroup g) {
			var parent = g.Parent;
			parent.RemoveGroup (g);
			foreach(var c in g.Conditions)
				parent.AddCondition (c);
			foreach(var child in g.Children)
				parent.AddGroup (child);
			IsLoaded = true;
		}

		/// <summary>
		/// Entity groups are never pruned. A group left with one member is replaced in its parent
		/// by that member. An empty group is removed, and the parent is then checked the same way.
		/// Example: in group (A, B), deleting A leaves size 1, so B moves up and the group goes
		/// away.
		/// </summary>
		static void PruneGroup(ConditionGroup g) {
			if (g is EntityConditionGroup)
				return;

			int size = g.Conditions.Count + g.Children.Count;
			if (size <= 1) {
				var parent = g.Parent;
				parent.RemoveGroup (g);
				if (size > 0) {
					foreach (var c in g.Conditions)
						parent.AddCondition (c);
					foreach (var child in g.Children)
						parent.AddGroup (child);
				} else {
					PruneGroup (parent);
				}
			}
		}

		/// <summary>
		/// Starts from Root; the result of the recursive call is not used here.
		/// </summary>
		void DoGroup(bool groupAnd) {
			var op = groupAnd ? "and" : "or";
			DoGroup (Root, op);
			IsLoaded = true;
		}

		/// <summary>
		/// Children are processed before this group's own selections, so nested selections are
		/// regrouped first. Returns false if this group or any group below it had exactly one
		/// selected element.
		/// </summary>
		bool DoGroup (ConditionGroup group, string groupOperator) {
			bool needGroup = true;
			var sels = new List<BaseConditionElement> ();

			foreach (var c in group.Conditions) {
				if (c.IsSelected)
					sels.Add (c);
			}

			foreach (var g in group.Children) {
				needGroup &= DoGroup (g, groupOperator);
				if (g.IsSelected)
					sels.Add (g);
			}

			if (sels.Count > 0) {
				if (sels.Count == 1)
					needGroup = false;
				else {
					// When every member is selected in a non-entity group, only the operator
					// changes and no group is nested. Example: 3 members, all 3 selected, becomes
					// an operator switch.
					if (sels.Count == group.Conditions.Count + group.Children.Count && !(group is EntityConditionGroup)) {
						group.Operator = groupOperator;
					} else {
						foreach (var sel in sels.OfType<Condition>()) {
							group.RemoveCondition (sel);
						}
						foreach (var sel in sels.OfType<ConditionGroup>()) {
							group.RemoveGroup (sel);
						}
						var ng = group.AddGroup (groupOperator);
						foreach (var sel in sels.OfType<Condition>()) {
							ng.AddCondition (sel);
						}
						foreach (var sel in sels.OfType<ConditionGroup>()) {
							ng.AddGroup(sel);
						}
					}
					// Clears the selection flags so the moved elements do not get grouped again
					// later.
					sels.ForEach (c => c.IsSelected = false);
				}
			}

			// Linked entity groups are processed after this group's own members.
			var eg = group as EntityConditionGroup;
			if (eg != null) {
				foreach (var link in eg.Links)
					needGroup &= DoGroup (link, groupOperator);
			}
			return needGroup;
		}

		/// <summary>
		/// Counts c plus its selected siblings, so the result is true only when at least one other
		/// sibling is selected.
		/// </summary>
		bool CanGroup(BaseConditionElement c) {
			var parent = c.Parent;
			return parent.Conditions.Count (x => x == c || x.IsSelected) +
					parent.Children.Count (x => x == c || x.IsSelected) > 1;
		}

		/// <summary>
		/// The single open edit form, or null when none is open.
		/// </summary>
		EditConditionForm m_editForm;
		/// <summary>
		/// Passed to Root.Flatten and toggled from the root entity group's menu.
		/// </summary>
		bool m_showSearch;
		ViewNameItem m_viewName;
		IFilterListView m_list;

		/// <summary>
		/// Copies src, raises the font size by 2 and makes it bold; an existing style with the same
		/// name is returned unchanged.
		/// </summary>
		static ListCellStyle CreateStyle(Dictionary<string, ListCellStyle> styles, string src, string name, ContentAlignment hzAlign, ContentAlignment vertAlign) {
			ListCellStyle style;
			if (!styles.TryGetValue (name, out style)) {
				style = styles [src].Clone ();
				style.Name = name;
				style.FontSize += 2;
				style.HorizontalAlignment = hzAlign;
				style.VerticalAlignment = vertAlign;
				style.FontWeight = FontWeight.Bold;
				styles [style.Name] = style;
			}
			return style;
		}
		/// <summary>
		/// Sets the number of indent clones per row template and the template offset that separates
		/// condition rows from group rows.
		/// </summary>
		const int MaxTemplateDepth = 6;
		/// <summary>
		/// Both the glyph shown in the menu cell and the binding name that editing events report
		/// for it.
		/// </summary>
		const string MenuBinding = "▾";
	}
}
