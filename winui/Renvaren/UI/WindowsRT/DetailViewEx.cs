/*
 * A form section that hosts a vertical list of detail items and exposes it through the view
 * interfaces. Items are built from a type map of interfaces and plain value types to factories,
 * then given uniform colors, fonts and borders from the app style. Value edits pass through
 * OnValueChanging, where ItemValidating handlers may cancel, and OnValueChanged, which raises
 * ItemChanged. Both are muted while IgnoreChangeEvents is set, as when binding a new data source
 * or clearing values. A scrolling helper keeps the focused element, or the caret inside a text
 * box, within every enclosing ScrollViewer.
 */
using System;
using System.Collections.Generic;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Windows.Foundation;
using Windows.Storage;

using Renvaren.Common.Features;
using System.Windows.Input;

namespace Renvaren.UI.WindowsRT
{
	public class DetailViewEx : Renvaren.Controls.DetailView, IDetailView2
	{
		// maps types to item creator functions. Filled up on first usage for performance reasons
		static Dictionary<Type, Func<IDetailItem>> ItemTypes;
		private bool m_isVisible = true;
		/// <summary>
		/// Cleared by SetRedraw(false); while false, assigning DataSource skips the layout pass.
		/// </summary>
		private bool _updateEnabled = true;

		public string Name { get { return BaseForm.GetName(this); } }

		public object DataSource
		{
			get { return DataContext; }
			set
			{
				// Binding runs with change events muted so filling the editors raises neither
				// ItemChanged nor ItemValidating, then scrolls back to the top and marks the view
				// clean; IsDirty is reset only if binding did not throw. A null value only clears
				// the data context.
				if (value != null)
				{
					IgnoreChangeEvents = true;
					try
					{
						SetDataContext(value);
						if (_updateEnabled)
						{
							UpdateLayout();
						}
						ScrollViewer.ChangeView(null, 0, null);
					}
					finally
					{
						IgnoreChangeEvents = false;
					}
					IsDirty = false;
				}
				else
					SetDataContext(null);
			}
		}

		protected override void OnDocumentSizeChanged(object sender, SizeChangedEventArgs e)
		{
			base.OnDocumentSizeChanged(sender, e);

			// Walks up from the focused element; the topmost DetailItemLink below this view
			// replaces it as the target, and scrolling happens only when the walk reaches this
			// view, so focus outside it is ignored.
			FrameworkElement focusedElement = FocusManager.GetFocusedElement()as FrameworkElement;
			if (focusedElement != null)
			{
				FrameworkElement i = focusedElement;
				while (i != null)
				{
					if (i is DetailItemLink)
						focusedElement = (FrameworkElement)i;

					if (i == this)
					{
						EnsureChildVisible(focusedElement);
						break;
					}

					i = VisualTreeHelper.GetParent(i) as FrameworkElement;
				}
			}
		}

		#region Scrolling view to make focused element fully visible

		/// <summary>
		/// The target rectangle is computed once in the sender's own coordinates; for each
		/// ScrollViewer ancestor up to the root it is mapped into that viewer and shifted by its
		/// VerticalOffset into content coordinates before scrolling.
		/// </summary>
		public void EnsureChildVisible(FrameworkElement sender)
		{
			FrameworkElement relativeTo = sender;
			Rect r = GetActiveFocusedBounds(sender, relativeTo);
			while (relativeTo != null)
			{
				ScrollViewer s = relativeTo as ScrollViewer;
				if (s != null)
				{
					Rect transformed = ((UIElement)sender).TransformToVisual(s).TransformBounds(r);
					transformed.Y += s.VerticalOffset;
					EnsureVisible(s, transformed, s.VerticalOffset);
				}

				relativeTo = VisualTreeHelper.GetParent(relativeTo) as FrameworkElement;
			}
		}

