using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Row container of an AdvancedListEx. A tap is reported with the index of the cell under it
	/// (the cell elements carry their index as Tag), or -1 outside any cell.
	/// </summary>
	public class AdvancedListExItem : ContentControl
	{
		readonly Action<AdvancedListExItem, int> m_cellClick;

		public AdvancedListExItem(AdvancedListEx list, Action<AdvancedListExItem, int> cellClick)
		{
			List = list;
			m_cellClick = cellClick;
			HorizontalContentAlignment = HorizontalAlignment.Stretch;
			VerticalContentAlignment = VerticalAlignment.Stretch;
			IsTabStop = false;
			Tapped += OnTapped;
			
		}

		public AdvancedListEx List { get; }

		void OnTapped(object sender, TappedRoutedEventArgs e)
		{
			m_cellClick?.Invoke(this, CellIndexOf(e.OriginalSource as DependencyObject));
		}

		int CellIndexOf(DependencyObject element)
		{
			for (var p = element; p != null && p != this; p = VisualTreeHelper.GetParent(p))
			{
				if (p is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out int index))
					return index;
				if (p is FrameworkElement fe2 && fe2.Tag is int i)
					return i;
			}
			return -1;
		}
	}
}
