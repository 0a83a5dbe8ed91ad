/*
 * Builds list filters from a chain of pop-up menus. The user picks an attribute or "clear", then
 * an operator. The value then comes from one of these: no value, an option menu, the activity-type
 * menu, the record lookup dialog or the condition editor. Each outcome becomes a FetchXml
 * condition that is appended to the inherited Filter. Conditions are grouped into one "or"
 * sub-filter per attribute, so repeated picks on the same attribute widen that attribute's match.
 * After every change the label is rebuilt, usage is logged, OnChanged fires and the list reloads.
 */
using System.Collections.Generic;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI.FilterEditor;

namespace MobileCrm.UI
{
	public class FilterButton : BaseListFilterButton, IListSearchButton
	{
		/// <summary>
		/// The button starts with the plain localized "Cmd.Filter" caption, and it returns to that
		/// caption whenever the filter is cleared.
		/// </summary>
		public FilterButton()
		{
			ResetLabel();
		}

		#region IListSearchButton Members

		public override void OnClick(BaseEntityList listController)
		{
			MetaEntity meta = Metadata.FindEntity(listController.CurrentEntityName, true);
			// Offers the same attribute set as sorting: owner, customer, unique-identifier and
			// image fields are excluded, AllowedFields limits the rest, and the entries are
			// ordered by localized label.
			var attrs = SortButton.GetAttributeList(meta, AllowedFields, p =>
					{
						return CrmType.Owner != p.Type
							&& CrmType.Customer != p.Type
							&& CrmType.UniqueIdentifier != p.Type
							&& CrmType.Image != p.Type;
					});

			List<string> actionNames = attrs.Select(kv => kv.Value).ToList();
			// Counts the extra menu entries placed ahead of the attributes, so a tapped index can
			// be mapped back into attrs.
			int actions = 0;
			if (HasValue)
			{
				actionNames.Insert(0, Localization.Get("Cmd.ClearFilter"));
				++actions;
			}

			listController.ListView.Form.MessageBox
				(
				index =>
				{
					// Example: with an active filter the menu is [Clear, A, B], so tapping 0 gives
					// -1 (clear) and tapping 1 gives attrs[0]. Without a filter no entry is
					// prepended and index 0 is attrs[0].
					index -= actions;

					// clear filter
					if (index == -1)
					{
						ResetLabel();
						Reset();
						OnChanged();
						listController.Reload();
						return;
					}

					MetaProperty propMeta = meta[attrs[index].Key];
					List<KeyValuePair<string, object>> comboItems = new List<KeyValuePair<string, object>>();
					// comboItems holds display text and operator pairs for this property; the
					// operator menu lists the keys in the same order, so operatorIndex indexes
					// both.
					Condition.FilterOperators(propMeta, comboItems);
					string[] list = comboItems.Select(kv => kv.Key).ToArray();
					string msgTitle = Localization.Get("Cmd.Filter") + " " + Localization.Get(meta.Name, propMeta.Name);
					// filter operator or value
					listController.ListView.Form.MessageBox(
						operatorIndex =>
						{
							ConditionOperator op = (ConditionOperator)comboItems[operatorIndex].Value;
							// Operators of arity zero need no value, so the condition is written
							// at once with a null value.
							int arity = Operators.Arity(op);
							if (arity == 0)
							{
								// filter by sql operator without additional value
								SetFilterPropertyAndReload(listController, propMeta, op, null);
							}
							else if (Operators.StringOps.Contains(op))
							{
								ShowEditConditionForm(listController, propMeta, op);
							}
							else if (propMeta.IsPicklist && op != ConditionOperator.In && op != ConditionOperator.NotIn)
							{
								// In and NotIn are kept off this single-option path; they fall
								// through to ShowEditConditionForm, which opens a multi-select
								// dialog for them.
								var picklistItems = DetailViewBuilder.CreatePropertyComboItems(propMeta, false);
								ShowSelectOption(listController, propMeta, op, picklistItems, msgTitle);
							}
							else if (propMeta.Type == CrmType.EntityName && meta.Name == "activitypointer")
							{
								// When the configured server version equals 1000, the menu value
								// is the activity entity object itself; otherwise it is its
								// ObjectTypeCode.
								bool isXrm = Configuration.Instance.Settings.ServerVersion == 1000;
								var entityItems = Metadata.ActivityEntities.Select(a => new KeyValuePair<string, object>(Localization.Get(a.Name), isXrm ? (object)a : a.ObjectTypeCode)).ToList();
								ShowSelectOption(listController, propMeta, op, entityItems, msgTitle);
							}
							else if (propMeta.IsReference)
							{
								// The chosen record reaches SetFilterPropertyAndReload as a
								// reference, which turns it into its Id.
								LookupForm.SelectEntityDialog(null,
											rr => SetFilterPropertyAndReload(listController, propMeta, op, rr)
										, false, propMeta.Targets);
							}
							else
							{
								ShowEditConditionForm(listController, propMeta, op);
							}
						},
						msgTitle,
						false, 
						Localization.Get("Cmd.Cancel"), list);
				},
				Localization.Get("Cmd.Filter"),
				false, 
				Localization.Get("Cmd.Cancel"),
				 actionNames.ToArray() );
		}


