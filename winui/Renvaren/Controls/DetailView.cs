using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Renvaren.UI;

namespace Renvaren.Controls
{
	/// <summary>
	/// A scrollable column of detail items. It hands the items' value changes on to subclasses
	/// (OnValueChanging can veto, OnValueChanged reports) and keeps the view's dirty state.
	/// </summary>
	public class DetailView : UserControl
	{
		readonly StackPanel m_panel = new StackPanel();
		protected Dictionary<string, IDetailItem> m_nameCache;
		RenderQueue m_renderQueue;
		int m_autoGridWidth;

		public DetailView()
		{
			ScrollViewer = new ScrollViewer
			{
				Content = m_panel,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			};
			Content = ScrollViewer;
			m_panel.SizeChanged += OnDocumentSizeChanged;
			SizeChanged += (s, e) => ViewSizeChanged?.Invoke(this, EventArgs.Empty);
		}

		public ScrollViewer ScrollViewer { get; }

		/// <summary>The items of the view, top to bottom.</summary>
		public IList<UIElement> Children => m_panel.Children;

		public int Count => m_panel.Children.Count;

		/// <summary>While set, item changes are not reported as user edits.</summary>
		public bool IgnoreChangeEvents { get; set; }

		public bool IsDirty { get; set; }

		public int LogicalWidth => (int)ActualWidth;

		/// <summary>Height of the items (the scrolled document), 0 before it is measured.</summary>
		public double DocumentSize => m_panel.ActualHeight;

		/// <summary>Whether the view scrolls its items (off when the host sizes it to its content).</summary>
		public bool IsScrollEnabled
		{
			get { return ScrollViewer.VerticalScrollMode != ScrollMode.Disabled; }
			set
			{
				ScrollViewer.VerticalScrollMode = value ? ScrollMode.Auto : ScrollMode.Disabled;
				ScrollViewer.VerticalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
			}
		}

		public event EventHandler ViewSizeChanged;
		public event EventHandler<DetailViewItemArgs> ItemVisibilityChanged;

		public IDetailItemGrid AutoGridRoot { get; set; }
		public bool AutoGridLayoutRequested { get; set; }
		public int AutoGridColumns { get; set; }
		public int AutoGridWidth
		{
			get { return m_autoGridWidth > 0 ? m_autoGridWidth : LogicalWidth; }
			set { m_autoGridWidth = value; }
		}

		protected void SetDataContext(object value)
		{
			DataContext = value;
		}

		protected virtual void OnDocumentSizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		public virtual void OnValueChanging(DetailItemValueChangingEventArgs e)
		{
		}

		public virtual void OnValueChanged(DetailItemValueChangedEventArgs e)
		{
			if (!IgnoreChangeEvents)
				IsDirty = true;
		}

		/// <summary>The user started editing an item.</summary>
		public virtual void OnPrepareEdit(DetailItem item)
		{
		}

		public int InsertItem(int index, IDetailItem item, IDetailViewItemStyle style)
		{
			return InsertItem(null, index, item, style);
		}

		/// <summary>
		/// Adds the item to the container (a grid item) or to the view; a negative index appends.
		/// Returns the index the item got.
		/// </summary>
		public int InsertItem(IDetailItemContainer container, int index, IDetailItem item, IDetailViewItemStyle style)
		{
			var detailItem = (DetailItem)item;
			if (((object)style) is IDetailViewItemStyle itemStyle)
				detailItem.ItemStyleBase = itemStyle;
			detailItem.DetailView = this;
			m_nameCache = null;
			if (container is IDetailItemGrid grid)
			{
				grid.AddChild(index, item);
				return index < 0 ? container.Count - 1 : index;
			}
			if (index < 0 || index > m_panel.Children.Count)
				index = m_panel.Children.Count;
			m_panel.Children.Insert(index, detailItem);
			detailItem.RegisterPropertyChangedCallback(VisibilityProperty, (s, p) => ItemVisibilityChanged?.Invoke(this, new DetailViewItemArgs(item)));
			if (m_renderQueue != null)
				m_renderQueue.Enqueue(detailItem.Construct);
			return index;
		}

		public void RemoveItem(int index)
		{
			m_nameCache = null;
			m_panel.Children.RemoveAt(index);
		}

		/// <summary>Items added from now on are built through the queue instead of all at once.</summary>
		protected void UseRenderQueue(RenderQueue queue)
		{
			m_renderQueue = queue;
		}

		bool m_showSeparators = true;
		/// <summary>Whether the items are divided by separator lines.</summary>
		public bool ShowSeparators
		{
			get { return m_showSeparators; }
			set { m_showSeparators = value; UpdateSeparatorBorders(); }
		}

		/// <summary>
		/// Every visible item but the last gets a bottom border as separator line (none when ShowSeparators is off).
		/// </summary>
		protected void UpdateSeparatorBorders()
		{
			m_renderQueue = null;
			DetailItem last = null;
			foreach (var child in m_panel.Children)
			{
				if (child is DetailItem item && item.Visibility == Visibility.Visible)
				{
					item.BorderThickness = new Thickness(0, 0, 0, m_showSeparators ? 1 : 0);
					last = item;
				}
			}
			if (last != null)
				last.BorderThickness = new Thickness(0);
		}
	}
}