		/// <summary>
		/// Links and combo boxes may report a sub-rectangle of their own. Otherwise the whole
		/// element is used, or, for a non-empty TextBox, the rectangle of the character at the
		/// selection end clamped to the last character: text "abc" with the caret at 3 uses index
		/// 2.
		/// </summary>
		public static Rect GetActiveFocusedBounds(FrameworkElement focusedElement, FrameworkElement relativeTo)
		{
			DetailItemLink l = focusedElement as DetailItemLink;
			if (l != null)
			{
				Rect? bounds = l.GetActiveFocusedBounds(relativeTo);
				if (bounds != null)
					return bounds.Value;
			}

			DetailItemComboBox c = focusedElement as DetailItemComboBox;
			if (c != null)
			{
				Rect? bounds = c.GetActiveFocusedBounds(relativeTo);
				if (bounds != null)
					return bounds.Value;
			}

			Rect r = new Rect(0d, 0d, focusedElement.ActualWidth, focusedElement.ActualHeight);
			TextBox t = focusedElement as TextBox;
			if (t != null && !String.IsNullOrEmpty(t.Text))
			{
				int index = t.SelectionStart + t.SelectionLength;
				if (index >= t.Text.Length)
					index = t.Text.Length - 1;
				if (index >= 0)
					r = t.GetRectFromCharacterIndex(index, true);
			}
			r = focusedElement.TransformToVisual(relativeTo).TransformBounds(r);
			return r;
		}

		/// <summary>
		/// Returns the new offset after capping it at ScrollableHeight. Example with viewport 300
		/// and offset 100: item 50..120 gives distanceTop 50, so the offset becomes 50; item
		/// 420..450 gives distanceBottom 50, so it becomes 150. When the item sticks out on both
		/// sides it moves by the top distance, unless that is the larger one, in which case it
		/// moves by the bottom distance.
		/// </summary>
		public static double EnsureVisible(ScrollViewer scroll, Rect r, double yOffset)
		{
			if (yOffset > scroll.ScrollableHeight)
				yOffset = scroll.ScrollableHeight;

			double distanceTop = yOffset - r.Top;
			double distanceBottom = r.Bottom - (yOffset + scroll.ViewportHeight);
			if (distanceTop > 0 || distanceBottom > 0)
			{
				// Whole item does not fit into viewport - ensure that item is visible anyway
				if (distanceTop > 0 && distanceBottom > 0 && distanceTop > distanceBottom)
					distanceTop = -1;

				if (distanceTop > 0)
					yOffset -= distanceTop;
				else
					yOffset += distanceBottom;
			}
			scroll.ChangeView(null, yOffset, null, true);
			return yOffset;
		}
		#endregion

		/// <summary>
		/// Runs with change events muted, so clearing raises no ItemChanged; button items are
		/// skipped.
		/// </summary>
		public void ClearContents()
		{
			IgnoreChangeEvents = true;
			try
			{
				// clear value, do not clear description
				foreach (Renvaren.Controls.DetailItem item in Children)
				{
					if (!(item is DetailItemButton))
						item.Value = null;
				}
			}
			finally
			{
				IgnoreChangeEvents = false;
			}
		}

		public string IconName { get; set; }
		public bool HideIcon { get; set; }

		// label used by TabHost
		public string TabLabel
		{
			get { return BaseForm.GetLabel(this); }
			set { BaseForm.SetNameAndLabel(this, BaseForm.GetName(this), value); }
		}

		/// <summary>
		/// Raises ItemChanged for every child even while IgnoreChangeEvents is set, but still only
		/// when a data context is bound.
		/// </summary>
		void ForceValueChangedEvents()
		{
			foreach (IDetailItem item in Children)
			{
				OnDetailItemChanged(item);
			}
		}

		// IDetailView
		public event EventHandler<DetailViewItemArgs> ItemChanged;

		public event EventHandler<DetailViewItemValidatingArgs> ItemValidating;

		/// <summary>
		/// Nothing is raised while no data context is bound.
		/// </summary>
		void OnDetailItemChanged(IDetailItem item)
		{
			EventHandler<DetailViewItemArgs> handler = ItemChanged;
			if (DataContext != null && handler != null)
			{
				DetailViewItemArgs args = new DetailViewItemArgs(item);
				handler(this, args);
			}
		}

		public override void OnValueChanged(Renvaren.Controls.DetailItemValueChangedEventArgs e)
		{
			base.OnValueChanged(e);
			if (!IgnoreChangeEvents)
				OnDetailItemChanged(e.Item);
		}