		/// <summary>
		/// Shows the item keys as a menu and filters on the Value of the tapped item, using the
		/// same operator.
		/// </summary>
		private void ShowSelectOption(BaseEntityList listController, MetaProperty propMeta, ConditionOperator op, List<KeyValuePair<string, object>> list, string msgTitle)
		{
			listController.ListView.Form.MessageBox(
										idx => { SetFilterPropertyAndReload(listController, propMeta, op, list[idx].Value); },
										msgTitle,
										false,
										Localization.Get("Cmd.Cancel"), list.Select(k => k.Key).ToArray());
		}

		private void ShowEditConditionForm(
			BaseEntityList listController, 
			MetaProperty propMeta, 
			ConditionOperator op)
		{
			// The condition is built inside a fresh root group for the property's entity, so the
			// editor works on it alone and not on the existing filter.
			EntityConditionGroup rootGroup = new EntityConditionGroup(propMeta.Entity);
			Condition condition = new Condition { Parent = rootGroup, Operator = op, Property = rootGroup.FindField(propMeta) };

			if (op == ConditionOperator.In || op == ConditionOperator.NotIn)
			{
				var picklistSelect = new SelectPicklistOptionsDialog(condition);
				picklistSelect.Form.FormClosed += (a, b) =>
				{
					// Only a non-empty selection is applied; closing the dialog with nothing
					// selected leaves the filter unchanged.
					if (!string.IsNullOrEmpty(condition.SelectedValues))
					{
						Data.FetchXml.Condition fetchXmlCondition = Serialize.SerializeCondition(condition);
						SetFilterPropertyAndReload(listController, fetchXmlCondition);
					}
				};
				picklistSelect.ShowModal(listController.ListView.Form);
			}
			else
			{
				// SaveOnClose is off, so nothing changes unless the close callback sees the Save
				// result.
				EditConditionForm editForm = new EditConditionForm { FocusValue = true, SaveOnClose = false };
				editForm.Load(rootGroup, condition);

				editForm.CloseCallback = delegate(EditConditionForm f)
				{
					if (f.DialogResult == ConditionFormResult.Save)
					{
						Data.FetchXml.Condition fetchXmlCondition = Serialize.SerializeCondition(f.EditCondition);

						// support multi-entity filter by specifying entity name for related entity properties
						var conditionEntityName = condition.Property.Entity.Name;
						// A null entity name means the list's own entity; only a related-entity
						// property gets its entity name written.
						fetchXmlCondition.EntityName = conditionEntityName == listController.EntityName ? null : conditionEntityName;

						SetFilterPropertyAndReload(listController, fetchXmlCondition);
					}
				};

				editForm.ShowModal(listController.ListView.Form);
			}
		}

