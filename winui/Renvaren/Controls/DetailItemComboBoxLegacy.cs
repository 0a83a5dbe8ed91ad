/*
 * Presents a list data source as either a drop-down combo box or a segmented control inside a
 * Border it owns, and keeps the item's Value in step with the selection in both directions.
 * ConstructEditor creates the Border, and UpdateEditorControl builds a new child for it whenever
 * the list source or style changes. It picks the segmented control when the style asks for one or
 * the collection is small enough. Value changes are pushed into the child by scanning its items
 * for an equal value, while user selections flow back through EditorControl_SelectionChanged.
 * While a combo drop-down is open, letters, digits and spaces typed in quick succession form a
 * prefix that selects the first matching entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Input;
using Renvaren.UI;

namespace Renvaren.Controls
{
	public class DetailItemComboBoxLegacy : DetailItem
	{
		/// <summary>
		/// Identifies the <see cref="P:Renvaren.Controls.DetailItemComboBoxLegacy.DisplayMember" /> dependency property.
		/// </summary>
		public static readonly DependencyProperty DisplayMemberProperty = DependencyProperty.Register(nameof(DisplayMember), typeof(string), typeof(DetailItemComboBoxLegacy), new PropertyMetadata(null, DisplayMemberChanged));
		/// <summary>
		/// Identifies the <see cref="P:Renvaren.Controls.DetailItemComboBoxLegacy.ValueMember" /> dependency property.
		/// </summary>
		public static readonly DependencyProperty ValueMemberProperty = DependencyProperty.Register(nameof(ValueMember), typeof(string), typeof(DetailItemComboBoxLegacy), new PropertyMetadata(string.Empty, ValueMemberChanged));

		/// <summary>
		/// Prefix typed so far while the drop-down is open; it is cleared when more than 1000 ms
		/// pass between keys.
		/// </summary>
		string m_menuSearchText = null;
		/// <summary>
		/// Environment.TickCount of the last key press, in milliseconds; 0 means no key has been
		/// pressed yet.
		/// </summary>
		Int32 m_menuSearchDate = 0;

		/// <summary>
		/// Gets the visual that contains the editor control.
		/// </summary>
		/// <value>A <see cref="T:Microsoft.UI.Xaml.Controls.Border" /> that defines the border and background for the editor control, which holds the editor control.</value>
		public Border EditorControl
		{
			get;
			protected set;
		}

		/// <summary>
		/// Copied from the style in ApplyStyle, but IsSegmentedControl reads the count from
		/// ItemStyle directly rather than from this property.
		/// </summary>
		public int RadioButtonMaxCount { get; set; } = 0;


		public DetailItemComboBoxLegacy()
		{
			DefaultStyleKey = (object)null;

			RadioButtonMaxCount = 0;
			EditorHorizontalAlignment = HorizontalAlignment.Left;
		}

		/// <summary>
		/// Called when this element is constructed.
		/// </summary>
		protected override void OnConstructed()
		{
			// UpdateEditorControl has already attached GotFocus; removing it before adding leaves
			// exactly one subscription.
			var editorControl = this.EditorControl;
			if (editorControl != null)
			{
				((FrameworkElement)editorControl.Child).GotFocus -= DetailItemTextBox_GotFocus;
				((FrameworkElement)editorControl.Child).GotFocus += DetailItemTextBox_GotFocus;
			}
			base.OnConstructed();
		}
		protected override void OnValueChanged(object oldValue, object newValue)
		{
			base.OnValueChanged(oldValue, newValue);

			// EditorControl is null until ConstructEditor runs, so a value set earlier is applied
			// when the child's Loaded event fires.
			if (this.EditorControl != null)
				this.SetEditorControlSelectedItem(newValue);
		}
		/// <summary>
		/// Walks the child's items in order, comparing each item's value with the target, and
		/// selects the first match by index. For example, with ValueMember "Id", items whose Ids
		/// are 3, 5 and 7, and value 5, SelectedIndex becomes 1. If nothing matches, SelectedIndex
		/// becomes -1. Nothing happens unless both the child's ItemsSource and ListDataSource are
		/// set.
		/// </summary>
		private void SetEditorControlSelectedItem(object value)
		{
			var ctl = (IEditorControl)this.EditorControl.Child;
			if (ctl.ItemsSource != null && this.ListDataSource is IEnumerable)
			{
				IEnumerable items = (IEnumerable)ctl.ItemsSource;
				int i = 0;
				bool found = false;
				foreach(var item in items)
				{
					object valueToCompare = null;
					// Wrapped pairs carry their value directly; any other item is read through
					// ValueMember.
					if (item is MyKeyValuePair)
						valueToCompare = ((MyKeyValuePair)item).Value;
					else
						valueToCompare = GetObjectValue(item);
					// The == on two objects is a reference comparison, so it catches the case
					// where both sides are null.
					if ((value != null && value.Equals(valueToCompare)) || value == valueToCompare)
					{
						// Raising the flag stops the SelectionChanged that this assignment
						// triggers from writing Value back.
						this.m_bIgnoreSelectionChanged = true;
						ctl.SelectedIndex = i;
						m_bIgnoreSelectionChanged = false;
						found = true;
						break;
					}
					i++;
				}
				if (!found)
				{
					this.m_bIgnoreSelectionChanged = true;
					ctl.SelectedIndex = -1;
					m_bIgnoreSelectionChanged = false;
				}
			}
		}

		private void DetailItemTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			this.OnPrepareEdit();
		}

		/// <summary>
		/// Reassigning the source and reselecting on Loaded covers a Value or list that was set
		/// before this child existed.
		/// </summary>
		private void EditorControl_Loaded(object sender, RoutedEventArgs e)
		{
			((IEditorControl)this.EditorControl.Child).ItemsSource = GetSafeItemsSource();
			this.SetEditorControlSelectedItem(this.Value);
		}

		/// <summary>
		/// Gets or sets the custom object collection used as a data source.
		/// </summary>
		/// <value>The optional custom object collection used as a data source.</value>
		public object ListDataSource
		{
			get { return m_itemsSource; }
			// UpdateEditorControl can replace the child with a new one whose ItemsSource is still
			// null. The selection call that follows then does nothing until that child's Loaded
			// handler runs.
			set
			{
				m_itemsSource = value;
				if (this.EditorControl != null)
				{
					((IEditorControl)this.EditorControl.Child).ItemsSource = GetSafeItemsSource();
					this.UpdateEditorControl();
					if (Value != null)
						SetEditorControlSelectedItem(Value);
				}
			}
		}

		/// <summary>
		/// Wraps a sequence of string/object pairs lazily with Select; any other source is returned
		/// unchanged.
		/// </summary>
		private object GetSafeItemsSource()
		{
			var enumerable = m_itemsSource as IEnumerable<KeyValuePair<string, object>>;
			if (enumerable != null)
				return enumerable.Select(pair => new MyKeyValuePair(pair.Key, pair.Value));
			return m_itemsSource;
		}

		public string DisplayMember
		{
			get { return (string)this.GetValue(DetailItemComboBoxLegacy.DisplayMemberProperty); }
			set { this.SetValue(DetailItemComboBoxLegacy.DisplayMemberProperty, value); }
		}

		static void DisplayMemberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((DetailItemComboBoxLegacy)d).OnDisplayMemberChanged();
		}

		public string ValueMember
		{
			get { return (string)this.GetValue(DetailItemComboBoxLegacy.ValueMemberProperty); }
			set { this.SetValue(DetailItemComboBoxLegacy.ValueMemberProperty, value); }
		}

		static void ValueMemberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((DetailItemComboBoxLegacy)d).OnValueMemberChanged();
		}

		/// <summary>
		/// Builds a binding to this control's SelectedItem, or to one of its properties: "Name"
		/// gives the path "SelectedItem.Name", and null or empty gives "SelectedItem".
		/// </summary>
		Binding GetSelectedItemBinding(string propertyName)
		{
			string path = "SelectedItem";
			if (!string.IsNullOrEmpty(propertyName))
				path = "SelectedItem." + propertyName;
			return new Binding() { Path = new PropertyPath(path), Source = this };
		}

		protected void OnDisplayMemberChanged()
		{
			if (this.EditorControl != null)
				((IEditorControl)this.EditorControl.Child).DisplayMemberPath = this.DisplayMember;
		}

		protected void OnValueMemberChanged()
		{
			if (this.EditorControl != null)
				((IEditorControl)this.EditorControl.Child).ValueMemberPath = this.ValueMember;
		}

		/// <summary>
		/// The Border is dimmed to 0.5 opacity when the editor starts disabled, matching
		/// OverrideSetIsEnabled.
		/// </summary>
		protected override FrameworkElement ConstructEditor()
		{
			this.EditorControl = new Border();
			this.UpdateEditorControl();
			if (!this.IsEditorEnabled)
				this.EditorControl.Opacity = 0.5;
			return this.EditorControl;
		}

		protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
		{
			base.ApplyStyle(style);

			// The child is rebuilt after this so that the new style can change which kind of
			// control is used.
			this.RadioButtonMaxCount = style.RadioButtonMaxCount;

			if (this.EditorControl != null)
				this.UpdateEditorControl();
		}

		/// <summary>
		/// Returns true when the style requests a segment control, or when it sets a positive
		/// maximum and the item count is within it. With a maximum of 4, three items give a
		/// segmented control and five give a combo box. A maximum of 0, or a null style, gives a
		/// combo box.
		/// </summary>
		bool IsSegmentedControl(ICollection source)
		{
			var UiStyle = this.ItemStyle;
			if (UiStyle != null)
			{
				if (UiStyle.ComponentType == ComponentType.SegmentControl)
					return true;

				var count = UiStyle.RadioButtonMaxCount;
				return count > 0 && source.Count <= count;
			}

			return false;
		}

		/// <summary>
		/// Always builds a fresh child and puts it in the Border. A source that is not an
		/// ICollection, such as a lazy sequence, always gets a combo box.
		/// </summary>
		void UpdateEditorControl()
		{
			var UiStyle = this.ItemStyle;
			var source = m_itemsSource as ICollection;
			if (source == null || !this.IsSegmentedControl(source))
			{
				var combo = new PhoneComboBox();
				combo.UseSystemFocusVisuals = true;
				combo.HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
				combo.Loaded += this.EditorControl_Loaded;
				combo.SelectionChanged += this.EditorControl_SelectionChanged;
				// These bindings read the item's Editor* properties, so later changes to those
				// properties reach the combo box without a rebuild.
				combo.SetBinding(PhoneComboBox.ForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorForeground") });
				combo.SetBinding(PhoneComboBox.BackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });
				combo.SetBinding(PhoneComboBox.BorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderBrush") });
				combo.SetBinding(PhoneComboBox.BorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderThickness") });
				combo.SetBinding(PhoneComboBox.BorderCornerRadiusProperty, new Binding() { Source = this, Path = new PropertyPath("EditorCornerRadius") });
				combo.SetBinding(PhoneComboBox.PaddingProperty, new Binding() { Source = this, Path = new PropertyPath("EditorPadding") });
				combo.SetBinding(PhoneComboBox.MarginProperty, new Binding() { Source = this, Path = new PropertyPath("EditorMargin") });
				combo.SetBinding(PhoneComboBox.FontFamilyProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontFamily") });
				combo.SetBinding(PhoneComboBox.FontSizeProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontSize") });
				combo.SetBinding(PhoneComboBox.FontWeightProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontWeight") });
				combo.SetBinding(PhoneComboBox.FocusedForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedForeground") });
				combo.SetBinding(PhoneComboBox.FocusedBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBackground") });
				combo.SetBinding(PhoneComboBox.FocusedBorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBorderBrush") });
				combo.SetBinding(PhoneComboBox.FocusedBorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBorderThickness") });
				combo.SetBinding(PhoneComboBox.DisabledForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledForeground") });
				combo.SetBinding(PhoneComboBox.DisabledBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledBackground") });
				combo.SetBinding(PhoneComboBox.DisabledBorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledBorderBrush") });
				combo.SetBinding(PhoneComboBox.BorderCornerRadiusProperty, new Binding() { Source = this, Path = new PropertyPath("EditorCornerRadius") });
				// Hooks up type-ahead search once the drop-down opens.
				combo.DropDownOpened += OnComboBoxOpened;
				this.EditorControl.Child = combo;
			}
			else
			{
				var segment = new SegmentControl() { ValueMemberPath = this.ValueMember, DisplayMemberPath = this.DisplayMember };
				segment.Loaded += this.EditorControl_Loaded;
				segment.SelectionChanged += this.EditorControl_SelectionChanged;
				segment.ApplyStyle(UiStyle, this);

				var brush = this.EditorBorderBrush as SolidColorBrush;
				// A fully transparent border brush is replaced with the style's border colour when
				// that colour has some opacity, and otherwise with the foreground brush.
				if (brush != null && brush.Color.A == 0 && UiStyle != null)
				{
					var border = UiStyle.EditorBorderColor;
					this.EditorBorderBrush = border.Color.Color.A != 0 ? (SolidColorBrush)border : (SolidColorBrush)this.EditorForeground;
				}
				if (this.LabelAlignment == DetailItemLabelAlignment.BorderTop)
					this.LabelAlignment = DetailItemLabelAlignment.Top;

				this.EditorControl.Child = segment;
			}
			((FrameworkElement)this.EditorControl.Child).GotFocus += DetailItemTextBox_GotFocus;

			// ItemStyle is dereferenced without a null check here, so it must be set by this
			// point. Slashes in the image base path become dots, so "img/flags" becomes
			// "img.flags".
			var ctrl = this.EditorControl.Child as IEditorControl;
			if (ctrl != null)
			{
				var UiEditStyle = this.ItemStyle;

				ctrl.ImageAlignment = UiEditStyle.PickerImageStyle;
				ctrl.ImageBasePath = UiEditStyle.ImageBasePath != null ? UiEditStyle.ImageBasePath.Replace('/', '.') : null;

				var combo = ctrl as ComboBox;
				if (combo != null)
					combo.ItemTemplate = this.CreateComboBoxItemTemplate(ctrl);

				ctrl.ContentHorizontalAlignment = UiEditStyle.EditorHorizontalAlignment;
			}
		}

		protected override void OverrideSetIsEnabled(bool enable)
		{
			base.OverrideSetIsEnabled(enable);
			if (this.EditorControl != null)
				this.EditorControl.Opacity = enable ? 1.0 : 0.5;
		}

		/// <summary>
		/// The items panel may not exist yet when the drop-down opens. In that case the handler is
		/// retried once on the UI thread, and it gives up if the panel is still missing. Removing
		/// the key handler before adding it keeps repeated openings from stacking subscriptions.
		/// </summary>
		private void OnComboBoxOpened(object sender, object args)
		{
			PhoneComboBox combo = (PhoneComboBox)sender;
			Panel itemsPanel = combo.ItemsPanelRoot;
			if (itemsPanel == null)
			{
				this.RunOnUIThread(() =>
				{
					if (combo.ItemsPanelRoot != null)
						OnComboBoxOpened(combo, null);
				});
				return;
			}

			itemsPanel.KeyDown -= Box_KeyUp;
			itemsPanel.KeyDown += Box_KeyUp;
		}

		private void Box_KeyUp(object sender, KeyRoutedEventArgs e)
		{
			Panel itemsPanel = (Panel)sender;

			// Typing "b" and then "e" 400 ms later searches for "be"; a pause of 1.5 s before "c"
			// starts over with "c".
			int now = Environment.TickCount;
			if (m_menuSearchDate == 0 || now - m_menuSearchDate > 1000)
				m_menuSearchText = null;

			// detect char typed
			int ch = 0;
			var vkey = e.Key;
			// Only A–Z (as lowercase), 0–9 and Space add a character. Any other key leaves the
			// prefix as it is but still reruns the search.
			if (vkey >= Windows.System.VirtualKey.A && vkey <= Windows.System.VirtualKey.Z)
				ch = 'a' + (vkey - Windows.System.VirtualKey.A);
			else if (vkey >= Windows.System.VirtualKey.Number0 && vkey <= Windows.System.VirtualKey.Number9)
				ch = '0' + (vkey - Windows.System.VirtualKey.Number0);
			else if (vkey == Windows.System.VirtualKey.Space)
				ch = ' ';

			// accumulate text
			if (ch != 0)
			{
				m_menuSearchText += (char)ch;
				e.Handled = true;
			}

			// find item starting with same text typed
			if (!string.IsNullOrEmpty(m_menuSearchText))
			{
				int i = 0;
				// Only the item containers currently in the panel are searched. Each one's data
				// item is read through DisplayMember, and the first whose text starts with the
				// prefix, ignoring case, is selected.
				foreach (ComboBoxItem item in itemsPanel.Children)
				{
					string text = GetObjectProperty(item.DataContext, this.DisplayMember)?.ToString() ?? "";
					if (!string.IsNullOrEmpty(text) && text.StartsWith(m_menuSearchText, StringComparison.CurrentCultureIgnoreCase))
					{
						item.IsSelected = true;
						break;
					}
					i++;
				}
			}

			// The timestamp is updated on every key, including ones that add no character, so
			// those keys also keep the prefix alive.
			m_menuSearchDate = now;
		}

		/// <summary>
		/// Builds the item template as XAML text and parses it with XamlReader. Left or right
		/// images get two auto columns, top or under images get two auto rows, and None or
		/// OnlyBitmap get no definitions. The image is added unless the mode is None, and the text
		/// unless it is OnlyBitmap.
		/// </summary>
		private DataTemplate CreateComboBoxItemTemplate(IEditorControl control)
		{
			// The converted alignment is inserted as its enum name, so the attribute reads Left,
			// Center or Right.
			var raw = new StringBuilder($"<DataTemplate\r\n\txmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n\txmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n\txmlns:src=\"using:Renvaren.UI.WindowsRT\"\r\n\t>\r\n\t<Grid Background=\"Transparent\" HorizontalAlignment='{ConvertHorizontalAlignment(this.ItemStyle.EditorHorizontalAlignment)}'>");

			if (control.ImageAlignment != ComboBoxImageAlignment.OnlyBitmap && control.ImageAlignment != ComboBoxImageAlignment.None)
			{
				if (control.ImageAlignment == ComboBoxImageAlignment.ImageLeftFromText || control.ImageAlignment == ComboBoxImageAlignment.ImageRightFromText)
					raw.Append("\r\n<Grid.ColumnDefinitions>\r\n\t<ColumnDefinition Width='Auto' />\r\n\t<ColumnDefinition Width='Auto' />\r\n</Grid.ColumnDefinitions > ");
				else
					raw.Append("\r\n<Grid.RowDefinitions>\r\n\t<RowDefinition Height='Auto' />\r\n\t<RowDefinition Height='Auto' />\r\n</Grid.RowDefinitions > ");
			}

			if (control.ImageAlignment != ComboBoxImageAlignment.None)
			{
				// Doubled braces come out as literal braces. With ValueMember "Code" and base path
				// "img.flags" this gives Source="{Binding Code}" and
				// FormatString="img.flags.{0}.png".
				raw.AppendFormat(CultureInfo.InvariantCulture, "\r\n<src:ImageContainer Source=\"{{Binding {0}}}\" FormatString=\"{1}.{{0}}.png\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" {2}/>",
					this.ValueMember, control.ImageBasePath, SetToGrid(control.ImageAlignment, 1));
			}

			if (control.ImageAlignment != ComboBoxImageAlignment.OnlyBitmap)
			{
				// The text uses the Dark theme when the style's background is dark, and Light
				// otherwise or when there is no style.
				raw.AppendFormat(CultureInfo.InvariantCulture, "\r\n<TextBlock Text=\"{{Binding {0}}}\" {1} HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Margin='2,1' RequestedTheme=\"{2}\" />",
					this.DisplayMember, SetToGrid(control.ImageAlignment, 0), this.ItemStyle?.BackgroundColor.IsDark == true ? "Dark" : "Light");
			}

			raw.Append("\r\n</Grid>\r\n</DataTemplate>");
			return (DataTemplate)XamlReader.Load(raw.ToString());
		}

		/// <summary>
		/// isImage is 1 for the image and 0 for the text. With ImageLeftFromText the image goes in
		/// column 0 and the text in column 1; with ImageUnderText the image goes in row 1 and the
		/// text in row 0. Other modes return a single space, which adds no attribute.
		/// </summary>
		string SetToGrid(ComboBoxImageAlignment alignment, int isImage)
		{
			switch (alignment)
			{
				case ComboBoxImageAlignment.ImageOnTopFromText:
					return $"Grid.Row=\"{1 - isImage}\"";
				case ComboBoxImageAlignment.ImageUnderText:
					return $"Grid.Row=\"{isImage}\"";
				case ComboBoxImageAlignment.ImageLeftFromText:
					return $"Grid.Column=\"{1 - isImage}\"";
				case ComboBoxImageAlignment.ImageRightFromText:
					return $"Grid.Column=\"{isImage}\"";
				default:
					return " ";
			}
		}

		/// <summary>
		/// Any value other than Center or Right, including Left, maps to Left.
		/// </summary>
		private static HorizontalAlignment ConvertHorizontalAlignment(ContentAlignment alignment)
		{
			if (alignment == ContentAlignment.Center)
				return HorizontalAlignment.Center;
			if (alignment == ContentAlignment.Right)
				return HorizontalAlignment.Right;
			return HorizontalAlignment.Left;
		}

		/// <summary>
		/// Set only around the programmatic SelectedIndex changes in SetEditorControlSelectedItem.
		/// </summary>
		bool m_bIgnoreSelectionChanged = false;

		private void EditorControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A change that only removes items is ignored, so clearing the selection never clears
			// Value.
			if (!m_bIgnoreSelectionChanged && e.AddedItems.Count > 0)
			{
				var kvp = ((IEditorControl)sender).SelectedItem as MyKeyValuePair;
				if (kvp != null)
					Value = kvp.Value;
				else
					Value = GetObjectValue(e.AddedItems[0]);
			}
		}

		private object GetObjectValue(object obj)
		{
			return GetObjectProperty(obj, ValueMember);
		}

		private static object GetObjectProperty(object obj, string propertyName)
		{
			// An empty property name returns the object itself. Otherwise a public property is
			// read by reflection, and a null object or a missing property throws, because the !
			// operators only suppress compiler warnings.
			if (string.IsNullOrEmpty(propertyName))
				return obj;
			return obj!.GetType()!.GetProperty(propertyName)!.GetValue(obj);
		}

		private object m_itemsSource;

		/// <summary>
		/// Read-only reference-type wrapper for a key/value pair. The selection code checks for
		/// this type to take Value directly instead of going through ValueMember.
		/// </summary>
		public class MyKeyValuePair
		{
			private string m_key;
			private object m_value;
			public string Key
			{
				get { return m_key; }
			}
			public object Value
			{
				get { return m_value; }
			}
			public MyKeyValuePair(string k, object v)
			{
				this.m_key = k;
				this.m_value = v;
			}
		}
	}
}
