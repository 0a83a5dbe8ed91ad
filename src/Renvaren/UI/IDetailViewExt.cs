using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvaren.UI
{
	/// <summary>
	/// Represents an extension class having members and methods useful for <see cref="IDetailView"/> implementations.
	/// </summary>
	public static class IDetailViewExt
	{
		public static int AddItem(this IDetailView view, IDetailItem item, IDetailViewItemStyle style)
		{
			// An index of -1 appends at the end.
			return view.InsertItem(-1, item, style);
		}

		public static int AddItem(this IDetailView2 view, IDetailItemContainer container, IDetailItem item, IDetailViewItemStyle style)
		{
			return view.InsertItem(container, -1, item, style);
		}

		public static IDetailItem AddItem(this IDetailView view, Type type, string name, string label, bool isNullable, object value, IDetailViewItemStyle style, bool validated = false)
		{
			IDetailItem item = view.CreateItem(type);
			item.Name = name;
			item.Label = label;
			item.IsNullable = isNullable;
			item.Value = value;
			item.Validate = validated;
			AddItem(view, item, style);
			return item;
		}

		/// <summary>
		/// Adds an item of the detail item interface T, as the AddItem taking a Type does.
		/// </summary>
		public static T AddItem<T>(this IDetailView view, string name, string label, bool isNullable, object value, IDetailViewItemStyle style, bool validated = false) where T : IDetailItem
		{
			return (T)AddItem(view, typeof(T), name, label, isNullable, value, style, validated);
		}

		public static IDetailItem AddItem(this IDetailView2 view, IDetailItemGrid grid, Type type, string name, string label, bool isNullable, object value, IDetailViewItemStyle style, int column, int row, int colSpan, int rowSpan)
		{
			IDetailItem item = view.CreateItem(type);
			item.Name = name;
			item.Label = label;
			item.IsNullable = isNullable;
			item.Value = value;
			IDetailItemGridSupport gridSupport = item as IDetailItemGridSupport;
			if (gridSupport != null)
			{
				gridSupport.Column = column;
				gridSupport.Row = row;
				gridSupport.ColSpan = colSpan;
				gridSupport.RowSpan = rowSpan;
				view.AddItem(grid, item, style);
			}
			else
			{
				view.AddItem(item, style);
			}
			return item;
		}

		public static IDetailItemGrid AddGridItem(this IDetailView2 view, string name, IDetailViewItemStyle style, string columns, string rows)
		{
			// The cast throws if the view creates an item that does not implement IDetailItemGrid.
			IDetailItemGrid itemGrid = (IDetailItemGrid)view.AddItem(typeof(IDetailItemGrid), name, null, false, null, style);
			itemGrid.SetGrid(Parse(columns).ToArray(), Parse(rows).ToArray());
			return itemGrid;
		}

		/// <summary>
		/// Entries are separated by ';', as in "Auto;*;100". Null or empty input gives one Auto
		/// entry, so a grid always has at least one column and row.
		/// </summary>
		static List<DetailGridLength> Parse(string val)
		{
			List<DetailGridLength> grid = new List<DetailGridLength>();
			if (!string.IsNullOrEmpty(val))
			{
				string[] items = val.Split(';');
				foreach (var item in items)
					grid.Add(new DetailGridLength(item.Trim()));
			}
			else
				grid.Add(default(DetailGridLength));

			return grid;
		}

		/// <summary>
		/// Creates new instance of either <see cref="IDetailItemCustom"/> or <see cref="IDetailItemSeparator"/> for the specified <see cref="IDetailView"/>.
		/// </summary>
		/// <typeparam name="T">The type of the item to create. It must be inherited from the <see cref="IDetailItem"/> interface.</typeparam>
		public static T CreateItem<T>(this IDetailView view) 
		{
			return (T)view.CreateItem(typeof(T));
		}

		/// <summary>
		/// Creates new instance of either <see cref="IDetailItemComboBox"/> for the specified <see cref="IDetailView"/> from the specified . 
		/// </summary>
		/// <typeparam name="TComboItem">The type of the source item.</typeparam>
		/// <param name="source">The source of data for the combo.</param>
		/// <param name="LabelForItem">The function to get label.</param>
		/// <returns></returns>
		public static IDetailItemComboBox CreateComboItem<TComboItem>(this IDetailView view, IEnumerable<TComboItem> source, Func<TComboItem, string> LabelForItem) where TComboItem : class
		{
			IDetailItemComboBox comboItem = CreateItem<IDetailItemComboBox>(view);

			List<KeyValuePair<string, object>> list = new List<KeyValuePair<string, object>>();

			foreach (TComboItem item in source)
				list.Add(new KeyValuePair<string, object>(LabelForItem(item), item));

			comboItem.ListDataSource = list;
			comboItem.DisplayMember = "Key";
			comboItem.ValueMember = "Value";

			return comboItem;
		}

		/// <summary>
		/// Arranges items of the <see cref="IDetailView"/> into groups separated by horizontal spaces (not lines as for <see cref="IDetailViewHorizontal.SeparatorColor"/>).
		/// </summary>
		/// <param name="groups">Array specifying sizes of groups.</param>
		public static void SetupGroups(this IDetailView view, params int[] groups)
		{
			SetupGroups(view, null, groups);
		}

		/// <summary>
		/// As SetupGroups, with the given style for the spacers.
		/// </summary>
		public static void SetupGroups(this IDetailView view, IDetailViewItemStyle spacerStyle, params int[] groups)
		{
			// Each group size moves past the items of that group. A spacer is inserted after each
			// group, except after the last when the groups already cover every item.
			if (groups == null) return;

			int itemCount = view.Count;
			int currentIndex = 0;
			foreach (int group in groups)
			{
				currentIndex += group;
				if(currentIndex >= itemCount)
					break;

				IDetailItem spacer = view.CreateItem(typeof(IDetailItemSeparator));
				if (spacer == null)
					break; // not a vertical viw
				
				// The name "-" keeps spacers from matching real item names in IndexOf.
				spacer.Name = "-"; // set to some dummy, so that it is does not show up in IndexOf method!
				view.InsertItem(currentIndex, spacer, spacerStyle);
				++itemCount;
				// The extra increment skips over the spacer just inserted, so the next group is
				// counted from after it.
				++currentIndex;
			}
		}

        public static int IndexOf(this IDetailView dv, string name)
        {
            int count = dv.Count;
            for (int i = 0; i < count; i++)
                if (dv[i].Name == name)
                    return i;
            return -1;
        }
	}
}
