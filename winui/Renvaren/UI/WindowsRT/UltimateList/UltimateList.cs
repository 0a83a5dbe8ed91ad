/*
 * Shows an IList as a scrolling list that creates controls only for the items near the visible
 * area, placing them on a Canvas inside a ScrollViewer. Item rectangles are computed lazily into
 * m_layout. Setting DataSource resets state and queues UpdateViewPort, which runs again on every
 * scroll. UpdateViewPort extends the layout through LayoutMoreItems, raises MoreDataNeeded when
 * the layout ends short of the window, and creates, reuses or removes containers. Collection
 * changes, and selection changes that alter an item's measured size, truncate m_layout from the
 * affected index and queue another pass. Scroll requests made before the control has a size are
 * held and replayed on the first size change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace Renvaren.UI.WindowsRT.UltimateList
{
	public class UltimateList : UserControl
	{
		/// <summary>
		/// Stays 0 until a data source is assigned; the DataSource setter sets it to -1, and
		/// SetSelectedIndex keeps it at -1 or a valid index into the source.
		/// </summary>
		private int m_selectedIndex;
		/// <summary>
		/// Offset asked for while the control had no size; m_scroll_SizeChanged replays it only
		/// within 300 ms of m_initialScrollRequestTime, which holds Environment.TickCount from the
		/// request.
		/// </summary>
		private double? m_initialScrollOffset;
		private int m_initialScrollRequestTime = 0;
		/// <summary>
		/// Set once MoreDataNeeded has been raised, so it is raised at most once until a collection
		/// change or ClearCache resets the flag.
		/// </summary>
		private bool m_dataRequested = false;
		/// <summary>
		/// Offset the ScrollViewer could not reach yet; EnsureItemVisible measures from it instead
		/// of the live offset, and UpdateViewPort clears it.
		/// </summary>
		private double? m_scrollOffsetRequested;
		private IList? m_dataSource;
		/// <summary>
		/// While true, RequestUpdateViewPort does nothing, so any number of requests collapse into
		/// one UpdateViewPort, which clears the flag.
		/// </summary>
		private bool m_updatePending = false;
		private bool m_isHorizontalScrollEnabled = false;
		private bool m_isVertical;
		private bool m_shrinkToFit = false;
		private int m_maxColumns = 1;
		private int m_maxRows = 1;
		/// <summary>
		/// Header position in panel coordinates along the scroll axis, kept by
		/// UpdateSearchBarPosition within one header height above the viewport top.
		/// </summary>
		private double m_headerPosition = 0;
		private double m_headerOffset = 0;
		/// <summary>
		/// In vertical mode the first line of items starts at this offset, so the header occupies
		/// the start of the panel.
		/// </summary>
		private double m_headerHeight = 0;
		private Canvas m_panel;
		private ScrollViewer m_scroll;
		/// <summary>
		/// Bounds for items 0..Count-1 of the data source, in order along the scroll axis; only a
		/// prefix of the source is ever laid out.
		/// </summary>
		private List<ListItemLayout> m_layout = new List<ListItemLayout>();

		public UltimateList()
		{
			m_scroll = new ScrollViewer();
			m_panel = new Canvas();

			// The scroll viewer's theme follows whether this style background is dark.
			var standardBackground = Platform.AppStyle.ListBackground;
			this.Background = standardBackground;

			Content = m_scroll;
			IsTabStop = true;
			m_scroll.VerticalAlignment = VerticalAlignment.Top;
			m_scroll.HorizontalAlignment = HorizontalAlignment.Left;
			m_scroll.ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.System;
			m_scroll.ZoomMode = ZoomMode.Disabled;
			m_scroll.VerticalSnapPointsType = SnapPointsType.None;
			m_scroll.HorizontalSnapPointsType = SnapPointsType.None;
			m_scroll.Content = m_panel;
			m_scroll.ViewChanged += m_scroll_ViewChanged;

			m_scroll.SetBinding(ScrollViewer.BackgroundProperty, new Microsoft.UI.Xaml.Data.Binding() { Path = new PropertyPath("Background"), Source = this });
			// m_isVertical starts false, so this call sets the scroll modes, margin and vertical
			// orientation explicitly.
			SetIsVertical(true);
			m_scroll.RequestedTheme = standardBackground.IsDark ? ElementTheme.Dark : ElementTheme.Light;
			// Any press in the list takes keyboard focus, so the key handlers below receive arrow
			// and Enter keys.
			m_scroll.PointerPressed += m_panel_PointerPressed;

			this.SizeChanged += new SizeChangedEventHandler(UltimateList_SizeChanged);
			this.KeyDown += new KeyEventHandler(UltimateList_KeyDown);
			this.KeyUp += new KeyEventHandler(UltimateList_KeyUp);
			this.UseSystemFocusVisuals = true;
		}

		/// <summary>
		/// Up stops at index 0, and Down from -1 selects 0. Each step goes through SelectedIndex,
		/// which scrolls the new row into view without animation; for example, index -1 with 5
		/// items and Down gives 0.
		/// </summary>
		private void UltimateList_KeyDown(object sender, KeyRoutedEventArgs e)
		{
			int oldIndex = SelectedIndex;
			if (m_dataSource != null)
			{
				if (oldIndex > 0 && e.Key == VirtualKey.Up)
					SelectedIndex = oldIndex - 1;
				else if (oldIndex >= -1 && (oldIndex + 1) < m_dataSource.Count && e.Key == VirtualKey.Down)
					SelectedIndex = oldIndex + 1;
			}
		}
		/// <summary>
		/// Enter is handled on key up and only raises RowClick when a row is selected.
		/// </summary>
		private void UltimateList_KeyUp(object sender, KeyRoutedEventArgs e)
		{
			if (SelectedIndex >= 0 && e.Key == VirtualKey.Enter)
				this.OnRowClick();
		}
		private void m_panel_PointerPressed(object sender, PointerRoutedEventArgs e)
		{
			this.Focus(FocusState.Programmatic);
		}

		// Creates an AutomationPeer for an UltimateList, used to expose accessibility information
		protected override AutomationPeer OnCreateAutomationPeer()
		{
			return new UltimateList.AccessibleButtonAutomationPeer(this);
		}

		/// <summary>
		/// The accessible name is the text of a TextBlock found inside the selected row's
		/// container.
		/// </summary>
		public class AccessibleButtonAutomationPeer : FrameworkElementAutomationPeer
		{
			public AccessibleButtonAutomationPeer(FrameworkElement owner)
				: base(owner) { }

			// Provides the name of the accessible UltimateList
			protected override string GetNameCore()
			{
				UltimateList lst =(UltimateList)Owner;

				if (lst.SelectedIndex >= 0)
				{
					// Containers exist only for rows near the viewport, so a selected row scrolled
					// far away yields an empty name.
					var cont = lst.ContainerFromIndex(lst.SelectedIndex) as DependencyObject;
					if (cont != null)
					{
						var textBlock = RenvarenListView.FindChild<TextBlock>(cont);
						if (textBlock != null)
						{
							return textBlock.Text;
						}
					}
				}
				return "";
			}

			// Provides an override for the value of AutomationControlType from UltimateList
			protected override AutomationControlType GetAutomationControlTypeCore()
			{
				return AutomationControlType.List;
			}
		}

		/// <summary>
		/// The new Background property is forwarded to the inner ScrollViewer by
		/// OnBackgroundChanged.
		/// </summary>
		public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(name: "Background", propertyType: typeof(Brush), ownerType: typeof(UltimateList), typeMetadata: new PropertyMetadata(null, OnBackgroundChanged));
		public Brush? Background
		{
			get { return (Brush?)GetValue(BackgroundProperty); }
			set { SetValue(BackgroundProperty, value); }
		}
		private static void OnBackgroundChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			UltimateList that = ((UltimateList)sender);
			that.m_scroll.Background = (Brush?)args.NewValue;
		}
		/// <summary>
		/// UpdateViewPort casts the result to ContentControl, so overrides must return a
		/// ContentControl or a subclass.
		/// </summary>
		protected virtual DependencyObject GetContainerForItemOverride()
		{
			return new ContentControl();
		}
		protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			ContentControl cont = (ContentControl)element;
			cont.ContentTemplate = this.ItemTemplate;
			cont.Content = item;
		}
		/// <summary>
		/// Hook for subclasses to draw separators; right and bottom are computed by the private
		/// overload below.
		/// </summary>
		protected virtual void SetContainerBorders(ContentControl control, bool right, bool bottom)
		{
		}
		/// <summary>
		/// In vertical mode isRight is true unless the item reaches the control's right edge, and
		/// isBottom is always true. For example, at width 600 with 300-wide items, the first item
		/// (right 300) gets true and the second (right 600) gets false.
		/// </summary>
		private void SetContainerBorders(ContentControl control, double rectRight, double rectBottom)
		{
			var isRight = false;
			var isBottom = false;
			if (m_isVertical)
			{
				isRight = rectRight < ActualWidth;
				isBottom = true;
			}
			else
			{
				isRight = true;
				isBottom = rectBottom < ActualHeight;
			}

			SetContainerBorders(control, isRight, isBottom);
		}
		public int IndexFromContainer(object container)
		{
			return IndexFromContainer((ContentControl)container);
		}
		/// <summary>
		/// UpdateViewPort stores the item index in Tag; a container without an int Tag maps to -1.
		/// </summary>
		private int IndexFromContainer(ContentControl container)
		{
			return ((container.Tag as int?) ?? -1);
		}
		/// <summary>
		/// Linear scan of realized containers only; returns null for any item not currently near
		/// the viewport.
		/// </summary>
		public object? ContainerFromIndex(int index)
		{
			foreach (ContentControl cont in m_panel.Children)
				if (this.IndexFromContainer(cont) == index)
					return cont;
			return null;
		}
		/// <summary>
		/// Uses Object.Equals on Content and returns the first match, whereas UpdateViewPort
		/// matches containers by reference.
		/// </summary>
		public object? ContainerFromItem(object item)
		{
			foreach (ContentControl cont in m_panel.Children)
				if (Object.Equals(cont.Content, item))
					return cont;
			return null;
		}
		public event EventHandler? RowClick;
		/// <summary>
		/// An index of -1 from a container with no Tag clears the selection through
		/// SetSelectedIndex, but RowClick is still raised.
		/// </summary>
		public void OnRowClick(object container)
		{
			this.Focus(FocusState.Programmatic);
			int index = this.IndexFromContainer(container);
			this.SetSelectedIndex(index, false);
			this.OnRowClick();
		}
		private void OnRowClick()
		{
			if (this.RowClick != null)
				this.RowClick(this, EventArgs.Empty);
		}
		public int SelectedIndex
		{
			get { return m_selectedIndex; }
			set { SetSelectedIndex(value, false); }
		}
		/// <summary>
		/// Out-of-range values collapse to -1. On a real change, both the old and new rows are
		/// re-evaluated, because selection can change an item's size or template.
		/// </summary>
		internal void SetSelectedIndex(int value, bool animate, bool ensureVisible = true)
		{
			if (value < 0 || m_dataSource == null || value >= m_dataSource.Count)
				value = -1;
			if (m_selectedIndex != value)
			{
				int oldIndex = m_selectedIndex;
				m_selectedIndex = value;
				if (oldIndex >= 0)
					this.UpdateItemTemplate(oldIndex, true);
				if (m_selectedIndex >= 0)
				{
					this.UpdateItemTemplate(m_selectedIndex, false);
					if (ensureVisible)
						this.EnsureItemVisible(m_selectedIndex, animate);
				}
			}
		}

		public object? SelectedItem
		{
			get
			{
				if (m_dataSource != null && m_selectedIndex >= 0 && m_selectedIndex < m_dataSource.Count)
					return m_dataSource[m_selectedIndex];
				return null;
			}
		}
		/// <summary>
		/// Re-measures the row with its current selection state. If the size hash differs from the
		/// one stored at layout time, layout from this index on is discarded and redone; otherwise
		/// only the realized container's template is swapped.
		/// </summary>
		public void UpdateItemTemplate(int index, bool post)
		{
			if (index < m_layout.Count)
			{
				var itemLayout = m_layout[index];
				bool selected = index == m_selectedIndex;
				var item = m_dataSource[index];
				var itemSize = this.MeasureItem(item, itemLayout.Bounds.Width, selected);
				var oldHash = m_layout[index].TemplateHash;
				
				if (itemSize.GetHashCode() != oldHash)
				{
					this.InvalidateItemLayout(index, post);
					return;
				}

				var cont = (ContentControl?)this.ContainerFromIndex(index);
				if (cont != null)
				{
					var template = this.GetItemTemplate(item, itemLayout.Bounds.Width, selected);
					if (cont.ContentTemplate != template)
					{
						// Clears the template before setting the new one, the same sequence
						// UpdateViewPort uses when it retemplates a container.
						cont.ContentTemplate = null;
						cont.ContentTemplate = template;
					}
				}
			}
		}
		/// <summary>
		/// Top is how far the item starts above the viewport and bottom how far it ends below it.
		/// For example, with offset 100, page 200 and no header, an item spanning 350-380 gives top
		/// -250 and bottom 80, so the offset becomes 180.
		/// </summary>
		public void EnsureItemVisible(int index, bool animate)
		{
			var itemLayout = this.GetItemLayout(index);
			if (itemLayout != null)
			{
				var rect = itemLayout.Bounds;
				double itemStart = m_isVertical ? rect.Y : rect.X;
				double itemEnd = m_isVertical ? rect.Bottom : rect.Right;

				// A pending offset the viewer has not yet reached counts as the current one, so
				// repeated calls do not compute from a stale position.
				double scrollOffset = m_scrollOffsetRequested.HasValue ? m_scrollOffsetRequested.Value : this.ScrollOffset;
				var top = scrollOffset - itemStart;
				var bottom = (itemEnd - (scrollOffset + ScrollPage));
				if (top > 0 || bottom > 0)
				{
					// Adding the header height makes an item scrolled up land below the header
					// instead of under it.
					top += this.HeaderHeight;
					// An item that overflows both ends scrolls by the smaller amount, with ties
					// going to the bottom.
					if (top > 0 && bottom > 0 && top > bottom)
						top = -1;

					if (top > 0)
					{
						System.Diagnostics.Trace.WriteLine("ScrollTop:" + top.ToString());
						scrollOffset -= top;
					}
					else
					{
						System.Diagnostics.Trace.WriteLine("ScrollBottom:" + bottom.ToString());
						scrollOffset += bottom;
					}

					this.SetScrollOffsetInternal(scrollOffset, !animate);
				}
			}
		}
		/// <summary>
		/// Returns the first item whose end lies past the scroll offset, and how many pixels of it
		/// are scrolled off. For example, with 30-pixel rows at offset 75, it returns index 2 with
		/// topPixels 15; an empty layout returns -1.
		/// </summary>
		public int GetTopVisibleIndex(out int topPixels)
		{
			topPixels = 0;
			if (m_layout == null)
				return 0;
			double offset = this.ScrollOffset;
			for (int index = 0; index < m_layout.Count; index++)
			{
				var itemLayout = m_layout[index];
				if (itemLayout.Bottom(m_isVertical) > offset)
				{
					topPixels = (int)(offset - itemLayout.Top(m_isVertical));
					return index;
				}
			}
			return m_layout.Count - 1;
		}
		/// <summary>
		/// Before scrolling, walks the items from index until one ends a full page past the target
		/// offset. This extends the layout, and once the data itself, through MoreDataNeeded, so
		/// that the scroll viewer has enough extent to reach the offset.
		/// </summary>
		public void SetTopVisibleIndex(int index, int topPixels, bool animate)
		{
			var itemLayout = this.GetItemLayout(index);
			if (itemLayout != null)
			{
				double offset = itemLayout.Top(m_isVertical) + topPixels;
				double end = offset + Math.Max(ScrollPage, (m_isVertical ? ActualHeight : ActualWidth));
				do
				{
					itemLayout = this.GetItemLayout(index);
					if (itemLayout == null)
					{
						if (!m_dataRequested)
						{
							m_dataRequested = true;
							OnNeedMoreData();
						}
						itemLayout = this.GetItemLayout(index);
						if (itemLayout == null)
							break;
					}
					index++;
				}
				while (itemLayout.Bottom(m_isVertical) <= end);

				this.SetScrollOffset(offset);
			}
		}
		/// <summary>
		/// Gives the item's start and end along the scroll axis, truncated to int; returns false
		/// with zeros for an index outside the data source.
		/// </summary>
		public bool GetItemOffset(int index, out int top, out int bottom)
		{
			var itemLayout = this.GetItemLayout(index);
			if (itemLayout != null)
			{
				int headerHeight = 0;

				top = (int)(itemLayout.Top(m_isVertical) - headerHeight);
				bottom = (int)(itemLayout.Bottom(m_isVertical) - headerHeight);
				return true;
			}
			top = 0;
			bottom = 0;
			return false;
		}

		/// <summary>
		/// Lays out ten items past a requested index that is not laid out yet, so stepping through
		/// nearby indices does not trigger a layout pass each time.
		/// </summary>
		private ListItemLayout? GetItemLayout(int index)
		{
			if (m_dataSource != null && index >= 0 && index < m_dataSource.Count)
			{
				if (index >= m_layout.Count)
					this.LayoutMoreItems(index + 10);
				if (index < m_layout.Count)
					return m_layout[index];
			}
			return null;
		}
		public IList Items
		{
			get
			{
				return m_dataSource ?? new object[0];
			}
		}
		/// <summary>
		/// The setter animates, unlike SetScrollOffset, and records nothing when the viewer cannot
		/// reach the value.
		/// </summary>
		public double ScrollOffset
		{
			get { return m_isVertical ? m_scroll.VerticalOffset : m_scroll.HorizontalOffset; }
			set { SetScrollOffsetInternal(value, false); }
		}
		/// <summary>
		/// When sized, jumps without animation. If the viewer lands elsewhere, it retries once with
		/// the panel one pixel taller, then keeps the value in m_scrollOffsetRequested. When
		/// unsized, it stores the value for m_scroll_SizeChanged and sets m_updatePending, which
		/// holds off viewport requests until the size arrives.
		/// </summary>
		public void SetScrollOffset(double value)
		{
			if (ActualWidth > 0 & ActualHeight > 0)
			{
				m_initialScrollOffset = null;
				this.SetScrollOffsetInternal(value, true);
				if (this.ScrollOffset != value)
				{
					//expand panel size and try again to force scroll offset
					int extend = 1;
					m_panel.Height += extend;
					this.SetScrollOffsetInternal(value, true);
					m_panel.Height -= extend;

					if (this.ScrollOffset != value)
						m_scrollOffsetRequested = value;
				}
				else
					m_scrollOffsetRequested = null;
			}
			else
			{
				m_initialScrollOffset = value;
				m_initialScrollRequestTime = Environment.TickCount;
				m_updatePending = true;
			}
		}
		/// <summary>
		/// Measures the scroll viewer at the control's size first so that a panel size just changed
		/// counts. A null offset for the other axis leaves that axis where it is.
		/// </summary>
		private void SetScrollOffsetInternal(double value, bool disableAnimation)
		{
			double? h = null;
			double? v = null;
			if (m_isVertical)
				v = value;
			else
				h = value;
			m_scroll.Measure(new Size(ActualWidth, ActualHeight));
			m_scroll.ChangeView(h, v, null, disableAnimation);
		}
		public double ScrollPage
		{
			get { return m_isVertical ? m_scroll.ViewportHeight : m_scroll.ViewportWidth; }
		}
		private double DocumentSize
		{
			get { return m_isVertical ? m_panel.ActualHeight : m_panel.ActualWidth; }
		}
		/// <summary>
		/// True when nothing is laid out or the last laid-out item starts before viewEnd. For
		/// example, with the last row at Y 900 and viewEnd 1600, more items are needed.
		/// </summary>
		private bool NeedsMoreItems(double viewEnd)
		{
			if (m_layout.Count == 0)
				return true;
			var last = m_layout[m_layout.Count - 1];
			if ((m_isVertical && last.Bounds.Y < viewEnd) || ((!m_isVertical && last.Bounds.X < viewEnd)))
				return true;
			return false;
		}

		public event EventHandler? MoreDataNeeded;
		private void OnNeedMoreData()
		{
			if (MoreDataNeeded != null)
				MoreDataNeeded(this, EventArgs.Empty);
		}
		/// <summary>
		/// Subclasses can choose a template per item, width and selection state; UpdateViewPort
		/// retemplates a container whenever the choice changes.
		/// </summary>
		protected virtual DataTemplate? GetItemTemplate(object item, double width, bool selected)
		{
			return this.ItemTemplate;
		}

		public event EventHandler? ViewChanged;
		/// <summary>
		/// Every view change refreshes the realized containers. The header is snapped only once
		/// scrolling comes to rest, and with horizontal scrolling the sideways offset is published
		/// as HeaderOffset so a header can follow it.
		/// </summary>
		private void m_scroll_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
		{
			this.UpdateViewPort();
			if (!e.IsIntermediate && m_headerHeight > 0 && m_isVertical)
				this.FinishSearchBarPositon();

			if (this.ViewChanged != null)
				this.ViewChanged(this, EventArgs.Empty);
			if (m_isHorizontalScrollEnabled)
				this.HeaderOffset = m_scroll.HorizontalOffset;
		}
		/// <summary>
		/// When the viewport top cuts through the header, snaps the header fully in or fully out.
		/// For example, with the header at 0, height 50 and offset 20, 20 &lt; 30 so the header
		/// moves to 20. At offset 30 it cannot sit above 0, so the list scrolls to 50 instead.
		/// </summary>
		private void FinishSearchBarPositon()
		{
			var offset = this.ScrollOffset;
			var pos = m_headerPosition;
			if (pos == double.NaN || pos < 0)
				pos = 0;
			var bottom = pos + m_headerHeight;
			if (pos < offset && bottom > offset)
			{
				if ((offset - pos) < (bottom - offset))
					HeaderPosition = offset;
				else
				{
					if (offset >= this.HeaderHeight)
						HeaderPosition = offset - this.HeaderHeight;
					else
						ScrollOffset = this.HeaderHeight;
				}
			}
		}
		/// <summary>
		/// Keeps the header between offset-height and offset. Scrolling down carries it off with
		/// the content, and scrolling up reveals it at once. For example, with height 50 at offset
		/// 200 it sits at 150; back at 180 it stays at 150 with 20 pixels showing; at 120 it moves
		/// to 120.
		/// </summary>
		private void UpdateSearchBarPosition()
		{
			if (m_headerHeight <= 0 || !m_isVertical)
				return;
			var offset = this.ScrollOffset;
			var headerPos = m_headerPosition;
			if (headerPos == double.NaN || headerPos < 0)
				headerPos = 0;
			var height = m_headerHeight;
			if (headerPos + height < offset)
				headerPos = offset - height;
			else if (headerPos > offset)
				headerPos = offset;
			this.HeaderPosition = headerPos;
		}

		/// <summary>
		/// Clears both flags first, so any request made by the handlers called below queues a fresh
		/// pass.
		/// </summary>
		private void UpdateViewPort()
		{
			m_scrollOffsetRequested = null;
			m_updatePending = false;
			if (m_layout == null || m_scroll.ViewportWidth <= 0 || m_scroll.ViewportHeight <= 0)
				return;
			if (this.ActualWidth <= 0 || this.ActualHeight <= 0)
				return;

			double offset = this.ScrollOffset;
			double page = this.ScrollPage;
			// The realized window runs from half a page before the viewport to one and a half
			// pages past its end; for example, offset 1000 and page 400 give 800 to 1600.
			double from = Math.Max(0, offset - (page / 2));
			double to = from + (page * 2);
			if (this.NeedsMoreItems(to))
				this.LayoutMoreItems(0);
			// A MoreDataNeeded handler that adds items synchronously triggers a collection change,
			// which resets m_dataRequested, so the new items are laid out in this same pass.
			if (!m_dataRequested && this.NeedsMoreItems(to))
			{
				m_dataRequested = true;
				this.OnNeedMoreData();
				if (!m_dataRequested)
					this.LayoutMoreItems(0);
			}
			this.UpdateSearchBarPosition();
			// Starts by treating every container as removable; each one claimed by a visible item
			// is taken off this list.
			var itemsToRemove = m_panel.Children.ToList();
			for (int index = 0; index < m_layout.Count; index++)
			{
				var rect = m_layout[index].Bounds;
				double rectStart = rect.Y;
				double rectEnd = rect.Bottom;
				if (!m_isVertical)
				{
					rectStart = rect.X;
					rectEnd = rect.Right;
				}
				// Layout is ordered along the scroll axis, so the first item starting past the
				// window ends the scan.
				if (rectStart > to)
					break;
				if (rectEnd > from)
				{
					if (index < (m_dataSource?.Count ?? 0))
					{
						var item = m_dataSource![index];
						var template = this.GetItemTemplate(item, rect.Width, index == m_selectedIndex);

						ContentControl? cont = null;
						ContentControl? reuse = null;
						// Prefers the container already showing this exact item (by reference).
						// Otherwise it takes the last container whose recorded item lies outside
						// the window; containers whose index is no longer laid out are never
						// reused.
						foreach (ContentControl it in itemsToRemove)
						{
							if (it.Content == item)
							{
								cont = it;
								break;
							}
							int itemIndex = this.IndexFromContainer(it);
							if (itemIndex >= 0 && itemIndex < m_layout.Count)
							{
								var rectReuse = m_layout[itemIndex].Bounds;
								if ((m_isVertical && (rectReuse.Bottom < from || rectReuse.Y > to)) || (!m_isVertical && (rectReuse.Right < from || rectReuse.X > to)))
									reuse = it;
							}
						}
						// A container that already shows the item with the right template keeps
						// its visual tree; only its position, size and index are refreshed.
						if (cont == null || cont.ContentTemplate != template)
						{
							if (cont == null)
								cont = reuse;
							if (cont == null)
							{
								cont = (ContentControl)this.GetContainerForItemOverride();
								m_panel.Children.Add(cont);
							}
							cont.ContentTemplate = null;
							cont.ContentTemplate = template;
							cont.Content = item;
						}
						// Tag records the index for IndexFromContainer and for the reuse test
						// above.
						cont.Tag = index;
						Canvas.SetLeft(cont, rect.X);
						Canvas.SetTop(cont, rect.Y);
						cont.Width = rect.Width;
						cont.Height = rect.Height;
						itemsToRemove.Remove(cont);
						this.SetContainerBorders(cont, rect.Right, rect.Bottom);
					}
				}
			}
			foreach (var it in itemsToRemove)
				m_panel.Children.Remove(it);
		}
		public DataTemplate? ItemTemplate { get; set; }
		/// <summary>
		/// Resets header, selection and scroll position and rebuilds the layout. When the control
		/// is unsized, SetScrollOffset sets m_updatePending, so the actual layout waits for the
		/// first size change.
		/// </summary>
		public IList? DataSource
		{
			get { return m_dataSource; }
			set
			{
				if (m_dataSource != null)
				{
					this.RegisterChangeNotify(false);
					this.ClearCache();
				}
				m_updatePending = false;
				this.HeaderPosition = 0;
				m_selectedIndex = -1;
				m_dataSource = value;
				if (m_dataSource != null)
					this.RegisterChangeNotify(true);
				this.SetScrollOffset(0);
				this.Reload();
			}
		}
		/// <summary>
		/// A source implementing INotifyCollectionChanged is never also subscribed through
		/// IBindingList. Unsubscribing depends on m_dataSource still holding the old source, which
		/// is why the setter calls this before replacing it.
		/// </summary>
		private void RegisterChangeNotify(bool register)
		{
			var notify = m_dataSource as INotifyCollectionChanged;
			if (notify != null)
			{
				if (register)
					notify.CollectionChanged += OnDataSourceCollectionChanged;
				else
					notify.CollectionChanged -= OnDataSourceCollectionChanged;
				return;
			}
			var blist = m_dataSource as IBindingList;
			if (blist != null)
			{
				if (register)
					blist.ListChanged += OnBindingListChanged;
				else
					blist.ListChanged -= OnBindingListChanged;
			}
		}
		/// <summary>
		/// Each change discards the layout from the first affected index on and moves the selection
		/// index to follow inserts, deletes and moves; m_dataRequested is cleared so a later scroll can
		/// ask for more data again.
		/// </summary>
		private void OnBindingListChanged(object? sender, ListChangedEventArgs e)
		{
			m_dataRequested = false;
			int invalidateIndex = -1;
			switch (e.ListChangedType)
			{
				case ListChangedType.Reset:
					m_selectedIndex = -1;
					this.ClearCache();
					break;
				case ListChangedType.ItemAdded:
					invalidateIndex = e.NewIndex;
					// An insert at or before the selection shifts it; for example, selection 5
					// with an insert at 3 becomes 6.
					if (m_selectedIndex >= invalidateIndex)
						m_selectedIndex++;
					break;
				case ListChangedType.ItemDeleted:
					invalidateIndex = e.OldIndex;
					if (m_selectedIndex == invalidateIndex)
						m_selectedIndex = -1;
					else if (m_selectedIndex > invalidateIndex)
						m_selectedIndex--;
					break;
				case ListChangedType.ItemChanged:
					invalidateIndex = e.NewIndex;
					break;
				case ListChangedType.ItemMoved:
					invalidateIndex = Math.Min(e.OldIndex, e.NewIndex);
					FollowMovedItem(e.OldIndex, e.NewIndex);
					break;
			}
			// Reset leaves invalidateIndex at -1, so no truncation happens here; ClearCache has
			// already emptied the layout, and only the update is queued.
			this.InvalidateItemLayout(invalidateIndex, true);
		}
		/// <summary>
		/// Moves the selection index with an item moved from oldIndex to newIndex.
		/// </summary>
		private void FollowMovedItem(int oldIndex, int newIndex)
		{
			// For example, with selection 4, moving 2 to 6 gives 3, and moving 6 to 2 gives 5.
			if (m_selectedIndex == oldIndex)
				m_selectedIndex = newIndex;
			else if (oldIndex < m_selectedIndex && m_selectedIndex <= newIndex)
				m_selectedIndex--;
			else if (newIndex <= m_selectedIndex && m_selectedIndex < oldIndex)
				m_selectedIndex++;
		}
		/// <summary>
		/// Same handling as for binding lists; Move actions also move the selection index with
		/// the moved item.
		/// </summary>
		private void OnDataSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			m_dataRequested = false;
			int invalidateIndex = -1;
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Reset:
					m_selectedIndex = -1;
					this.ClearCache();
					break;
				case NotifyCollectionChangedAction.Add:
					invalidateIndex = e.NewStartingIndex;
					if (m_selectedIndex >= invalidateIndex)
						m_selectedIndex++;
					break;
				case NotifyCollectionChangedAction.Remove:
					invalidateIndex = e.OldStartingIndex;
					if (m_selectedIndex == invalidateIndex)
						m_selectedIndex = -1;
					else if (m_selectedIndex > invalidateIndex)
						m_selectedIndex--;
					break;
				case NotifyCollectionChangedAction.Replace:
					invalidateIndex = e.NewStartingIndex;
					break;
				case NotifyCollectionChangedAction.Move:
					invalidateIndex = Math.Min(e.OldStartingIndex, e.NewStartingIndex);
					FollowMovedItem(e.OldStartingIndex, e.NewStartingIndex);
					break;
			}
			this.InvalidateItemLayout(invalidateIndex, true);
		}
		private void InvalidateItemLayout(int index, bool post)
		{
			// Negative indices and indices past the laid-out range keep the layout; a viewport
			// update is requested either way.
			if (index >= 0 && index < m_layout.Count)
				m_layout.RemoveRange(index, m_layout.Count - index);
			this.RequestUpdateViewPort(post);
		}
		public void InvalidateLayout()
		{
			m_layout.Clear();
			this.RequestUpdateViewPort(true);
		}
		/// <summary>
		/// Posting defers the pass through BaseApplication.RunOnUIThread so that several changes in
		/// one turn share a single UpdateViewPort.
		/// </summary>
		private void RequestUpdateViewPort(bool post)
		{
			if (!m_updatePending)
			{
				m_updatePending = true;
				if (post)
					BaseApplication.RunOnUIThread(new Action(this.UpdateViewPortAsync));
				else
					this.UpdateViewPort();
			}
		}
		/// <summary>
		/// A synchronous UpdateViewPort that runs before the posted call clears the flag, which
		/// makes this call a no-op.
		/// </summary>
		private void UpdateViewPortAsync()
		{
			if (m_updatePending)
				this.UpdateViewPort();
		}
		/// <summary>
		/// Item sizes depend on the control size, so the layout is discarded. The top item, its
		/// pixel offset and the header's offset relative to the viewport are captured first and
		/// restored afterwards.
		/// </summary>
		private void UltimateList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			int topPixels;
			int topItem = this.GetTopVisibleIndex(out topPixels);
			double topScrollOffset = this.HeaderPosition - this.ScrollOffset;

			this.ClearCache();
			if (ActualHeight > 0 && ActualWidth > 0)
			{
				m_scroll.Width = ActualWidth;
				m_scroll.Height = ActualHeight;
				// Lays out at least through the selected or former top item, starting from offset
				// 0, so that SetTopVisibleIndex and EnsureItemVisible find their items.
				this.LayoutMoreItems(0, Math.Max(m_selectedIndex, topItem));
				if (topItem > 0)
				{
					this.SetTopVisibleIndex(topItem, topPixels, false);
					this.HeaderPosition = this.ScrollOffset + topScrollOffset;
				}
				// If the scroll viewer has not taken the new size yet, finishing waits for its
				// SizeChanged. Unsubscribing before subscribing keeps the handler attached only
				// once.
				if (m_scroll.ActualWidth != this.ActualWidth || m_scroll.ActualHeight != this.ActualHeight)
				{
					m_scroll.SizeChanged -= m_scroll_SizeChanged;
					m_scroll.SizeChanged += m_scroll_SizeChanged;
				}
				else
					m_scroll_SizeChanged(null, null);
			}
		}
		/// <summary>
		/// Detaches itself, so it runs once per control size change. A recent unapplied initial
		/// offset wins; otherwise the selected row is brought into view.
		/// </summary>
		private void m_scroll_SizeChanged(object? sender, SizeChangedEventArgs? e)
		{
			m_scroll.SizeChanged -= m_scroll_SizeChanged;
			if (m_initialScrollOffset.HasValue && (Environment.TickCount - m_initialScrollRequestTime) < 300 && m_initialScrollOffset.Value != this.ScrollOffset)
				this.SetScrollOffset(m_initialScrollOffset.Value);
			else if (m_selectedIndex >= 0)
				this.EnsureItemVisible(m_selectedIndex, false);
			this.UpdateViewPort();
		}
		/// <summary>
		/// Also resets m_dataRequested, because a fresh layout may need to ask for data again.
		/// </summary>
		private void ClearCache()
		{
			m_dataRequested = false;
			m_panel.Children.Clear();
			m_layout.Clear();
		}
		private void Reload()
		{
			ClearCache();
			UpdatePanelSize();
			this.RequestUpdateViewPort(true);
		}

		public bool IsVertical
		{
			get { return m_isVertical; }
			set
			{
				if (m_isVertical != value)
				{
					SetIsVertical(value);
					if (m_dataSource != null)
						this.Reload();
				}
			}
		}
		/// <summary>
		/// Horizontal orientation always scrolls sideways; this flag adds sideways scrolling to
		/// vertical lists, letting lines widen to the widest item.
		/// </summary>
		public bool IsHorizontalScrollEnabled
		{
			get { return m_isHorizontalScrollEnabled; }
			set
			{
				if (m_isHorizontalScrollEnabled != value)
				{
					m_isHorizontalScrollEnabled = value;
					SetHorizontalScrollEnabled(m_isHorizontalScrollEnabled || !m_isVertical);
				}
			}
		}
		private void SetHorizontalScrollEnabled(bool enabled)
		{
			m_scroll.HorizontalScrollMode = enabled ? ScrollMode.Enabled : ScrollMode.Disabled;
			m_scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
		}
		/// <summary>
		/// The offset is read on the old axis and reapplied on the new one.
		/// </summary>
		private void SetIsVertical(bool value)
		{
			double offset = this.ScrollOffset;
			m_isVertical = value;
			m_scroll.VerticalScrollMode = m_isVertical ? (ScrollMode.Enabled) : ScrollMode.Disabled;
			m_scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			this.SetHorizontalScrollEnabled(m_isHorizontalScrollEnabled || !m_isVertical);
			// In horizontal mode the header is kept out of the panel by the control's top margin;
			// in vertical mode the panel reserves its space instead.
			this.SetTopMargin(m_isVertical ? 0 : m_headerHeight);
			this.SetScrollOffset(offset);
		}
		public int MaxColumns
		{
			get { return m_maxColumns; }
			set
			{
				// Values below 1 become 1. MaxColumns applies to vertical lists and MaxRows to
				// horizontal ones.
				if (value < 1)
					value = 1;
				if (m_maxColumns != value)
				{
					m_maxColumns = value;
					if (m_dataSource != null)
						this.Reload();
				}
			}
		}
		public int MaxRows
		{
			get { return m_maxRows; }
			set
			{
				if (value < 1)
					value = 1;
				if (m_maxRows != value)
				{
					m_maxRows = value;
					if (m_dataSource != null)
						this.Reload();
				}
			}
		}
		/// <summary>
		/// Caps an item's size along the scroll axis at the control's size in that direction.
		/// </summary>
		public bool ShrinkToFit
		{
			get { return m_shrinkToFit; }
			set
			{
				if (m_shrinkToFit != value)
				{
					m_shrinkToFit = value;
					if (m_dataSource != null)
						this.Reload();
				}
			}
		}
		/// <summary>
		/// Default fixed size; subclasses override it. Width is the item's previous laid-out width,
		/// or 0 on its first layout. The hash of the result is stored and compared by
		/// UpdateItemTemplate.
		/// </summary>
		protected virtual Size MeasureItem(object item, double width, bool selected)
		{
			return new Size(320f, 30f);
		}
		/// <summary>
		/// Raises HeaderPositionChanged on every set, even when the value does not change.
		/// </summary>
		public double HeaderPosition
		{
			get { return m_headerPosition; }
			set
			{
				m_headerPosition = value;
				if (HeaderPositionChanged != null)
					HeaderPositionChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>
		/// Changing the height resets the header position and reloads, because vertical layout
		/// starts after the header.
		/// </summary>
		public double HeaderHeight
		{
			get { return m_headerHeight; }
			set
			{
				if (m_headerHeight != value)
				{
					m_headerPosition = 0;
					m_headerHeight = value;
					if (m_dataSource != null)
						this.Reload();
					this.SetTopMargin(m_isVertical ? 0 : m_headerHeight);
				}
			}
		}
		public event EventHandler? HeaderOffsetChanged;
		public double HeaderOffset
		{
			get { return m_headerOffset; }
			set
			{
				if (m_headerOffset != value)
				{
					m_headerOffset = value;
					if (HeaderOffsetChanged != null)
						HeaderOffsetChanged(this, EventArgs.Empty);
				}
			}
		}
		private void SetTopMargin(double top)
		{
			var margin = this.Margin;
			margin.Top = top;
			this.Margin = margin;
		}
		public event EventHandler? HeaderPositionChanged;

		/// <summary>
		/// Lays out from the current scroll offset; untilIndex 0 means fill two control lengths
		/// past that offset.
		/// </summary>
		public void LayoutMoreItems(int untilIndex)
		{
			this.LayoutMoreItems(this.ScrollOffset, untilIndex);
		}
		private void LayoutMoreItems(double scrollOffset, int untilIndex)
		{
			// With untilIndex 0 the limit is absolute (offset plus two control lengths). Otherwise
			// it is measured from pageEnd, the end of the line containing untilIndex.
			var pageLimit = (m_isVertical ? ActualHeight : ActualWidth) * 2;
			if (untilIndex < 0)
				untilIndex = 0;
			if (untilIndex == 0)
				pageLimit = scrollOffset + pageLimit;
			int maxItemsPerLine = m_isVertical ? MaxColumns : MaxRows;
			double maxLineLength = m_isVertical ? ActualWidth : ActualHeight;
			double pageEnd = 0;
			double lineEnd = m_isVertical ? m_headerHeight : 0;
			int lastItemIndex = m_layout.Count;
			int lineStart;
			if (lastItemIndex > 0)
			{
				// With several items per line, the last line may be incomplete, so it is removed
				// and laid out again with the following items.
				if (maxItemsPerLine > 1)
				{
					var copyToIndex = lastItemIndex - 1;
					var curTop = m_layout[copyToIndex].Top(m_isVertical);
					while (copyToIndex > 0 && m_layout[copyToIndex - 1].Top(m_isVertical) >= curTop)
						copyToIndex--;
					m_layout.RemoveRange(copyToIndex, m_layout.Count - copyToIndex);
					lastItemIndex = m_layout.Count;
				}
				if (lastItemIndex > 0)
					lineEnd = m_layout[lastItemIndex - 1].Bottom(m_isVertical);
			}
			if (m_dataSource != null)
			{
				lineStart = lastItemIndex;
				int itemIndex = 0;
				double itemOffset = 0;
				while (lastItemIndex < m_dataSource.Count)
				{
					// Passes the item's earlier width when this slot is being re-laid, so
					// MeasureItem can size against it.
					var formerWidth = (m_layout != null && m_layout.Count > lastItemIndex) ? m_layout[lastItemIndex].Bounds.Width : 0;
					var itemSize = this.MeasureItem(m_dataSource[lastItemIndex], formerWidth, (lastItemIndex == m_selectedIndex));
					if (m_isHorizontalScrollEnabled)
					{
						if (itemSize.Width > maxLineLength)
							maxLineLength = itemSize.Width;
					}
					double itemLength = m_isVertical ? itemSize.Width : itemSize.Height;
					if (itemLength > maxLineLength)
						itemLength = maxLineLength;
					// Starts a new line when this one is full or the item would overflow it. For
					// example, at width 700 with MaxColumns 2, items 320 wide fit two per line; at
					// width 600 the second one (640 total) wraps.
					if (itemIndex == maxItemsPerLine || (itemOffset + itemLength) > maxLineLength)
					{
						lineEnd += this.LayoutLine(lineStart, itemIndex, maxItemsPerLine);
						// Layout ends at the first line break after untilIndex is laid out and the
						// extent has passed pageEnd plus pageLimit. The item that caused the break
						// is not laid out.
						if (lineStart <= untilIndex && untilIndex < lastItemIndex)
							pageEnd = lineEnd;
						else if (lastItemIndex > untilIndex && lineEnd > pageEnd + pageLimit)
							break;
						lineStart = lastItemIndex;
						itemIndex = 0;
						itemOffset = 0;
					}
					var bounds = new Rect();
					if (m_isVertical)
					{
						bounds.Y = lineEnd;
						bounds.X = itemOffset;
						bounds.Width = itemLength;
						bounds.Height = itemSize.Height;
						if (m_shrinkToFit && bounds.Height > ActualHeight)
							bounds.Height = ActualHeight;
					}
					else
					{
						bounds.X = lineEnd;
						bounds.Y = itemOffset;
						bounds.Height = itemLength;
						bounds.Width = itemSize.Width;
						if (m_shrinkToFit && bounds.Width > ActualWidth)
							bounds.Width = ActualWidth;
					}
					itemIndex++;
					itemOffset += itemLength;
					// The size hash is kept so UpdateItemTemplate can tell whether re-measuring
					// changed the item.
					m_layout.Add(new ListItemLayout() { Bounds = bounds, TemplateHash = itemSize.GetHashCode() });
					lastItemIndex++;
				}
				// Finishes the last partial line; after a break itemIndex is 0, so this does
				// nothing.
				this.LayoutLine(lineStart, itemIndex, maxItemsPerLine);
			}
			this.UpdatePanelSize();
		}
		/// <summary>
		/// The panel covers only the laid-out items, so the scroll extent grows as layout proceeds.
		/// </summary>
		private void UpdatePanelSize()
		{
			double panelEnd = 0;
			double maxLineWidth = 0;
			if (m_layout != null && m_layout.Count > 0)
			{
				var lastItemBounds = m_layout[m_layout.Count - 1].Bounds;
				panelEnd = m_isVertical ? lastItemBounds.Bottom : lastItemBounds.Right;
				maxLineWidth = m_layout.Max(item => item.Bounds.Width);
			}
			if (m_isVertical)
			{
				m_panel.Width = m_isHorizontalScrollEnabled && maxLineWidth > ActualWidth ? maxLineWidth : ActualWidth;
				// At least the control height plus the header height, so the list can always
				// scroll far enough to move the header out of view.
				m_panel.Height = Math.Max(panelEnd, this.ActualHeight + m_headerHeight);
			}
			else
			{
				m_panel.Width = Math.Max(panelEnd, ActualWidth);
				m_panel.Height = ActualHeight;
			}
		}
		/// <summary>
		/// Line thickness is the largest item length along the scroll axis. Single-item lines
		/// stretch across the full cross size; items on multi-item lines all take the line
		/// thickness. Returns the thickness, which the caller adds to lineEnd.
		/// </summary>
		private double LayoutLine(int from, int count, int maxItemsPerLine)
		{
			if (count <= 0)
				return 0;
			double lineSize = 0;
			double maxWidth = 0;
			// Count becomes the end index of the line.
			count += from;
			for (int index = from; index < count; index++)
			{
				var itemSize = m_isVertical ? m_layout[index].Bounds.Height : m_layout[index].Bounds.Width;
				if (lineSize < itemSize)
					lineSize = itemSize;
				maxWidth = Math.Max(maxWidth, m_layout[index].Bounds.Width);
			}
			var lineWidth = m_isHorizontalScrollEnabled && maxWidth > ActualWidth ? maxWidth : ActualWidth;
			for (int index = from; index < count; index++)
			{
				if (maxItemsPerLine == 1)
				{
					// This assignment compiles only because ListItemLayout is a class, so the
					// change lands in the stored entry.
					if (m_isVertical)
						m_layout[index].Bounds.Width = lineWidth;
					else
						m_layout[index].Bounds.Height = ActualHeight;
				}
				else
				{
					if (m_isVertical)
						m_layout[index].Bounds.Height = lineSize;
					else
						m_layout[index].Bounds.Width = lineSize;
				}
			}
			return lineSize;
		}		
	}
}
