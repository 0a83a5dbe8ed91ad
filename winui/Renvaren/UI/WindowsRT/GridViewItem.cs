/*
 * Wraps a view as a card: a grid whose row 0 holds a TitleBox header and whose row 1 holds the
 * view. The owning FlexiGridView creates the items and receives header double-taps and expand
 * clicks. It then calls UpdateCellView to learn how tall each card should be. Expansion state is
 * stored on the header, not on the item. Header reads Children[0], so the TitleBox must stay the
 * first child. The view's height is estimated from LogicalHeight: Px units are used as given, and
 * other units are scaled by the kind of view.
 */
using System.Linq;
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Renvaren.UI.WindowsRT
{
	public class GridViewItem : Grid
	{
		/// <summary>
		/// Tries the view's visual parent first. If the view is not a DependencyObject or is not
		/// parented by a card, it scans the panel's children for a card whose View is the same
		/// reference. It returns null when none matches.
		/// </summary>
		public static GridViewItem ItemFromView(Panel grid, IView view)
		{
			DependencyObject d = view as DependencyObject;
			GridViewItem r = d != null ? VisualTreeHelper.GetParent(d) as GridViewItem : null;
			if (r == null)
			{
				foreach (UIElement e in grid.Children)
				{
					GridViewItem item = e as GridViewItem;
					if (item != null && item.View == view)
						return item;
				}
			}

			return r;
		}

		/// <summary>
		/// The header is added before the view, which keeps it at Children[0] where Header and
		/// UpdateCellView cast it back to TitleBox.
		/// </summary>
		public GridViewItem(FlexiGridView parent, IView view, int showHeader, bool colSpan, GridUnit height, bool useCards = true)
		{
			FrameworkElement fe = (FrameworkElement)view;
			this.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			this.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			TitleBox item = new TitleBox(Platform.AppStyle.CardBackground, Platform.AppStyle.CardForeground, HorizontalAlignment.Left,Platform.AppStyle.CardInteractiveForeground)
			{
				Text = BaseForm.GetLabel(fe),
				IconName = view.GetTabImagePath('.')
			};
			item.IsIconVisible = showHeader == (int)Gui.ShowHeader.Show;
			item.SetFilterView(view as IInternalFilterView);
			item.DoubleTapped += (a, b) => Parent.OnItemHeaderDoubleTapped(View, b);
			item.ExpandClicked += (a, b) =>
			{
				// The state is captured before CollapseAndRefreshAllGridViews, which may collapse
				// this card too; the toggle must use the state the user saw.
				bool wasExpanded = this.IsExpanded;
				if (Parent.IsSingleCardExpand)
				{
					Parent.CollapseAndRefreshAllGridViews();
				}
				Parent.ExpandView(view, !wasExpanded);
			};
			this.Background = Platform.AppStyle.CardBackground;
			AppColor<SolidColorBrush> border = Platform.AppStyle.CardBorder;
			// A border and rounded corners are drawn only when cards are requested and the style's
			// border colour is not transparent.
			if (useCards && !border.IsTransparent)
			{
				this.BorderBrush = (SolidColorBrush)border;
				this.BorderThickness = new Thickness(1.0);
				this.CornerRadius = new CornerRadius(8.0);
				item.BorderBrush = (SolidColorBrush)border;
			}
			this.Children.Add(item);
			// With Hide, row 0 is collapsed to zero height, so the header stays in the tree but
			// takes no space.
			if (showHeader == (int)Gui.ShowHeader.Hide)
			{
				this.RowDefinitions[0].Height = new GridLength(0.0);
			}
			Grid.SetRow(fe, 1);
			this.Children.Add(fe);
			this.View = view;
			this.ShowHeader = showHeader;
			this.ColSpan = colSpan;
			this.LogicalHeight = height;
			this.Parent = parent;
			this.IsExpanded = true;
		}

		public bool IsHeaderVisible
		{
			// GridLength.Auto carries a Value of 1, so any non-zero height, Auto included, counts
			// as visible; only the explicit 0 from Hide or the setter reads as hidden.
			get { return this.RowDefinitions[0].Height.Value > 0; }
			set { this.RowDefinitions[0].Height = value ? GridLength.Auto : new GridLength(0.0); }
		}

		public bool IsExpanded
		{
			get { return Header.IsExpanded; }
			set { Header.IsExpanded = value; }
		}

		public FlexiGridView Parent { get; private set; }

		public void UpdateCommands(ICommand primary, ICommand secondary)
		{
			var header = Header;
			header.PrimaryCommand = primary;
			header.SecondaryCommand = secondary;
		}

		public string IconName { get { return Header.IconName; } set { Header.IconName = value; } }
		public string Label { get { return Header.Text; } set { Header.Text = value; } }
		public bool IsIconVisible { get { return Header.IsIconVisible; } set { Header.IsIconVisible = value; } }
		public TitleBox Header { get { return (TitleBox)Children[0]; } }

		const double ExpectedRowTemplateHeight = 48.0;
		const double ExpectedDetailItemHeight = 24.0;

		/// <summary>
		/// Returns the card's total height: the header's measured height, plus the view height from
		/// UpdateView, plus the top and bottom border. For example, a 40 header, a 200 Px view with
		/// margin 8 and a 1 border give 40 + 208 + 2 = 250.
		/// </summary>
		public double UpdateCellView(int availableWidth, int viewMarginY, out double headerHeight)
		{
			double mapHeight = UpdateView(availableWidth, viewMarginY);
			var border = BorderThickness;
			TitleBox titleBox = (TitleBox)Children[0];
			// The header's bottom rule separates it from the view only while the view is shown.
			if (IsExpanded)
				titleBox.BorderThickness = new Thickness(0, 0, 0, 1);
			else
				titleBox.BorderThickness = new Thickness(0);
			if (ShowHeader != (int)Gui.ShowHeader.Hide)
			{
				// Measuring with unbounded height at the card's width yields the height the title
				// needs, including wrapping.
				titleBox.Measure(new Windows.Foundation.Size(availableWidth, double.PositiveInfinity));
				headerHeight = titleBox.DesiredSize.Height;
			}
			else
				headerHeight = 0;
			return headerHeight + mapHeight + border.Top + border.Bottom;
		}

		/// <summary>
		/// A collapsed card hides its view and reserves only the margin. Otherwise a Px height is
		/// used as is. Any other unit is treated as a count: rows for lists, and a multiple of half
		/// the width for other views.
		/// </summary>
		private double UpdateView(int width, int viewMarginY)
		{
			UIElement vw = (UIElement)View;
			if (!IsExpanded)
			{
				vw.Visibility = Visibility.Collapsed;
				return viewMarginY;
			}

			vw.Visibility = Visibility.Visible;
			GridUnit height = LogicalHeight;
			if (height.Kind == GridUnitKind.Px)
				return height.Value + viewMarginY;

			// A negative logical height is treated as zero.
			int logicalHeight = Math.Max(0, height.Value);

			{
				DetailViewEx dv = vw as DetailViewEx;
				if (dv != null)
				{
					double actualSize = dv.DocumentSize;
					// Before layout the document size is 0, so the height is estimated from
					// visible items: for example, 5 visible items give 5 × 24 = 120.
					if (actualSize == 0.0)
					{
						actualSize = dv.Children.OfType<IDetailItem>().Where(i => i.IsVisible).Count() * ExpectedDetailItemHeight;
					}

					// With a visible header the margin is counted one and a half times.
					return actualSize + (IsHeaderVisible ? 1.5 : 1.0) * viewMarginY;
				}
			}

			{
				// A FlipView is sized by its first child, so a list inside it gets the list
				// estimate.
				FlipView dv = vw as FlipView;
				if (dv != null && dv.Children.Count > 0)
					vw = dv.Children[0];
			}

			RenvarenListView list = vw as RenvarenListView;
			if (list != null)
			{
				// Uses the first row template's height per row, or 48 when there is none. For
				// example, 3 rows with no template and margin 8 give 48 × 3 + 8 = 152.
				return (list.AdvancedList?.Templates?.FirstOrDefault()?.Height ?? ExpectedRowTemplateHeight) * logicalHeight + viewMarginY;
			}

			// This is integer arithmetic, so the half is truncated: a width of 301 with count 1
			// gives 150 before the margin is added.
			return (int)(width * logicalHeight / 2) + viewMarginY;
		}

		internal void SetHeaderWrapTitle(bool wrap)
		{
			Header.SetWrapTitle(wrap);
		}

		public int ShowHeader { get; set; }
		public bool ColSpan { get; set; }
		public GridUnit LogicalHeight { get; set; }
		public IView View { get; set; }
	}
}
