/*
 * A boolean detail item whose editor is either a two-segment SegmentControl or a PhoneCheckBox,
 * chosen once in ConstructEditor from the item style and the two captions. The check box binds
 * two-way to EditorValue, while the segment editor is kept in step with Value by hand:
 * OnValueChanged pushes values into SelectedIndex and OnSegmentSelectionChanged writes selections
 * back. Changing TextChecked or TextUnchecked updates whichever editor was built, and custom check
 * box images are refreshed when the style is applied and after construction.
 */
using System.Collections.Generic;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Renvaren.Controls;


namespace Renvaren.UI.WindowsRT
{
	class DetailItemCheckBox : DetailItem, IDetailItemCheckBox
	{


		protected override FrameworkElement ConstructEditor()
		{
			var style = ItemStyle;
			// Segments need both captions, so if either is null or empty the code falls through to
			// the check box even when the style asks for a list.
			if (style != null && !string.IsNullOrEmpty(_textChecked) && !string.IsNullOrEmpty(_textUnchecked))
			{
				if (style.ComponentType == ComponentType.List || (style.RadioButtonMaxCount >= 2))
				{
					SegmentControl ctrl = new SegmentControl() { ValueMemberPath = "Key", DisplayMemberPath = "Value", IsNullable = IsNullable };
					ctrl.SelectionChanged += OnSegmentSelectionChanged;
					ctrl.ApplyStyle(ItemStyle, this);
					// A fully transparent editor border is replaced by the style's border colour
					// when that is not transparent, and by the editor foreground otherwise, so the
					// segments get a visible outline.
					if (EditorBorderBrush is SolidColorBrush editorBorderBrush && editorBorderBrush.Color.A == 0 && ItemStyle != null)
					{
						var styleBorderColor = ItemStyle.EditorBorderColor;
						EditorBorderBrush = (styleBorderColor.Color.Color.A != 0) ? (SolidColorBrush)styleBorderColor : EditorForeground;
					}

					// ignore style LabelAlignment as it displays some unnecessary padding
					if (LabelAlignment == DetailItemLabelAlignment.BorderTop)
						LabelAlignment = DetailItemLabelAlignment.Top;

					ctrl.ImageAlignment = style.PickerImageStyle;
					// Slashes in the style's image path become dots before the segment control
					// receives it.
					ctrl.ImageBasePath = style.ImageBasePath != null ? style.ImageBasePath.Replace('/', '.') : null;

					UpdateItemsSource(ctrl);
					UpdateSegmentSelection(ctrl, Value);

					return ctrl;
				}
			}

			// Every visual property below is bound one-way to this item, except IsChecked, which
			// is two-way so ticking the box writes EditorValue.
			PhoneCheckBox checkBox = new PhoneCheckBox() { DataContext = this, TrueText = _textChecked, FalseText = _textUnchecked, UseSystemFocusVisuals = true, HorizontalAlignment = HorizontalAlignment.Stretch };
			// NullText is what the check box shows for its third, null state.
			checkBox.SetBinding(PhoneCheckBox.IndeterminateTextProperty, new Binding() { Source = this, Path = new PropertyPath("NullText") });
			checkBox.SetBinding(PhoneCheckBox.IsCheckedProperty, new Binding() { Source = this, Path = new PropertyPath("EditorValue"), Mode = BindingMode.TwoWay });
			checkBox.SetBinding(PhoneCheckBox.ForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorForeground") });
			checkBox.SetBinding(PhoneCheckBox.EditorBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });
			checkBox.SetBinding(PhoneCheckBox.DisabledForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledForeground") });
			checkBox.SetBinding(PhoneCheckBox.FontSizeProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontSize") });
			checkBox.SetBinding(PhoneCheckBox.FontWeightProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontWeight") });
			checkBox.SetBinding(PhoneCheckBox.BorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderThickness") });
			checkBox.SetBinding(PhoneCheckBox.BorderCornerRadiusProperty, new Binding() { Source = this, Path = new PropertyPath("EditorCornerRadius") });
			checkBox.SetBinding(PhoneCheckBox.BorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderBrush") });
			checkBox.SetBinding(PhoneCheckBox.PaddingProperty, new Binding() { Source = this, Path = new PropertyPath("EditorPadding") });
			checkBox.SetBinding(PhoneCheckBox.MarginProperty, new Binding() { Source = this, Path = new PropertyPath("EditorMargin") });
			checkBox.EditorAlignment = TextAlignToHorizontalAlign(EditorTextAlignment);

			// Clicking calls the base class's OnPrepareEdit before the edit is made.
			checkBox.Click += (object o, RoutedEventArgs e) => { base.OnPrepareEdit(); };

			return checkBox;
		}

		protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
		{
			base.ApplyStyle(style);

			UpdateCheckBoxCustomImage();
		}

		private void UpdateCheckBoxCustomImage()
		{
			// Only a check box editor uses custom images; a segment editor or a null editor is
			// left untouched.
			if (m_editor is PhoneCheckBox checkBox && ItemStyle != null)
			{
				var baseFilePath = ItemStyle.ImageBasePath;
				var imageProvider = BaseForm.ImageProvider;
				// The base path is used only when the image provider has both the "0" and the "1"
				// image under it; otherwise null is passed.
				string useFilePath = !string.IsNullOrEmpty(baseFilePath) && (imageProvider.ImageExists(baseFilePath, "0") && imageProvider.ImageExists(baseFilePath, "1")) ? baseFilePath : null;
				checkBox.ImageBasePath = useFilePath;
			}
		}

		protected override void OnConstructed()
		{
			UpdateCheckBoxCustomImage();

			base.OnConstructed();
		}

		protected override void OnValueChanged(object oldValue, object newValue)
		{
			// For a check box editor the cast gives null and the update does nothing.
			UpdateSegmentSelection(m_editor as SegmentControl, newValue);

			base.OnValueChanged(oldValue, newValue);
		}

		void UpdateItemsSource(SegmentControl ctrl)
		{
			// The handler is detached while the items are replaced and the selection restored, so
			// the refresh does not write Value back through OnSegmentSelectionChanged.
			ctrl.SelectionChanged -= OnSegmentSelectionChanged;
			// Index 0 holds false and index 1 holds true, the order both selection mappings rely
			// on.
			ctrl.ItemsSource = new KeyValuePair<bool, string>[]
			{
				new KeyValuePair<bool, string>(false, _textUnchecked),
				new KeyValuePair<bool, string>(true, _textChecked)
			};
			UpdateSegmentSelection(ctrl, Value);
			ctrl.SelectionChanged += OnSegmentSelectionChanged;

		}

		void UpdateSegmentSelection(SegmentControl segmentCtrl, object value)
		{
			// For example true gives index 1, false gives 0, and null or any non-bool value gives
			// -1, which clears the selection.
			if (segmentCtrl != null)
				segmentCtrl.SelectedIndex = (bool.Equals(value, true)) ? 1 : (bool.Equals(value, false)) ? 0 : -1;
		}

		void OnSegmentSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SegmentControl ctrl = (SegmentControl)sender;
			// The inverse of UpdateSegmentSelection: index 0 gives false, 1 gives true, and any
			// other index, such as -1, gives null.
			Value = ctrl.SelectedIndex == 0 ? false : (ctrl.SelectedIndex == 1 ? true : (bool?)null);
		}
		private string _textChecked;
		public string TextChecked
		{
			get { return _textChecked; }
			set
			{
				// Setting the same text again does nothing, so the segment items are not rebuilt
				// needlessly.
				if (_textChecked != value)
				{
					_textChecked = value;
					if (m_editor is PhoneCheckBox pCheckBoxCtrl)
						pCheckBoxCtrl.TrueText = value;
					else if (m_editor is SegmentControl segmentCtrl)
						UpdateItemsSource(segmentCtrl);
				}
			}
		}

		private string _textUnchecked;
		public string TextUnchecked
		{
			get { return _textUnchecked; }
			set
			{
				if (_textUnchecked != value)
				{
					_textUnchecked = value;

					if (m_editor is PhoneCheckBox pCheckBoxCtrl)
						pCheckBoxCtrl.FalseText = value;
					else if (m_editor is SegmentControl segmentCtrl)
						UpdateItemsSource(segmentCtrl);
				}
			}
		}
	}
}
