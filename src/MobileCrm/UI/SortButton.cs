/*
 * Sorts an entity list by one attribute, either chosen by the user or taken from the default. The
 * default order is read from the layout fetch in CustomizeFetch, while the user's choice is kept
 * in OrderBy and written back into the fetch. OrderBy is cleared whenever it matches the default
 * in both attribute and direction, so HasValue means "differs from the default". The label and
 * image follow OrderBy, or the default when none is set. Every assignment to either order raises
 * OnChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.UI
{
	class SortButton : BaseListSearchButton, IListSearchButton
	{
		#region IListSearchButton Members

		/// <summary>
		/// allowedFields is a ';'-separated list of property names; when it is null or empty, every
		/// property passes. For example, "name;city" keeps only those two before the type filter
		/// runs. The result pairs each name with its label, sorted by label in the current culture,
		/// ignoring case.
		/// </summary>
		public static List<KeyValuePair<string, string>> GetAttributeList(MetaEntity meta, string allowedFields, Func<MetaProperty, bool> filter)
		{
			HashSet<string> allowed = null;
			if (!string.IsNullOrEmpty(allowedFields))
				allowed = new HashSet<string>(allowedFields.Split(';'));

			var list = meta.Properties
				.Where(p => allowed == null || allowed.Contains(p.Name))
				.Where(filter)
				.Select(p => new KeyValuePair<string, string>(p.Name, Localization.Get(meta.Name, p.Name)))
				.ToList();

			list.Sort((KeyValuePair<string, string> a, KeyValuePair<string, string> b) => string.Compare(a.Value, b.Value, StringComparison.CurrentCultureIgnoreCase));
			return list;
		}

		public override bool HasValue
		{
			get { return OrderBy != null; }
		}

		public string Image
		{
			get { return IsDescending ? "Search.SortDesc.png" : "Search.SortAsc.png"; }
		}

		public string AccessibleLabel { get { return Label; } }

		public string Label
		{
			get
			{
				Order effective = EffectiveOrderBy;
				if (effective != null)
				{
					string attribute = effective.Attribute;
					string alias = null;
					// Order.ParseAttribute normalizes the attribute (and alias) before lookup. The
					// entity comes from the order's ParentEntity when it has one, otherwise from
					// the list's EntityName.
					Order.ParseAttribute(ref attribute, ref alias);

					string entityName = effective.ParentEntity;
					if (string.IsNullOrEmpty(entityName))
						entityName = EntityName;

					return Localization.Get(entityName, attribute);
				}

				return Localization.Get("ActivityFilter.Sort");
			}
		}

		bool IsDescending
		{
			get { return EffectiveOrderBy != null && EffectiveOrderBy.IsDescending; }
		}

		Order EffectiveOrderBy
		{
			get { return OrderBy ?? DefaultOrderBy; }
		}

		Order m_defaultOrderBy;
		Order DefaultOrderBy
		{
			get { return m_defaultOrderBy; }
			set
			{
				m_defaultOrderBy = value;
				OnChanged();
			}
		}

		Order m_orderBy;
		public Order OrderBy
		{
			get { return m_orderBy; }
			set
			{
				// Example: the default is createdon descending and the user picks createdon
				// descending; OrderBy becomes null and the "Default" entry leaves the menu.
				if (value != null && m_defaultOrderBy != null)
				{
					if (value.Attribute == m_defaultOrderBy.Attribute && value.IsDescending == m_defaultOrderBy.IsDescending)
						value = null;
				}

				m_orderBy = value;
				OnChanged();
			}
		}

		public string EntityName { get; set; }

		public override void Reset()
		{
			OrderBy = null;
		}

		public override void OnClick(BaseEntityList controller)
		{
			EntityName = controller.CurrentEntityName;
			MetaEntity meta = Metadata.FindEntity(controller.CurrentEntityName, true);
			List<KeyValuePair<string, string>> attrs = GetAttributeList(meta, AllowedFields, p => 
					{
						return CrmType.Owner != p.Type 
							&& CrmType.Customer != p.Type 
							&& CrmType.UniqueIdentifier != p.Type
							&& CrmType.Image != p.Type;
					});

			List<string> actionNames = attrs.Select(kv => kv.Value).ToList();
			// The direction toggle is always the first extra entry, and "Default" is put ahead of
			// it only while a user order exists. With both shown, taps 0, 1 and 2 map to -2
			// (default), -1 (toggle) and attrs[0].
			int actions = 1;
			actionNames.Insert(0, Localization.Get(IsDescending ? "AdvancedFind.SwitchToAscending" : "AdvancedFind.SwitchToDescending"));
			if (HasValue)
			{
				actionNames.Insert(0, Localization.Get("ActivityFilter.Default"));
				++actions;
			}
			

			controller.ListView.Form.MessageBox
				(
				index =>
				{
					index -= actions;
					// The log gets the attribute name for attribute picks and null for the toggle
					// or default entries.
					UsageLogger.LogFeature("EntityList.Sort", controller.EntityName,
						(index >= 0 && index < attrs.Count) ? attrs[index].Key : null);

					if (index == -1)
					{
						// Toggles a clone rather than the stored Order and assigns it through the
						// setter, so the default comparison and OnChanged both run. Toggling back
						// to the default direction clears OrderBy.
						Order newOrder = OrderBy ?? DefaultOrderBy;
						if (newOrder != null)
						{
							newOrder = newOrder.Clone();
							newOrder.IsDescending = !newOrder.IsDescending;
							OrderBy = newOrder;
						}
					}
					else if (index == -2)
					{
						OrderBy = null;
					}
					else
					{
						string attribute = attrs[index].Key;
						Order newOrder = new Order { Attribute = attribute };
						// Date and money columns start descending, so the newest or largest values
						// come first.
						SelectSortDirection(meta, attribute, newOrder);
						
						OrderBy = newOrder;
					}
					controller.Reload();
				},
				Localization.Get("ActivityFilter.Sort"),
				false,
				Localization.Get("Cmd.Cancel"),
				actionNames.ToArray()
				);
		}

		/// <summary>
		/// Leaves o untouched for attributes missing from meta and for types other than DateTime
		/// and Money.
		/// </summary>
		public static void SelectSortDirection(MetaEntity meta, string attributeName, Order o)
		{
			MetaProperty prop = meta[attributeName];
			if (prop != null)
			{
				if (prop.Type == CrmType.DateTime || prop.Type == CrmType.Money)
				{
					o.IsDescending = true;
				}
			}
		}

		public override void CustomizeFetch(Fetch fetch)
		{
			EntityName = fetch.Entity.Name;
			List<Order> lpreorders = new List<Order>();
			// The first order found anywhere in the layout fetch becomes the default; the
			// DefaultOrderBy setter raises OnChanged on every fetch.
			if (fetch.Entity.FindOrderRecursive(lpreorders, null, null))		//get default sorting from layout
				DefaultOrderBy = lpreorders[0];
			if (OrderBy != null)												//If sorting is set by user get it
				fetch.Entity.SetOrderRecursive(OrderBy);
		}

		#endregion
	}
}
