using System;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A view that keeps the filter state of IFilterView (caption, filter group, filter text) for
	/// the form's shared search box, and raises FilterChanged when the text is set with notice.
	/// </summary>
	public class FilterControlBase : UserControl, IFilterView
	{
		string m_filterText = string.Empty;

		public string Caption { get; set; }
		public FilterGroup FilterGroup { get; set; }
		public string EmptyFilterText { get; set; }
		public bool IsFilterVisible { get; set; }
		public string FilterText => m_filterText;

		public event EventHandler<FilterChangedEventArgs> FilterChanged;

		public void SetFilterText(string text, bool raiseChangeEvent)
		{
			m_filterText = text ?? string.Empty;
			if (raiseChangeEvent)
				FilterChanged?.Invoke(this, new FilterChangedEventArgs(FilterChangeKind.TextChanged));
		}

		public void RaiseFilterChanged(FilterChangeKind changeKind)
		{
			FilterChanged?.Invoke(this, new FilterChangedEventArgs(changeKind));
		}
	}
}