		/// <summary>
		/// Validation runs before the base call, so a handler's Cancel is already on e when the
		/// base sees it.
		/// </summary>
		public override void OnValueChanging(Renvaren.Controls.DetailItemValueChangingEventArgs e)
		{
			if (!IgnoreChangeEvents && DataContext != null)
			{
				EventHandler<DetailViewItemValidatingArgs> handler = ItemValidating;
				if (handler != null)
				{
					DetailViewItemValidatingArgs args =
						new DetailViewItemValidatingArgs((IDetailItem)e.Item, e.OldValue, e.NewValue);
					handler(this, args);
					e.Cancel = args.Cancel;
				}
			}
			base.OnValueChanging(e);
		}

		public IDetailViewItemStyle ItemStyle { get; set; }

		public bool IsVisible
		{
			get { return m_isVisible; }
			set
			{
				// Form must be a BaseForm here; the form is told on every assignment, even when
				// the value does not change.
				m_isVisible = value;
				((BaseForm)Form).NotifyChildVisibleChanged(this, value);
			}
		}

		/// <summary>
		/// The value types string, decimal, double, Single, bool and DateTime reuse the interface
		/// factories; Int32 gets its own numeric item with zero decimal places.
		/// </summary>
		static void MakeTypeMap()
		{
			Dictionary<Type, Func<IDetailItem>> types = new Dictionary<Type, Func<IDetailItem>>();
			types[typeof(IDetailItem)] = () => { return new DetailItem(); };
			types[typeof(IDetailItemTextBox)] = () => { return new DetailItemTextBox(); };
			types[typeof(IDetailItemNumeric)] = () => { return new DetailItemNumeric(); };
			types[typeof(IDetailItemCheckBox)] = () => { return new DetailItemCheckBox(); };
			types[typeof(IDetailItemDateTime)] = () => { return new DetailItemDateTime(); };
			types[typeof(IDetailItemDuration)] = () => { return new DetailItemDuration(); };
			if (FeatureFlags.Instance.IsEnabled("mcrm_ui_use_legacy_combobox", false))
			{
				types[typeof(IDetailItemComboBox)] = () => { return new DetailItemComboBoxLegacy(); };
				types[typeof(IDetailItemLink)] = () => { return new DetailItemLinkLegacy(); };
			}
			else
			{
				types[typeof(IDetailItemComboBox)] = () => { return new DetailItemComboBox(); };
				types[typeof(IDetailItemLink)] = () => { return new DetailItemLink(); };
			}

			types[typeof(IDetailItemImage)] = () => { return new DetailItemImage(); };
			types[typeof(IDetailItemSeparator)] = () => { return new DetailItemSeparator(); };
			types[typeof(IDetailItemGrid)] = () => { return new DetailItemGrid(); };
			types[typeof(IDetailItemButton)] = () => { return new DetailItemButton(); };
			types[typeof(string)] = types[typeof(IDetailItemTextBox)];
			types[typeof(decimal)] = types[typeof(IDetailItemNumeric)];
			types[typeof(double)] = types[typeof(IDetailItemNumeric)];
			types[typeof(Single)] = types[typeof(IDetailItemNumeric)];
			types[typeof(Int32)] = () => { return new DetailItemNumeric() { DecimalPlaces = 0 }; };
			types[typeof(bool)] = types[typeof(IDetailItemCheckBox)];
			types[typeof(DateTime)] = types[typeof(IDetailItemDateTime)];
			ItemTypes = types;
		}

