using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.Controls
{
	/// <summary>
	/// List box whose rows are AdvancedListItems; it reports row selection, row clicks and clicks
	/// of buttons inside a row as events.
	/// </summary>
	public class AdvancedList : ListBox
	{
		public event EventHandler<AdvancedListItemEventArgs> ItemSelectionChanged;
		public event EventHandler<AdvancedListItemEventArgs> RowClick;
		public event EventHandler<AdvancedListItemEventArgs> ButtonClick;

		protected override DependencyObject GetContainerForItemOverride() => new AdvancedListItem(this);

		protected override bool IsItemItsOwnContainerOverride(object item) => item is AdvancedListItem;

		public virtual void OnSelectionChanged(AdvancedListItem item)
		{
			ItemSelectionChanged?.Invoke(this, new AdvancedListItemEventArgs(item, null));
		}

		public virtual void OnRowClick(AdvancedListItem item)
		{
			RowClick?.Invoke(this, new AdvancedListItemEventArgs(item, null));
		}

		public virtual void OnButtonClick(FrameworkElement button, AdvancedListItem item)
		{
			ButtonClick?.Invoke(this, new AdvancedListItemEventArgs(item, button));
		}
	}
}
