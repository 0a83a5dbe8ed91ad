/*
 * A panel that fills the filter-view role without filter text of its own: a FlipView forwards
 * filter changes to its selected view's IInternalFilterView.OnFilterChanged, and this panel
 * re-raises them as FilterChanged with itself as sender.
 */
using System;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Filter view panel.
	/// </summary>
	public class FilterViewPanel : Panel, IFilterView, IInternalFilterView
	{
		string m_caption;
		FilterGroup _filterGroup;

		public IFilterView View { get { return this; } }

		#region IInternalFilterView

		void IInternalFilterView.OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			FilterChanged?.Invoke(this, args);
		}

		#endregion

		#region IFilterView

		public event EventHandler<FilterChangedEventArgs> FilterChanged;
		public event EventHandler CaptionChanged;
		/// <summary>
		/// The caption of the filter view.
		/// </summary>
		public string Caption
		{
			get { return m_caption; }
			set
			{
				// Setting the same caption again raises no event.
				if (m_caption != value)
				{
					m_caption = value;
					if (CaptionChanged != null)
						CaptionChanged(this, EventArgs.Empty);
				}
			}
		}
		/// <summary>
		/// The filter group.
		/// </summary>
		public FilterGroup FilterGroup
		{
			get { return _filterGroup; }
			set
			{
				if (value != _filterGroup)
				{
					_filterGroup = value;
				}
			}
		}
		string IFilterView.EmptyFilterText { get; set; }

		/// <summary>
		/// Filter visibility always reads false and its setter is ignored; filter text is always
		/// null, and the two methods below do nothing.
		/// </summary>
		bool IFilterView.IsFilterVisible
		{
			get { return false; }
			set { }
		}

		string IFilterView.FilterText
		{
			get { return null; }
		}

		void IFilterView.SetFilterText(string text, bool raiseChangeEvent) { }
		void IFilterView.RaiseFilterChanged(FilterChangeKind changeKind) { }
		#endregion
	}
}