		/// <summary>
		/// Returns null for an unmapped type, with no fallback to base types or interfaces. Labels
		/// take one star and editors two, so the editor column gets two thirds of the width;
		/// borders are zero, links get the link color, and separators keep their own background and
		/// border brush.
		/// </summary>
		public IDetailItem CreateItem(Type itemType)
		{
			if (ItemTypes == null)
				MakeTypeMap();

			Func<IDetailItem> factory;
			if (ItemTypes.TryGetValue(itemType, out factory))
			{
				IDetailItem item = factory();
				Renvaren.Controls.DetailItem i = (Renvaren.Controls.DetailItem)item;
				i.LabelForeground = (SolidColorBrush)Platform.AppStyle.FormItemLabelForeground;
				i.LabelWidth = new GridLength(1, GridUnitType.Star);
				i.LabelFontSize = 16;
				i.EditorFontSize = 16;
				i.EditorBackground = (SolidColorBrush)Platform.AppStyle.FormItemBackground;
				i.EditorForeground = (SolidColorBrush)Platform.AppStyle.FormItemForeground;
				i.EditorFocusedBackground = (SolidColorBrush)Platform.AppStyle.FormItemBackground;
				i.EditorFocusedForeground = (SolidColorBrush)Platform.AppStyle.FormItemForeground;
				i.EditorDisabledForeground = (SolidColorBrush)Platform.AppStyle.FormItemDisabled;
				i.EditorDisabledBackground = (SolidColorBrush)Platform.AppStyle.FormItemBackground;
				i.EditorWidth = new GridLength(2, GridUnitType.Star);

				var borderThickness = new Thickness(0);
				i.BorderThickness = borderThickness;
				i.EditorBorderThickness = borderThickness;
				i.EditorFocusedBorderThickness = borderThickness;
				i.ButtonPointerOverBrush = (SolidColorBrush)Platform.AppStyle.PointerOverBackground;

				if (item is DetailItemLink)
					i.EditorForeground = (SolidColorBrush)Platform.AppStyle.FormItemLink;
				if (!(item is DetailItemSeparator))
				{
					i.Background = (SolidColorBrush)Platform.AppStyle.FormItemBackground;
					i.BorderBrush = (SolidColorBrush)Platform.AppStyle.FormItemSeparator;
				}
				return (IDetailItem)item;
			}
			return null;
		}

		public void StartEditItem(int index)
		{
			// Children that are not IFocusableItem are left alone.
			IFocusableItem fi = Children[index] as IFocusableItem;
			if (fi != null)
				fi.TakeFocus();
		}

		/// <summary>
		/// Disabling routes rendering through the form's render queue when the form is a BaseForm
		/// that has one; enabling recomputes separator borders.
		/// </summary>
		public void SetRedraw(bool enable)
		{
			_updateEnabled = enable;
			if (enable)
			{
				UpdateSeparatorBorders();
			}
			else
			{
				var msForm = Form as BaseForm;
				var queue = msForm?.RenderQueue;
				if (queue != null)
					UseRenderQueue(queue);
			}
		}

		public void SetupGroups(params int[] groups)
		{
		}

		public IDetailItem this[int index]
		{
			get { return (IDetailItem)Children[index]; }
		}

		/// <summary>
		/// The first lookup caches the children present at that time; with duplicate names the
		/// first child wins, and unnamed children are left out. A null or empty name skips the
		/// cache and returns the first child whose Name equals it.
		/// </summary>
		public IDetailItem this[string name]
		{
			get
			{
				if (m_nameCache == null)
				{
					m_nameCache = new Dictionary<string, IDetailItem>();
					foreach (IDetailItem i in Children)
					{
						string iName = i.Name;
						if (!String.IsNullOrEmpty(iName) && !m_nameCache.ContainsKey(iName))
						{
							m_nameCache[iName] = i;
						}
					}
				}

				if (m_nameCache != null && !String.IsNullOrEmpty(name))
				{
					IDetailItem item;
					m_nameCache.TryGetValue(name, out item);
					return item;
				}

				foreach (IDetailItem i in Children)
				{
					if (i.Name == name)
						return i;
				}
				return null;
			}
		}

		public IForm Form { get; set; }

		public event EventHandler<DetailViewItemTextClickArgs> TextButtonClick;

		public void OnTextButtonClick(IDetailItem item, bool longPress)
		{
			EventHandler<DetailViewItemTextClickArgs> handler = TextButtonClick;
			if (handler != null)
				handler(this, new DetailViewItemTextClickArgs(item) { LongPress = longPress });
		}

		/// <summary>
		/// Unpacks ARGB: 0x80FF0000 gives alpha 0x80, red 0xFF, green 0 and blue 0.
		/// </summary>
		void IDetailView.SetBackgroundColor(uint color)
		{
			Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color));
		}
	}
}
