/*
 * Lays out two child views side by side or stacked in a two-cell Grid. The cells are sized by star
 * weights that a relative split position sets; a collapsed cell gets zero length, and in stacked
 * layout the mode can make one cell fit its content. Changing orientation rebuilds the definitions
 * and reassigns each child's cell by its index. The view inserted first also becomes the source
 * for the caption, filter group, filter notifications and TitleChanged event that this view passes
 * through.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Renvaren.UI.WindowsRT
{
	public class SplitterView : Grid, Renvaren.UI.ISplitterView, IInternalFilterView, Renvaren.UI.IFormTabView
	{
		private bool m_isVertical;
		private bool m_isFirstCollapsed, m_isSecondCollapsed;

		/// <summary>
		/// Builds the two column definitions at once, so the collapse setters and UpdatePanels can
		/// index [0] and [1] from the start.
		/// </summary>
		public SplitterView()
		{
			SetIsVertical(true);
		}

		#region IView implementation

		public IForm Form { get; set; }

		public string Name
		{
			get
			{
				return BaseForm.GetName(this);
			}
		}

		public string IconName { get; set; }
		public bool HideIcon { get; set; }

		public string TabLabel
		{
			get
			{
				return BaseForm.GetLabel(this);
			}
			set
			{
				BaseForm.SetNameAndLabel(this, BaseForm.GetName(this), value);
			}
		}

		private bool m_isVisible = true;
		public bool IsVisible
		{
			get
			{
				return m_isVisible;
			}
			set
			{
				// Form must already be set to a BaseForm, because the setter casts it to report
				// the change.
				m_isVisible = value;
				((BaseForm)Form).NotifyChildVisibleChanged(this, value);
			}
		}

		#endregion

		#region ISplitterView implementation

		public bool IsVertical
		{
			get
			{
				return m_isVertical;
			}
			set
			{
				// Skipping an unchanged value avoids clearing and rebuilding the definitions.
				if (m_isVertical != value)
				{
					SetIsVertical(value);
				}
			}
		}

		void SetIsVertical(bool isVertical)
		{
			m_isVertical = isVertical;
			// Both collections are cleared, so only the axis in use has definitions and the other
			// axis has none.
			ColumnDefinitions.Clear();
			RowDefinitions.Clear();
			if (isVertical)
			{
				ColumnDefinitions.Add(new ColumnDefinition()
				{
					Width = GetFirstPanelLength()
				});
				ColumnDefinitions.Add(new ColumnDefinition()
				{
					Width = GetSecondPanelLength()
				});
			}
			else
			{
				RowDefinitions.Add(new RowDefinition()
				{
					Height = GetFirstPanelLength()
				});
				RowDefinitions.Add(new RowDefinition()
				{
					Height = GetSecondPanelLength()
				});
			}

			// Children keep their old Grid.Column or Grid.Row until LayoutItems reassigns them for
			// the new axis.
			LayoutItems();
		}

		void LayoutItems()
		{
			// A child's cell is its index in Children, so the first child goes in cell 0 and the
			// next in cell 1.
			for (int i = 0;  i < Children.Count; ++i)
			{
				var child = (FrameworkElement)Children[i];
				if (m_isVertical)
				{
					Grid.SetColumn(child, i);
				}
				else
				{
					Grid.SetRow(child, i);
				}
			}
		}

		public bool IsFirstCollapsed
		{
			get
			{
				return m_isFirstCollapsed;
			}
			set
			{
				m_isFirstCollapsed = value;
				var len = GetFirstPanelLength();
				if (m_isVertical)
				{
					ColumnDefinitions[0].Width = len;
				}
				else
				{
					RowDefinitions[0].Height = len;
				}
			}
		}

		public bool IsSecondCollapsed
		{
			get
			{
				return m_isSecondCollapsed;
			}
			set
			{
				m_isSecondCollapsed = value;
				var len = GetSecondPanelLength();
				if (m_isVertical)
				{
					ColumnDefinitions[1].Width = len;
				}
				else
				{
					RowDefinitions[1].Height = len;
				}
			}
		}

		public bool IsSeparatorVisible { get; set; }

		/// <summary>
		/// NaN means no split position has been given, and the panels then use the default weights
		/// of 1 and 2.
		/// </summary>
		double _splitPos = double.NaN;

		public double RelativeSplitPosition
		{
			get
			{
				return _splitPos;
			}
			set
			{
				_splitPos = value;
				// NaN resets the weights to 1 and 2, so the first panel gets a third of the space;
				// 0.3 gives weights 0.3 and 0.7, a 30/70 split.
				if (double.IsNaN(_splitPos))
				{
					_length1 = 1;
					_length2 = 2;
				}
				else
				{
					_length1 = _splitPos;
					_length2 = 1 - _splitPos;
				}
				UpdatePanels();
			}
		}

		private GridLength GetFirstPanelLength()
		{
			if (m_isFirstCollapsed)
			{
				return new GridLength(0);
			}

			// In stacked layout with Tree mode, the first row fits its content and the second row
			// takes the remaining space.
			if (!m_isVertical && _mode == SplitterViewMode.Tree)
			{
				return GridLength.Auto;
			}

			return new GridLength(_length1, GridUnitType.Star);
		}

		private GridLength GetSecondPanelLength()
		{
			if (m_isSecondCollapsed)
			{
				return new GridLength(0);
			}

			// Grid mode is the mirror case: the second row fits its content and the first row
			// fills the rest.
			if (!m_isVertical && _mode == SplitterViewMode.Grid)
			{
				return GridLength.Auto;
			}
			return new GridLength(_length2, GridUnitType.Star);
		}

		private void UpdatePanels()
		{
			var len1 = GetFirstPanelLength();
			var len2 = GetSecondPanelLength();
			if (m_isVertical)
			{
				ColumnDefinitions[0].Width = len1;
				ColumnDefinitions[1].Width = len2;
			}
			else
			{
				RowDefinitions[0].Height = len1;
				RowDefinitions[1].Height = len2;
			}
		}

		public void InsertView(bool first, IView view)
		{
			var uiElement = (UIElement)view;
			// A view inserted first goes to index 0 and moves any existing child to the next cell;
			// any other view is appended.
			if (first)
			{
				Children.Insert(0, uiElement);
				if (m_filterView != null)
				{
					// Unhooking the previous first view stops its title changes from still being
					// forwarded.
					m_filterView.TitleChanged -= OnTitleChanged;
				}

				// A first view that is not an IInternalFilterView clears the link, so Caption and
				// FilterGroup then return null.
				m_filterView = view as IInternalFilterView;

				if (m_filterView != null)
				{
					m_filterView.TitleChanged += OnTitleChanged;
				}
			}
			else
			{
				Children.Add(uiElement);
			}
			LayoutItems();
		}

		public IView this[int index]
		{
			get
			{
				// Returns null when the index is out of range or the child is not an IView.
				return Children.ElementAtOrDefault<UIElement>(index) as IView;
			}
			set
			{
				// Setting index 0 inserts at the front; any other index appends, whatever its
				// value.
				InsertView(index == 0, value);
			}
		}

		SplitterViewMode _mode;

		public SplitterViewMode Mode
		{
			get
			{
				return _mode;
			}
			set
			{
				if (_mode != value)
				{
					_mode = value;
					UpdatePanels();
				}
			}
		}

		double _length1 = 1;
		double _length2 = 2;

		#endregion

		#region IInternalFilterView implementation

		public event EventHandler TitleChanged;

		private void OnTitleChanged(object sender, EventArgs args)
		{
			var handler = TitleChanged;
			if (handler != null)
			{
				// The event is raised again with this view as sender, so listeners see the
				// splitter and not the inner view.
				handler(this, args);
			}
		}

		public string Caption
		{
			get
			{
				return m_filterView == null ? null : m_filterView.Caption;
			}
		}

		public FilterGroup FilterGroup
		{
			get
			{
				return m_filterView == null ? null : m_filterView.FilterGroup;
			}
		}

		private IInternalFilterView m_filterView;

		void IInternalFilterView.OnFilterChanged(FilterChangeKind kind)
		{
			if (m_filterView != null)
			{
				m_filterView.OnFilterChanged(kind);
			}
		}

		#endregion
	}
}