		private void SetFilterPropertyAndReload(BaseEntityList listController, MetaProperty propMeta, ConditionOperator op, object value)
		{
			// Lookup results arrive as references; the condition stores only their Id.
			IReference reference = value as IReference;
			if (reference != null)
			{
				value = reference.Id;
			}

			Data.FetchXml.Condition fetchXmlCondition = new Data.FetchXml.Condition();
			fetchXmlCondition.Attribute = propMeta.Name;
			fetchXmlCondition.Operator = Serialize.OperatorToFetchXml(op);
			fetchXmlCondition.Value = value;

			// Same rule as the editor path: an EntityName is set only for properties of a related
			// entity.
			string conditionEntityName = propMeta.Entity.Name == listController.EntityName ? null : propMeta.Entity.Name;
			fetchXmlCondition.EntityName = conditionEntityName;

			SetFilterPropertyAndReload(listController, fetchXmlCondition);
		}

		private void SetFilterPropertyAndReload(BaseEntityList listController, Data.FetchXml.Condition condition)
		{
			string attribute = condition.Attribute;

			MobileCrm.Data.FetchXml.Filter fetchXmlFilter = base.Filter;
			if (fetchXmlFilter.Filters == null)
				fetchXmlFilter.Filters = new List<MobileCrm.Data.FetchXml.Filter>();

			// Sub-filters are keyed by the attribute of their first condition. Example: filtering
			// city twice puts both conditions into one "or" group instead of creating a second
			// group.
			MobileCrm.Data.FetchXml.Filter currentFilter = fetchXmlFilter.Filters.FirstOrDefault(f => f.Conditions != null && f.Conditions.Count > 0 && f.Conditions[0].Attribute == attribute);
			if (currentFilter == null)
			{
				currentFilter = new Data.FetchXml.Filter { Operator = "or" };
				fetchXmlFilter.Filters.Add(currentFilter);
			}

			if (currentFilter.Conditions == null)
				currentFilter.Conditions = new List<Data.FetchXml.Condition>();

			currentFilter.Conditions.Add(condition);
			
			UpdateLabel(listController.CurrentEntityName);
			
			// Logs every condition as "attribute - operator", joined by "; ".
			UsageLogger.LogFeature("EntityList.Filter", listController.EntityName, 
				string.Join("; ", fetchXmlFilter.Filters.SelectMany(fil => fil.Conditions.Select(cc => cc.Attribute + " - " + cc.Operator))));

			OnChanged();
			listController.Reload();
		}

		#endregion

		public string Image
		{
			get { return "Search.Filter.png"; }
		}


		public string AccessibleLabel { get { return Label; } }

		public string Label
		{
			get;
			set;
		}

		/// <summary>
		/// The label becomes the localized name of the first filtered attribute, with the total
		/// condition count in front when there is more than one, for example "3 " followed by that
		/// name.
		/// </summary>
		private void UpdateLabel(string entityName)
		{
			ResetLabel();
			if (Filter.Filters != null)
			{
				string name = null;
				int count = 0;
				foreach (MobileCrm.Data.FetchXml.Filter fil in Filter.Filters)
				{
					count += fil.Conditions.Count;
					if (name == null && fil.Conditions.Count > 0)
					{
						string attr = fil.Conditions[0].Attribute;
						var meta = Metadata.FindEntity(entityName, false);
						if (meta != null)
						{
							// detect combobox value and use its text instead
							if (meta[attr] == null && attr.EndsWith("name", System.StringComparison.Ordinal))
							{
								string maybeName = attr.Substring(0, attr.Length - 4);
								if (meta[maybeName] != null)
									attr = maybeName;
							}
						}
						if (meta != null) entityName = Localization.Get(meta.Name, attr);
						name = Localization.Get(entityName, attr);
					}
				}
				if (count > 1) name = count + " " + name;
				Label = name;
			}
		}

		/// <summary>
		/// Clearing the filter state also restores the default caption.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			ResetLabel();
		}

		void ResetLabel()
		{
			Label = Localization.Get("Cmd.Filter");
		}

		private static MetaProperty GetMetadataInfo(List<KeyValuePair<string, string>> attrs, int z, ref MetaEntity meta)
		{
			MetaProperty prop = null;
			if (attrs[z].Key.Contains("."))
			{
				string[] attrsplit = attrs[z].Key.Split('.');
				meta = Metadata.Entities[attrsplit[0]];
				prop = meta[attrsplit[1]];
			}
			else
			{
				prop = meta[attrs[z].Key];
			}
			return prop;
		}
	}
}
