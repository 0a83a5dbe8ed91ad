using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// A panel with flipable views: all views fill it, only the selected one is visible.
	/// </summary>
	public class FlipView : Grid, IFlipView, IView
	{
		private int m_selectedViewIndex = -1;

		/// <summary>
		/// Inserts a view; an out-of-range index appends. The first view becomes the selected one.
		/// </summary>
		public void InsertView(int index, object view)
		{
			if (index < 0 || index > Children.Count)
				index = Children.Count;
			var element = (UIElement)view;
			Children.Insert(index, element);
			if (m_selectedViewIndex < 0)
				m_selectedViewIndex = index;
			else if (index <= m_selectedViewIndex)
				m_selectedViewIndex++;
			element.Visibility = index == m_selectedViewIndex ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Shows the view at viewIndex and hides the others; animate is not used.
		/// </summary>
		public void SelectView(int viewIndex, bool animate)
		{
			m_selectedViewIndex = viewIndex;
			for (int i = 0; i < Children.Count; i++)
				Children[i].Visibility = i == viewIndex ? Visibility.Visible : Visibility.Collapsed;
		}

		public IView SelectedView => Children.ElementAtOrDefault(m_selectedViewIndex) as IView;

		public int SelectedViewIndex
		{
			get { return m_selectedViewIndex; }
			set { SelectView(value, true); }
		}

		public IForm Form { get; set; }

		private bool m_isVisible = true;
		public bool IsVisible
		{
			get { return m_isVisible; }
			set
			{
				m_isVisible = value;
				((BaseForm)Form).NotifyChildVisibleChanged(this, value);
			}
		}
	}
}
