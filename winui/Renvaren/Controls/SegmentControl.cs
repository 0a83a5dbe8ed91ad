/*
 * Presents a list of items as a grid of ToggleButtons, one per item, and tracks which are checked.
 * Setting ItemsSource or calling ApplyStyle rebuilds all buttons, and after each rebuild m_buttons
 * and m_items are parallel by index. User clicks go through OnButtonClick, which enforces single
 * selection and non-nullability. The SelectedIndex, SelectedItem and SelectedValues setters change
 * the buttons directly and report only the difference through RaiseSelectionChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Renvaren.UI;

namespace Renvaren.Controls
{
	/// <summary>
	/// A row (or column) of toggle segments, one per item of ItemsSource, showing DisplayMemberPath
	/// of each item. Single or multi select; with IsNullable a selected segment can be unselected.
	/// </summary>
	public class SegmentControl : Grid
	{
		readonly List<ToggleButton> m_buttons = new List<ToggleButton>();
		readonly List<object> m_items = new List<object>();
		object m_itemsSource;
		/// <summary>
		/// Set while code changes IsChecked, so OnButtonClick ignores those changes.
		/// </summary>
		bool m_updating;

		public event SelectionChangedEventHandler SelectionChanged;

		public bool IsMultiSelect { get; set; }
		public bool IsNullable { get; set; }
		public ComboBoxImageAlignment ImageAlignment { get; set; }
		public SegmentedButtonsLayout ButtonsLayout { get; set; }
		public bool MultiLine { get; set; }
		/// <summary>
		/// These layout and style properties are plain fields read only by Rebuild, so changing
		/// them alters existing buttons only at the next rebuild.
		/// </summary>
		public int ItemBorderWidth { get; set; } = 1;
		public ContentAlignment ContentHorizontalAlignment { get; set; } = ContentAlignment.Center;
		public string DisplayMemberPath { get; set; }
		public string ValueMemberPath { get; set; }
		public double ItemCornerRadius { get; set; }
		public Windows.UI.Text.FontWeight FontWeight { get; set; } = Microsoft.UI.Text.FontWeights.Normal;
		public double FontSize { get; set; } = 15;
		public double TickMarkSize { get; set; }
		public string ImageBasePath { get; set; }
		public Brush Foreground { get; set; }
		public Brush SelectedForeground { get; set; }
		public Brush SelectedBackground { get; set; }

		public bool IsVisible
		{
			get { return Visibility == Visibility.Visible; }
			set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		public static HorizontalAlignment ConvertAlignment(ContentAlignment alignment)
		{
			switch (alignment)
			{
				case ContentAlignment.Near: return HorizontalAlignment.Left;
				case ContentAlignment.Far: return HorizontalAlignment.Right;
				default: return HorizontalAlignment.Center;
			}
		}

		/// <summary>Takes the editor colors and fonts of the item and the alignment of its style.</summary>
		public void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style, DetailItem item)
		{
			Foreground = item.EditorForeground;
			BorderBrush = item.EditorBorderBrush;
			Background = item.EditorBackground;
			// Without explicit selected colors, the selected segment uses the editor colors
			// swapped.
			SelectedBackground = item.EditorSelectedBackground ?? item.EditorForeground;
			SelectedForeground = item.EditorSelectedForeground ?? item.EditorBackground;
			FontSize = item.EditorFontSize;
			FontWeight = item.EditorFontWeight;
			if (style != null)
			{
				ContentHorizontalAlignment = style.EditorHorizontalAlignment;
				ItemCornerRadius = style.EditorCornerRadius;
				// A zero or negative style width keeps the current border width.
				if (style.EditorBorderWidth > 0)
					ItemBorderWidth = style.EditorBorderWidth;
			}
			Rebuild();
		}

		public object ItemsSource
		{
			get { return m_itemsSource; }
			set
			{
				m_itemsSource = value;
				m_items.Clear();
				// A value that isn't enumerable, null included, leaves no items and so no buttons.
				if (value is IEnumerable e)
					m_items.AddRange(e.Cast<object>());
				Rebuild();
			}
		}

		public int SelectedIndex
		{
			// Returns the first checked button, or -1 when none is checked; in multi-select mode
			// any later selections are not reflected.
			get { return m_buttons.FindIndex(b => b.IsChecked == true); }
			set
			{
				// The setters capture the previous selection so RaiseSelectionChanged can report
				// only the difference. They bypass IsMultiSelect and IsNullable, and an
				// out-of-range index, -1 included, unchecks every segment.
				var removed = SelectedItems.ToList();
				m_updating = true;
				for (int i = 0; i < m_buttons.Count; i++)
					m_buttons[i].IsChecked = i == value;
				m_updating = false;
				RaiseSelectionChanged(removed);
			}
		}

		public object SelectedItem
		{
			get { int i = SelectedIndex; return i >= 0 ? m_items[i] : null; }
			set { SelectedIndex = m_items.IndexOf(value); }
		}

		IEnumerable<object> SelectedItems => m_items.Where((item, i) => m_buttons[i].IsChecked == true);

		/// <summary>The ValueMemberPath values of the selected items; setting it selects the items with those values.</summary>
		public IEnumerable<object> SelectedValues
		{
			get { return SelectedItems.Select(i => GetMember(i, ValueMemberPath)).ToList(); }
			set
			{
				var removed = SelectedItems.ToList();
				// Null clears the selection. Each segment is checked when any given value equals
				// its member value, so several may be selected even without IsMultiSelect.
				var values = value?.ToList() ?? new List<object>();
				m_updating = true;
				for (int i = 0; i < m_buttons.Count; i++)
					m_buttons[i].IsChecked = values.Any(v => Equals(v, GetMember(m_items[i], ValueMemberPath)));
				m_updating = false;
				RaiseSelectionChanged(removed);
			}
		}

		static object GetMember(object item, string path)
		{
			if (item == null || string.IsNullOrEmpty(path))
				return item;
			// Looks up one public instance property by name, not a dotted path. With no path or no
			// such property the item itself is used, so plain string items need no path.
			var prop = item.GetType().GetProperty(path, BindingFlags.Public | BindingFlags.Instance);
			return prop != null ? prop.GetValue(item) : item;
		}

		void Rebuild()
		{
			// Selection is captured before the buttons are dropped and is reapplied to every item
			// equal to a previously selected one.
			var selected = SelectedItems.ToList();
			Children.Clear();
			ColumnDefinitions.Clear();
			RowDefinitions.Clear();
			m_buttons.Clear();
			bool vertical = ButtonsLayout == SegmentedButtonsLayout.Vertical;
			for (int i = 0; i < m_items.Count; i++)
			{
				var button = new ToggleButton
				{
					Content = new TextBlock
					{
						Text = GetMember(m_items[i], DisplayMemberPath)?.ToString() ?? string.Empty,
						TextWrapping = MultiLine ? TextWrapping.Wrap : TextWrapping.NoWrap,
						TextTrimming = TextTrimming.CharacterEllipsis,
						FontSize = FontSize,
						FontWeight = FontWeight,
					},
					IsChecked = selected.Contains(m_items[i]),
					HorizontalAlignment = HorizontalAlignment.Stretch,
					HorizontalContentAlignment = ConvertAlignment(ContentHorizontalAlignment),
					BorderThickness = new Thickness(ItemBorderWidth),
					BorderBrush = BorderBrush,
					Foreground = Foreground,
					Background = Background,
					CornerRadius = new CornerRadius(ItemCornerRadius),
				};
				button.Click += OnButtonClick;
				// The vertical layout stacks auto-height rows; otherwise each item gets an equal
				// star column, so three items each take a third of the width.
				if (vertical)
				{
					RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
					SetRow(button, i);
				}
				else
				{
					ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					SetColumn(button, i);
				}
				m_buttons.Add(button);
				Children.Add(button);
			}
		}

		void OnButtonClick(object sender, RoutedEventArgs e)
		{
			if (m_updating)
				return;
			var button = (ToggleButton)sender;
			var removed = m_items.Where((item, i) => m_buttons[i] != button && m_buttons[i].IsChecked == true).ToList();
			m_updating = true;
			// Click fires after the toggle has flipped IsChecked, so an unchecked clicked button
			// here means the user tried to clear it.
			if (button.IsChecked != true && !IsNullable && !IsMultiSelect)
				button.IsChecked = true;		// a single selection can only move to another segment
			// In single select, checking one segment clears the others, which are reported as
			// removed: with A selected, clicking B raises removed [A] and added [B]. In
			// multi-select or on unchecking, no other segment changed, so removed is emptied.
			if (!IsMultiSelect && button.IsChecked == true)
			{
				foreach (var other in m_buttons)
					if (other != button)
						other.IsChecked = false;
			}
			else
				removed.Clear();
			m_updating = false;
			var item = m_items[m_buttons.IndexOf(button)];
			if (button.IsChecked == true)
				SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, new List<object> { item }));
			else
				SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(new List<object> { item }, new List<object>()));
		}

		void RaiseSelectionChanged(List<object> previous)
		{
			var now = SelectedItems.ToList();
			// Except acts as a set difference: previous [A, B] and now [B, C] give removed [A] and
			// added [C]; equal selections raise no event.
			var removed = previous.Except(now).ToList();
			var added = now.Except(previous).ToList();
			if (removed.Count > 0 || added.Count > 0)
				SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, added));
		}
	}
}
