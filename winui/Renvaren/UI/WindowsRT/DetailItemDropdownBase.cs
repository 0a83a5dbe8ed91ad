/*
 * Shows a value as a dropdown-style detail editor, either as a segmented control or as a grid
 * holding a text control, an arrow button and a canvas of chips. ShouldCreateSegmentedControl
 * chooses between the two forms, and UpdateEditorControlBase builds the chosen one; only one form
 * exists at a time, so `_segmentControl` is null whenever `_textControl` and `_buttonControl` are
 * in use. UpdateContent turns Value into a list of items, clears the canvas, and lets
 * CalculateElementPositions wrap chips, plus an optional trailing input box, into rows that
 * PlaceElementsInCanvas then positions. OpenDropDown lazily builds a DropdownPopup, turns the
 * input box on, and lets typed text filter the popup list through OnTextChanged. CloseDropDown
 * drops the input box and returns focus to the item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Renvaren.Controls;
using Renvaren.UI;
namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Abstract base for dropdown items; subclasses supply the editor content by overriding
	/// UpdateEditorControl and calling UpdateEditorControlBase, and react through
	/// ButtonControl_Click and OnSegmentSelectionChanged.
	/// </summary>
	abstract class DetailItemDropdownBase : DetailItem, IDetailItem, IFocusableItem
	{
		/// <summary>
		/// Local wrap switch; WrapText ORs it with the style's own WrapText flag.
		/// </summary>
		bool _wrapText = false;

		/// <summary>
		/// Reports false both before the popup has been created and after ClearDropdownIfSegmented
		/// drops it.
		/// </summary>
		protected bool IsDropdownOpened { get { return _dropdownPopup?.IsOpen ?? false; } }

		#region Bubbles
		/// <summary>
		/// One chip showing a single value, with an optional picker image and an optional delete
		/// button, all laid out in one Grid that becomes the Content.
		/// </summary>
		protected class TextBubble : ContentControl
		{
			/// <summary>
			/// Colours come from the item style when one is given, otherwise from the application
			/// form colours. An explicit colour replaces the foreground and stops IsSelected from
			/// recolouring the text.
			/// </summary>
			public TextBubble(TextBlock textBlock, object value, DetailViewItemStyle<SolidColorBrush> style, bool chipBorder, int explicitColor, double maxWidth, Action<TextBubble> deleteCallback)
			{
				Brush border;
				if (style != null)
				{
					// A zero editor background falls back to the item's general background colour.
					_background = (SolidColorBrush)(style.EditorBackgroundColor == 0 ? style.BackgroundColor : style.EditorBackgroundColor);
					_selectedBackground = style.EditorSelectedBackgroundColor;
					_foreground = style.EditorForegroundColor;
					_selectedForeground = style.EditorSelectedForegroundColor;
					border = style.EditorBorderColor;
				}
				else
				{
					_background = Platform.AppStyle.FormItemBackground;
					_selectedBackground = Platform.AppStyle.FormItemBackground;
					_foreground = Platform.AppStyle.FormItemForeground;
					_selectedForeground = Platform.AppStyle.FormItemSelectedForeground;
					border = Platform.AppStyle.FormItemBorder;
				}
	
				bool canDelete = deleteCallback != null;
				_textBlock = textBlock;

				// A non-zero explicitColor is stored so that later selection changes leave the
				// text foreground alone.
				if (explicitColor != 0)
				{
					_explicitColor = explicitColor;
					_textBlock.Foreground = _foreground = Platform.GetColorBrush(explicitColor);
				}

				Grid grid = new Grid() { Background = _background };
				// A maxWidth of zero or less leaves the chip width unbounded.
				if (maxWidth > 0)
				{
					grid.MaxWidth = maxWidth;
				}
				_chipBorder = chipBorder;
				// A chip border gives a rounded 1-pixel outline, and focus drives the selected
				// colours. The text's right margin is dropped when a delete button follows,
				// because the button carries its own padding.
				if (_chipBorder)
				{
					textBlock.Margin = new Thickness(HorizontalPadding, VerticalPadding, canDelete ? 0 : HorizontalPadding, VerticalPadding);
					grid.BorderBrush = border;
					grid.BorderThickness = new Thickness(1);
					grid.CornerRadius = new CornerRadius(CornerRadiusSize);

					GotFocus += (object o, RoutedEventArgs e) => { IsSelected = true; };
					LostFocus += (object o, RoutedEventArgs e) => { IsSelected = false; };
					PointerEntered += b_PointerEntered;
					PointerExited += b_PointerExited;
				}
				else
				{
					// Without the chip border, focus is shown by the system focus rectangle
					// instead of the selected colours.
					UseSystemFocusVisuals = true;
				}
				HorizontalAlignment textAlignment = Renvaren.Controls.SegmentControl.ConvertAlignment(style?.EditorHorizontalAlignment ?? ContentAlignment.Left);
				textBlock.HorizontalAlignment = textAlignment;
				var ComboBoxImage = style?.PickerImageStyle ?? ComboBoxImageAlignment.None;
				// With OnlyImage, the text block is kept in `_textBlock` but never added to the
				// grid.
				if (ComboBoxImage != ComboBoxImageAlignment.OnlyImage)
				{
					grid.Children.Add(textBlock);
				}

				Image iconImage = null;
				if (ComboBoxImage != ComboBoxImageAlignment.None)
				{
					iconImage = new Image()
					{
						VerticalAlignment = VerticalAlignment.Center,
						Stretch = Stretch.None,
					};
					textBlock.HorizontalAlignment = (ComboBoxImage == ComboBoxImageAlignment.Top || ComboBoxImage == ComboBoxImageAlignment.Bottom) ? HorizontalAlignment.Center : textAlignment;
					iconImage.HorizontalAlignment = (ComboBoxImage == ComboBoxImageAlignment.Top || ComboBoxImage == ComboBoxImageAlignment.Bottom) ? HorizontalAlignment.Center : textAlignment;
					// The image name is the base path, a dot, the value text and ".png"; for
					// example, base "Icons" and value "Red" give "Icons.Red.png".
					iconImage.Source = BaseForm.ImageProvider.GetImage(style.ImageBasePath + "." + (value?.ToString()) + ".png");
					// When the image sits beside the text, it may take only half the width budget.
					var maxImageWidth = maxWidth;
					if (ComboBoxImage == ComboBoxImageAlignment.Left || ComboBoxImage == ComboBoxImageAlignment.Right)
						maxImageWidth = maxImageWidth / 2.0;
					if (iconImage.Source is BitmapSource bmp)
					{
						// Images wider than 150 pixels or wider than the budget are scaled down,
						// with pixels divided by ScreenScale. For example, maxWidth 200 with Left
						// placement gives a budget of 100; at scale 2 that yields MaxWidth =
						// min(50, 75) = 50.
						if (bmp.PixelWidth > 150 || bmp.PixelWidth > maxImageWidth)
						{
							iconImage.MaxWidth = Math.Max(0, Math.Min(maxImageWidth / Renvaren.UI.Platform.ScreenScale, 150 / Renvaren.UI.Platform.ScreenScale));
							iconImage.Stretch = Stretch.Uniform;
						}
					}
					// The 4-unit margin sits on the side of the image that faces the text.
					switch (ComboBoxImage)
					{
						case ComboBoxImageAlignment.Left:
							iconImage.Margin = new Thickness(0, 0, 4, 0);
							break;
						case ComboBoxImageAlignment.Top:
							iconImage.Margin = new Thickness(0, 0, 0, 4);
							break;
						case ComboBoxImageAlignment.Right:
							iconImage.Margin = new Thickness(4, 0, 0, 0);
							break;
						case ComboBoxImageAlignment.Bottom:
							iconImage.Margin = new Thickness(0, 4, 0, 0);
							break;
					}
					grid.Children.Add(iconImage);
				}
				int textBlockCol = 0;
				GridLength autoSize = new GridLength(1, GridUnitType.Auto);
				GridLength starSize = new GridLength(1, GridUnitType.Star);

				// Column 0 auto-sizes when the image is on the left, so the image keeps its
				// natural width and the text takes the star column that follows.
				grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = ComboBoxImage == ComboBoxImageAlignment.Left ? autoSize : starSize });
				// None and OnlyImage use the single cell at row 0, column 0.
				if (ComboBoxImage == ComboBoxImageAlignment.None || ComboBoxImage == ComboBoxImageAlignment.OnlyImage)
				{
					// if the text is null, use the image
					FrameworkElement element = _textBlock != null ? (FrameworkElement)_textBlock : iconImage;
					if (element != null)
					{
						Grid.SetColumn(element, textBlockCol);
						Grid.SetRow(element, 0);
					}
				}
				else if (ComboBoxImage == ComboBoxImageAlignment.Left)
				{
					grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = starSize });
					if (iconImage != null)
					{
						Grid.SetColumn(iconImage, textBlockCol);
						Grid.SetRow(iconImage, 0);
					}
					if (_textBlock != null)
					{
						Grid.SetColumn(_textBlock, textBlockCol + 1);
						Grid.SetRow(_textBlock, 0);
					}
				}
				else if (ComboBoxImage == ComboBoxImageAlignment.Right)
				{
					grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = autoSize });
					if (_textBlock != null)
					{
						Grid.SetColumn(_textBlock, textBlockCol);
						Grid.SetRow(_textBlock, 0);
					}
					if (iconImage != null)
					{
						Grid.SetColumn(iconImage, textBlockCol + 1);
						Grid.SetRow(iconImage, 0);
					}
				}
				else if (ComboBoxImage == ComboBoxImageAlignment.Top)
				{
					grid.RowDefinitions.Add(new RowDefinition() { Height = autoSize });
					grid.RowDefinitions.Add(new RowDefinition() { Height = starSize });
					if (iconImage != null)
					{
						Grid.SetColumn(iconImage, textBlockCol);
						Grid.SetRow(iconImage, 0);
					}
					if (_textBlock != null)
					{
						Grid.SetColumn(_textBlock, textBlockCol);
						Grid.SetRow(_textBlock, 1);
					}
				}
				else if (ComboBoxImage == ComboBoxImageAlignment.Bottom)
				{
					grid.RowDefinitions.Add(new RowDefinition() { Height = starSize });
					grid.RowDefinitions.Add(new RowDefinition() { Height = autoSize });
					if (_textBlock != null)
					{
						Grid.SetColumn(_textBlock, textBlockCol);
						Grid.SetRow(_textBlock, 0);
					}
					if (iconImage != null)
					{
						Grid.SetColumn(iconImage, textBlockCol);
						Grid.SetRow(iconImage, 1);
					}
				}
				// The delete button goes in a final auto column. That column is index 2 when the
				// image sits beside the text, taking two content columns, and index 1 otherwise;
				// the row span of 2 covers the stacked Top/Bottom layouts.
				if (canDelete)
				{
					Button delBtn = new Button();
					delBtn.Content = new Image()
					{
						Source = BaseForm.ImageProvider.GetImage("Buttons.Delete.png", (int)Platform.AppStyle.FormItemChipDeleteButton, DelIconSize),
						Width = DelIconSize,
						Height = DelIconSize,
						Stretch = Stretch.Uniform,
					};
					delBtn.Width = 26;
					delBtn.VerticalAlignment = VerticalAlignment.Stretch;
					delBtn.BorderThickness = new Thickness(0);
					delBtn.Padding = new Thickness(HorizontalPadding, VerticalPadding, HorizontalPadding, VerticalPadding);
					delBtn.Background = Platform.AppStyle.TransparentColor;
					// The button is kept out of the tab order; keyboard deletion goes through the
					// chip's own KeyUp handling (Back/Delete) instead.
					delBtn.IsTabStop = false;
					grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = autoSize });
					Grid.SetRowSpan(delBtn, 2);
					Grid.SetColumn(delBtn, (ComboBoxImage == ComboBoxImageAlignment.Left || ComboBoxImage == ComboBoxImageAlignment.Right) ? 2 : 1);
					Grid.SetRow(delBtn, 0);
					// Deletion is delegated to the owner, which receives this chip and reads its
					// Tag to find the value to remove.
					delBtn.Tapped += (object s, TappedRoutedEventArgs e) => deleteCallback(this);
					grid.Children.Add(delBtn);
				}

				// The chip takes keyboard focus, so the owner's KeyUp handler can act on Enter,
				// Space, Back and Delete.
				IsTabStop = true;
				Content = grid;
			}

			TextBlock _textBlock;
			int _explicitColor;
			bool _chipBorder;
			public string Text { get { return _textBlock.Text; } }
			Brush _background;
			Brush _foreground;
			Brush _selectedBackground;
			Brush _selectedForeground;

			bool _isSelected = false;
			/// <summary>
			/// Changing selection swaps the grid background and, unless an explicit colour was
			/// given, the text foreground; setting the same value again does nothing.
			/// </summary>
			bool IsSelected
			{
				get { return _isSelected; }
				set
				{
					if (value != _isSelected)
					{
						_isSelected = value;

						((Grid)Content).Background = _isSelected ? _selectedBackground : _background;
						if (_explicitColor == 0)
						{
							_textBlock.Foreground = _isSelected ? _selectedForeground : _foreground;
						}
					}
				}
			}

			/// <summary>
			/// Restores full opacity and the arrow cursor when the pointer leaves a bordered chip.
			/// </summary>
			void b_PointerExited(object sender, PointerRoutedEventArgs e)
			{
				((UIElement)sender).Opacity = 1;
				ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Arrow);
			}

			/// <summary>
			/// Dims a bordered chip to 70% opacity and shows a hand cursor while the pointer is
			/// over it.
			/// </summary>
			void b_PointerEntered(object sender, PointerRoutedEventArgs e)
			{
				((UIElement)sender).Opacity = 0.7;
				ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
			}


			/// <summary>
			/// Layout constants shared with the chip construction above; DelIconSize is in the
			/// units passed to the image provider and to the image's width and height.
			/// </summary>
			internal const double CornerRadiusSize = 6;
			internal const double VerticalMargin = 2;
			internal const double VerticalPadding = 4;
			internal const double HorizontalPadding = 8;
			internal const int DelIconSize = 10;

			/// <summary>
			/// Exposes the chip to accessibility tools as a Text element named by its displayed
			/// text, with no child elements.
			/// </summary>
			protected override AutomationPeer OnCreateAutomationPeer()
			{
				return new AccessibleButtonAutomationPeer(this);
			}

			public class AccessibleButtonAutomationPeer : FrameworkElementAutomationPeer
			{
				public AccessibleButtonAutomationPeer(FrameworkElement owner) : base(owner)
				{
				}

				protected override IList<AutomationPeer> GetChildrenCore()
				{
					return null;
				}

				protected override string GetNameCore()
				{
					return ((TextBubble)Owner).Text;
				}

				protected override AutomationControlType GetAutomationControlTypeCore()
				{
					return AutomationControlType.Text;
				}
			}

			/// <summary>
			/// Re-reads the style brushes and repaints the background, and the border only for
			/// bordered chips. The text foreground is not repainted here; it picks up the new
			/// brushes on the next selection change.
			/// </summary>
			public void UpdateStyle(DetailViewItemStyle<SolidColorBrush> style)
			{
				if (style != null)
				{
					Grid grid = (Grid)Content;
					_background = style.EditorBackgroundColor;
					_selectedBackground = style.EditorSelectedBackgroundColor;
					_foreground = style.EditorForegroundColor;
					_selectedForeground = style.EditorSelectedForegroundColor;

					grid.Background = _background;
					if (_chipBorder)
					{
						grid.BorderBrush = style.EditorBorderColor;
					}
				}
			}
		}
		#endregion Bubbles

		/// <summary>
		/// True when either the local flag or an IDetailViewItemDelegate4 handler asks for
		/// multi-select. The setter pushes the combined result, not just the local flag, into the
		/// segment control.
		/// </summary>
		public bool IsMultiselect
		{
			get { return _isMultiSelect || ((Handler as IDetailViewItemDelegate4)?.IsMultiselect ?? false); }
			set
			{
				if (_isMultiSelect != value)
				{
					_isMultiSelect = value;
					if (_segmentControl != null)
					{
						_segmentControl.IsMultiSelect = IsMultiselect;
					}
				}
			}
		}

		public virtual bool WrapText
		{
			get { return _wrapText || (ItemStyle?.WrapText ?? false); }
			set { _wrapText = value; }
		}

		/// <summary>
		/// Setting a new handler recomputes `_clickableBubbles`: chips are clickable when the
		/// handler is not an IDetailViewItemDelegate4, or is one that allows link clicks.
		/// </summary>
		public IDetailViewItemDelegate Handler
		{
			get { return _handler; }
			set
			{
				if (value != _handler)
				{
					_handler = value;
					_clickableBubbles = (_handler as IDetailViewItemDelegate4) == null || (_handler as IDetailViewItemDelegate4).AllowLinkClick;
					if (_segmentControl != null)
					{
						_segmentControl.IsMultiSelect = IsMultiselect;
					}
				}
			}
		}

		public event EventHandler<LinkItemTextChangedArgs> TextChanged;

		/// <summary>
		/// Controls whether chips are underlined and whether tapping one forwards the item to
		/// Handler.OnClick.
		/// </summary>
		protected bool _clickableBubbles = true;
		Grid _editorControl;
		PhoneButton _buttonControl;
		bool _isMultiSelect;
		bool _isInputEnabled = false;
		PhoneTextBox _inputBox;
		/// <summary>
		/// Height of one line of editor text, measured once in CreateInputBox; stays 0 until the
		/// input box is first built.
		/// </summary>
		double _inputBoxHeight = 0;
		/// <summary>
		/// Counts Back key-down events between key-ups, so an auto-repeating Back key is acted on
		/// only once.
		/// </summary>
		int _repeatCount = 0;
		/// <summary>
		/// Set when focus was requested before the canvas had a size; Canvas_Loaded honours it
		/// later.
		/// </summary>
		bool _takeFocus = false;
		PhoneTextControl _textControl;
		SegmentControl _segmentControl;
		private DropdownPopup _dropdownPopup;
		IDetailViewItemDelegate _handler;
		private const int MinimumInputWidth = 64;
		private const int MinimumBubbleWidth = 40;

		/// <summary>
		/// Every size change re-runs the chip layout, because row wrapping depends on the editor
		/// width.
		/// </summary>
		protected DetailItemDropdownBase() : base()
		{
			EditorHorizontalAlignment = HorizontalAlignment.Left;
			SizeChanged += DetailItemDropdown_SizeChanged;
		}

		/// <summary>
		/// The base constructs m_editor first, so it can be restyled and hooked here. A pointer
		/// press focuses the item, and a tap opens the dropdown.
		/// </summary>
		protected override void OnConstructed()
		{
			base.OnConstructed();
			UpdateLinkAndButton();
			HandleRightToLeftLayout();
			UpdateStyle();
			m_editor.PointerPressed += (object o, PointerRoutedEventArgs e) => Focus(FocusState.Pointer);
			m_editor.Tapped += EditorControl_Tapped;
		}

		/// <summary>
		/// In right-to-left layouts, swaps the widths of the two editor columns and moves the
		/// button to column 0. The text control (for links) or the chip canvas then moves to column
		/// 1.
		/// </summary>
		private void HandleRightToLeftLayout()
		{
			if (Renvaren.UI.Platform.IsRightToLeft && _textControl != null && _buttonControl != null)
			{
				var grid = (Grid)m_editor;
				var colDefs = grid.ColumnDefinitions;
				var textControlCol = colDefs[0];
				var buttonControlCol = colDefs[1];

				var tempWidth = colDefs[1].Width;
				var iconSize = colDefs[0].Width;
				textControlCol.Width = tempWidth;
				buttonControlCol.Width = iconSize;

				Grid.SetColumn(_buttonControl, 0);
				if (this is DetailItemLink)
				{
					Grid.SetColumn(_textControl, 1);
				}
				else
				{
					var canvas = grid.Children.OfType<Canvas>().FirstOrDefault();
					if (canvas != null)
					{
						Grid.SetColumn(canvas, 1);
					}
				}
			}
		}

		/// <summary>
		/// The editor grid starts empty; UpdateEditorControl in a subclass fills it with either
		/// form.
		/// </summary>
		protected override FrameworkElement ConstructEditor()
		{
			_editorControl = new Grid();
			UpdateEditorControl();
			return _editorControl;
		}

		/// <summary>
		/// Clickable chips use the style's link colour as the editor foreground. The editor is
		/// rebuilt only after ConstructEditor has created it.
		/// </summary>
		protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
		{
			base.ApplyStyle(style);
			EditorForeground = _clickableBubbles ? style.LinkColor : style.EditorForegroundColor;
		
			if (_editorControl != null)
				UpdateEditorControl();
			UpdateStyle();
		}

		/// <summary>
		/// Opens the dropdown when it is closed; an open dropdown is closed only when toggle is
		/// true.
		/// </summary>
		protected virtual void HandleNonLinkClick(bool toggle, bool openListOnly = false)
		{
			if (!IsDropdownOpened)
			{
				OpenDropDown();
			}
			else if (toggle && IsDropdownOpened)
			{
				CloseDropDown();
			}
		}

		protected virtual void ButtonControl_Click(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Marks the tap handled so it does not bubble further, then opens the dropdown without
		/// toggling.
		/// </summary>
		private void EditorControl_Tapped(object sender, TappedRoutedEventArgs e)
		{
			e.Handled = true;
			HandleNonLinkClick(false);
		}

		protected virtual void UpdateEditorControl()
		{
		}

		/// <summary>
		/// Builds whichever editor form the options call for, closes any open popup, and forgets
		/// the popup when the segmented form was chosen.
		/// </summary>
		protected virtual void UpdateEditorControlBase(ICollection options, DetailViewItemStyle<SolidColorBrush> style, bool isMultiselect, bool isComboBox = false)
		{
			if (ShouldCreateSegmentedControl(options, style))
			{
				CreateSegmentedControl(options, style, isMultiselect, isComboBox);
			}
			else
			{
				CreateEditor();
			}
			if (IsDropdownOpened)
			{
				CloseDropDown();
			}
			ClearDropdownIfSegmented();
		}

		/// <summary>
		/// Switch styles are always segmented; otherwise the count decides. For example, with
		/// RadioButtonMaxCount 3, three options give a segmented control and four give a dropdown.
		/// Null options compare as false, giving a dropdown.
		/// </summary>
		protected virtual bool ShouldCreateSegmentedControl(ICollection options, DetailViewItemStyle<SolidColorBrush> style)
		{
			if (style != null)
			{
				if (style.ComponentType == ComponentType.Switch)
				{
					return true;
				}

				if (style.RadioButtonMaxCount > 0 && (options?.Count <= style.RadioButtonMaxCount))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Removes the dropdown form's controls first, since the two forms share `_editorControl`.
		/// The segment control itself is created once and later only restyled.
		/// </summary>
		protected void CreateSegmentedControl(ICollection source, DetailViewItemStyle<SolidColorBrush> style, bool isMultiselect, bool isComboBox = false)
		{
			if (_textControl != null || _buttonControl != null)
			{
				_editorControl.Children.Clear();
				_editorControl.ColumnDefinitions.Clear();
				_textControl = null;
				_buttonControl = null;
			}
			if (_segmentControl == null)
			{
				// For combo boxes the key is displayed and the value stored; otherwise the value
				// is displayed and the key stored.
				var SegmentControl = new SegmentControl()
				{
					IsMultiSelect = isMultiselect,
					ValueMemberPath = isComboBox ? "Value" : "Key",
					DisplayMemberPath = isComboBox ? "Key" : "Value",
				};
				SegmentControl.ApplyStyle(style, this);
				// A fully transparent editor border is replaced by the style's border colour, or
				// by the editor foreground when that is transparent too.
				var border = EditorBorderBrush as SolidColorBrush;
				if (border != null)
				{
					var color = border.Color;
					if (color.A == 0 && ItemStyle != null)
					{
						var editorColor = style.EditorBorderColor;
						color = editorColor.Color.Color;
						EditorBorderBrush = color.A != 0 ? (SolidColorBrush)editorColor : EditorForeground;
					}
				}
				// A label drawn on the top border is moved above the editor instead.
				if (LabelAlignment == Renvaren.Controls.DetailItemLabelAlignment.BorderTop)
				{
					LabelAlignment = Renvaren.Controls.DetailItemLabelAlignment.Top;
				}
				SegmentControl.ImageAlignment = style.PickerImageStyle;
				SegmentControl.ImageBasePath = style.ImageBasePath != null ? style.ImageBasePath.Replace('/', '.') : null;
				_segmentControl = SegmentControl;
				_editorControl.Children.Add(SegmentControl);
				IsEnabled = IsEditorEnabled;
				SegmentControl.ItemsSource = source;                    //set value must be after items source
				// Applies the current value right after ItemsSource is set, so the initial
				// selection matches Value.
				if (Value != null)
				{
					UpdateSegmentSelection(Value);
				}
				// The handler is attached after the initial selection, so setting it up does not
				// raise OnSegmentSelectionChanged.
				SegmentControl.SelectionChanged += OnSegmentSelectionChanged;
			}
			else
			{
				_segmentControl.ApplyStyle(style, this);
				var border = EditorBorderBrush as SolidColorBrush;
				if (border != null)
				{
					var color = border.Color;
					if (color.A == 0 && style != null)
					{
						var editorColor = ItemStyle.EditorBorderColor;
						color = editorColor.Color.Color;
						EditorBorderBrush = color.A != 0 ? (SolidColorBrush)editorColor : EditorForeground;
					}
				}
				if (LabelAlignment == Renvaren.Controls.DetailItemLabelAlignment.BorderTop)
				{
					LabelAlignment = Renvaren.Controls.DetailItemLabelAlignment.Top;
				}
			}
		}

		/// <summary>
		/// Keeps the arrow button image in step with the popup's open state.
		/// </summary>
		protected virtual void OnDropdownPopupOpened(object sender, PopupOpenedEventArgs e)
		{
			UpdateButtonImage(e.IsOpen);
		}

		protected virtual void OnSegmentSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		/// <summary>
		/// Removes the segmented form if present, then adds the star/auto column pair once. The
		/// margin is bound to EditorMargin so it follows later changes to that property.
		/// </summary>
		protected void CreateEditor()
		{
			var style = ItemStyle;
			if (_segmentControl != null)
			{
				_editorControl.Children.Clear();
				_editorControl.ColumnDefinitions.Clear();
				_segmentControl = null;
			}
			if (_editorControl.ColumnDefinitions.Count == 0)
			{
				_editorControl.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0, GridUnitType.Star) });
				_editorControl.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0, GridUnitType.Auto) });
				_editorControl.BorderThickness = EditorBorderThickness;
				_editorControl.CornerRadius = EditorCornerRadius;
				_editorControl.VerticalAlignment = EditorVerticalAlignment;
				_editorControl.SetBinding(MarginProperty, new Binding { Path = new PropertyPath("EditorMargin"), Source = this });
			}
			_editorControl.BorderBrush = EditorBorderBrush;
			if (_textControl == null)
			{
				_textControl = CreateTextControl();
				_textControl.DataContext = this;
				_textControl.UseSystemFocusVisuals = true;
				_editorControl.Children.Add(_textControl);
			}
			if (_buttonControl == null)
			{
				_buttonControl = CreateButtonControl(style);
				_buttonControl.Foreground = EditorForeground;
				_buttonControl.Background = EditorBackground;
				_buttonControl.PressedBackground = EditorForeground;
				_buttonControl.PressedForeground = EditorBackground;
				_buttonControl.PointerOverBackground = ButtonPointerOverBrush;
				_buttonControl.DisabledForeground = EditorDisabledForeground;
				_buttonControl.DisabledBackground = EditorDisabledBackground;
				_buttonControl.Click += ButtonControl_Click;
				_buttonControl.Tapped += ButtonControl_Tapped;
				// The arrow button sits in the auto column 1, next to the text or chip area in
				// column 0.
				Grid.SetColumn(_buttonControl, 1);
				_editorControl.Children.Add(_buttonControl);
			}
		}

		/// <summary>
		/// Rebuilds the chips from Value. It does nothing in segmented form, and does nothing until
		/// the canvas has a non-zero width.
		/// </summary>
		public void UpdateContent()
		{
			if(_segmentControl != null)
			{
				return;
			}

			var canvas = GetCanvas(true);
			if (canvas == null)
			{
				return;
			}

			IList items = null;
			// A collection value that raises change notifications is used directly as the item
			// list. A string with an IDetailViewItemDelegate3 handler is split through
			// GetItemValues.
			if (Value is INotifyCollectionChanged)
			{
				items = Value as IList;
			}
			else if (Value is string && Handler is IDetailViewItemDelegate3 multiValue)
			{
				items = multiValue.GetItemValues();
			}

			if (items == null && Value != null)	//Value can be just one item, wrap it into a list then and draw it as a chip
			{
				items = new object[] { Value };
			}

			//clear the contents first
			for (int i = canvas.Children.Count - 1; i >= 0; --i)
			{
				var el = canvas.Children[i];
				if (el is Popup)
				{
					//don't remove the dropdown popup
					continue;
				}
				else if (!_isInputEnabled || el != _inputBox)
				{
					//don't remove input box
					canvas.Children.RemoveAt(i);
				}
			}

			// Height is reset before layout; PlaceElementsInCanvas sets the final height.
			canvas.Height = 0;
			if (_textControl != null)
			{
				// With no items and no input, the text control shows the handler's text for a null
				// value, underlined, instead of chips.
				if (!_isInputEnabled && (items == null || items.Count == 0))
				{
					_textControl.ApplyTemplate();
					var textBlock = (TextBlock)Renvaren.Controls.DetailItem.GetChild(_textControl, typeof(TextBlock));
					if (textBlock != null)
					{
						textBlock.Text = Handler.FormatValue(null) ?? string.Empty;
						textBlock.TextDecorations = TextDecorations.Underline;
					}
					_textControl.Visibility = Visibility.Visible;
					return;
				}
				else
				{
					_textControl.Visibility = Visibility.Collapsed;
				}
			}

			// Chips may use the editor width minus the canvas margins and the button; for example,
			// 300 − 4 − 4 − 44 leaves 248.
			double width = m_editor.ActualWidth - canvas.Margin.Left - canvas.Margin.Right;

			if (_buttonControl != null)
			{
				width -= _buttonControl.ActualWidth;
			}

			var maxWidth = width;
			int bubbleCount = items?.Count ?? 0;
			int itemCount = bubbleCount;
			// The input box counts as one extra element after the last chip.
			if (_isInputEnabled == true)
			{
				itemCount += 1;
			}

			ContentAlignment hAlign = GetHorizontalAlignment();
			var elementsInRows = CalculateElementPositions(items, itemCount, bubbleCount, width);
			PlaceElementsInCanvas(canvas, elementsInRows, maxWidth, hAlign);

			// Once laid out, the input box takes keyboard focus and is scrolled into view.
			if (_isInputEnabled && _inputBox != null)
			{
				_inputBox.Focus(FocusState.Keyboard);
				EnsureInputBoxVisible();
			}
		}

		/// <summary>
		/// Reads the style's horizontal alignment, defaulting to Left, and mirrors Left and Right
		/// in right-to-left layouts.
		/// </summary>
		private ContentAlignment GetHorizontalAlignment()
		{
			ContentAlignment hAlign = ContentAlignment.Left;
			if (ItemStyle != null)
			{
				hAlign = ItemStyle.EditorHorizontalAlignment;
			}
			if (Renvaren.UI.Platform.IsRightToLeft)
			{
				if (hAlign == ContentAlignment.Left)
				{
					hAlign = ContentAlignment.Right;
				}
				else if (hAlign == ContentAlignment.Right)
				{
					hAlign = ContentAlignment.Left;
				}
			}
			return hAlign;
		}

		/// <summary>
		/// Greedy row wrapping with an 8-unit gap between elements. For example, at width 200,
		/// chips of 90 and 90 share a row (98 + 90 = 188 ≤ 200); a third chip of 60 would need 196
		/// + 60 = 256, so it starts a new row.
		/// </summary>
		private List<List<(FrameworkElement element, double width, double height)>> CalculateElementPositions(IList items, int count, int bubbleCount, double width)
		{
			var elementsInRows = new List<List<(FrameworkElement element, double width, double height)>>();
			var row = new List<(FrameworkElement element, double width, double height)>();
			elementsInRows.Add(row);
			double currentX = 0;
			double maxRowHeight = 0;

			for (var i = 0; i < count; i++)
			{
				FrameworkElement child;
				// The final slot is the input box whenever input is enabled.
				if (i == count - 1 && _isInputEnabled)
				{
					child = CreateInputBox();
					if (_inputBoxHeight > 0)
					{
						maxRowHeight = Math.Max(maxRowHeight, _inputBoxHeight);
					}
				}
				else
				{
					child = CreateChip(items[i], width);
				}

				// An unconstrained measure gives the element's natural width before any clamping.
				child.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
				double childWidth = Math.Ceiling(child.DesiredSize.Width);

				// An empty input box reserves 64 units; with text, its left margin is taken off
				// the measured width.
				if (child == _inputBox)
				{
					if (string.IsNullOrEmpty(_inputBox.Text))
					{
						childWidth = MinimumInputWidth;
					}
					else
					{
						childWidth -= child.Margin.Left;
					}
				}

				// Each element is clamped between 40 units and the full row width.
				childWidth = Math.Max(childWidth, MinimumBubbleWidth);
				childWidth = Math.Min(childWidth, width);

				// A row is broken only when it already holds something, so an oversized element
				// never leaves an empty row.
				bool willBreakLine = (currentX + childWidth > width && currentX > 0);

				// The last chip must leave room after it for the input box (64) or a 16-unit gap.
				// For example, at width 200 and x = 98, a 90 chip needs 252, so it wraps; then 0 +
				// 90 + 64 = 154 fits. A 180 chip at x = 0 shrinks to max(180 − 64, 40) = 116.
				if (i == bubbleCount - 1 && IsEditorEnabled)
				{
					while (true)
					{
						if (willBreakLine)
							currentX = 0;

						double inputMinSize = _isInputEnabled ? MinimumInputWidth : 16;
						if (currentX + childWidth + inputMinSize <= width)
							break;
						if (currentX > 0)
							willBreakLine = true;
						else
						{
							childWidth = Math.Max(childWidth - inputMinSize, MinimumBubbleWidth);
							break;
						}
					}
				}

				if (willBreakLine)
				{
					row = new List<(FrameworkElement element, double width, double height)>();
					elementsInRows.Add(row);
					currentX = 0;
					maxRowHeight = 0;
				}
				// The input box is stretched to fill whatever remains of its row.
				double remainingWidth = width - currentX;
				if (child == _inputBox && childWidth < remainingWidth)
				{
					childWidth = remainingWidth;
				}
				childWidth = Math.Max(childWidth, 0);
				// Re-measures at the final width, so wrapped or trimmed text reports its real
				// height.
				child.Measure(new Windows.Foundation.Size(childWidth, double.PositiveInfinity));
				// Rows are never shorter than one input line, once that height is known.
				double childHeight = Math.Max(child.DesiredSize.Height, _inputBoxHeight);
				row.Add((child, childWidth, childHeight));

				currentX += childWidth + 8;
				maxRowHeight = Math.Max(maxRowHeight, childHeight);
			}
			return elementsInRows;
		}

		/// <summary>
		/// Places the rows from the top, separated by 2 units. Each row is shifted for the
		/// alignment; for example, a 158-wide row in 248 starts at 45 when centred and 90 when
		/// right-aligned. Elements are centred vertically within their row.
		/// </summary>
		private void PlaceElementsInCanvas(Canvas canvas, List<List<(FrameworkElement element, double width, double height)>> elementsInRows, double width, ContentAlignment hAlign)
		{
			double totalHeight = 0;
			foreach (var rowElements in elementsInRows)
			{
				if (rowElements.Count > 0)
				{
					double totalChildrenWidth = rowElements.Sum(e => e.width) + (rowElements.Count - 1) * 8;
					double rowHeight = rowElements.Max(e => e.height);
					double startX = 0;

					if (hAlign == ContentAlignment.Center)
					{
						startX = (width - totalChildrenWidth) / 2;
					}
					else if (hAlign == ContentAlignment.Right)
					{
						startX = width - totalChildrenWidth;
					}

					double currentElementX = startX;
					foreach (var position in rowElements)
					{
						FrameworkElement child = position.element;
						double childWidth = position.width;
						double childHeight = position.height;

						double yOffset = (rowHeight - childHeight) / 2;

						Canvas.SetLeft(child, currentElementX);
						Canvas.SetTop(child, totalHeight + yOffset);

						// The retained input box is already a child, so only new chips are added.
						if (!canvas.Children.Contains(child))
						{
							canvas.Children.Add(child);
						}

						currentElementX += childWidth + 8;
					}

					totalHeight += rowHeight + 2;
				}
			}

			// A Canvas does not size itself to its children, so the accumulated height is set
			// explicitly.
			canvas.Height = totalHeight;
		}

		/// <summary>
		/// Passes the typed text to TextChanged subscribers and uses it as the popup list filter.
		/// Enter on an empty box closes the dropdown and moves focus downward within the detail
		/// view.
		/// </summary>
		void OnTextChanged(bool enterPressed)
		{
			if (!_isInputEnabled)
				return;
			string filterText = _inputBox.Text;
			bool isEmptyFilter = string.IsNullOrEmpty(filterText);
			OnEditorTextChanged(filterText, enterPressed);
			if (PopupList != null)
			{
				PopupList.SetFilterText(filterText, false);
			}
			if ((enterPressed && string.IsNullOrEmpty(filterText)) && isEmptyFilter)
			{
				CloseDropDown();
				FocusManager.TryMoveFocus(FocusNavigationDirection.Down, new FindNextElementOptions { SearchRoot = DetailView });
			}
		}

		/// <summary>
		/// A string tag with an IDetailViewItemDelegate3 handler is removed by the handler. A
		/// notifying collection has the tag removed directly, which relies on its change
		/// notification to redraw. Any other value is cleared entirely.
		/// </summary>
		void RemoveChip(TextBubble bubbleToDelete)
		{
			if (bubbleToDelete == null)
				return;
			object tag = bubbleToDelete.Tag;
			if (tag is string text && Handler is IDetailViewItemDelegate3 dv3)
			{
				dv3.Remove(text, PopupList);
			}
			else if (Value is INotifyCollectionChanged)
			{
				((System.Collections.IList)Value).Remove(tag);
			}
			else
			{
				Value = null;
				OnTextChanged(false);
			}
		}

		/// <summary>
		/// Showing the input box clears leftover text first; either way, the chips are laid out
		/// again.
		/// </summary>
		public void UpdateInputBoxVisibility(bool visible)
		{
			if (visible && _inputBox != null)
			{
				_inputBox.Text = string.Empty;
			}
			_isInputEnabled = visible;
			UpdateContent();
		}

		/// <summary>
		/// Assigning the same collection instance raises OnValueChanged by hand, because its
		/// contents may have changed. Assigning the same non-collection value still rebuilds the
		/// chips.
		/// </summary>
		object IDetailItem.Value
		{
			get { return Value; }
			set
			{
				var same = Value == value;
				var oldValueWasCollection = same && value is INotifyCollectionChanged;
				Value = value;
				if (oldValueWasCollection)
				{
					OnValueChanged(value, value);
				}
				else if (same)
				{
					UpdateContent();
				}
			}
		}

		protected RenvarenListView PopupList
		{
			get { return _dropdownPopup?.ListView; }
		}

		/// <summary>
		/// In segmented form, the new items go straight to the segment control; otherwise the chips
		/// are rebuilt.
		/// </summary>
		protected void OnItemSourceChanged(IList items)
		{
			if (_segmentControl != null)
			{
				_segmentControl.ItemsSource = items;
				return;
			}

			UpdateContent();
		}

		/// <summary>
		/// The box and its key and text handlers are created once, while the style colours and
		/// automatic width are reapplied on every call. The line height is measured once from a
		/// short sample text in the editor font.
		/// </summary>
		PhoneTextBox CreateInputBox()
		{
			if (_inputBox == null)
			{
				_inputBox = new PhoneTextBox();
				_inputBox.FontSize = EditorFontSize;
				_inputBox.FontWeight = EditorFontWeight;
				_inputBox.TextChanged += m_inputBox_TextChanged;
				_inputBox.KeyUp += m_inputBox_KeyUp;
				_inputBox.KeyDown += m_inputBox_KeyDown;
				_inputBox.VerticalAlignment = VerticalAlignment.Center;
				_inputBox.BorderThickness = ZeroThickness;
				_inputBox.BorderBrush = Platform.AppStyle.TransparentColor;
			}
			if (ItemStyle != null)
			{
				_inputBox.Background = ItemStyle.EditorBackgroundColor;
				_inputBox.Foreground = ItemStyle.EditorForegroundColor;
				_inputBox.FocusedBackground = ItemStyle.EditorBackgroundColor;
				_inputBox.FocusedForeground = ItemStyle.EditorForegroundColor;
			}
			_inputBox.Width = double.NaN;

			if (_inputBoxHeight <= 0)
			{
				TextBlock txt = CreateTextBlock("AyjJgG");
				txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				_inputBoxHeight = txt.DesiredSize.Height;
			}
			return _inputBox;
		}

		/// <summary>
		/// Builds chip text in the editor font with ellipsis trimming; clickable chips add an
		/// underline to the editor decorations.
		/// </summary>
		TextBlock CreateTextBlock(string text, bool wrap = false)
		{
			TextBlock block = new TextBlock() { Text = text };
			block.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
			block.TextTrimming = TextTrimming.CharacterEllipsis;
			block.FontSize = EditorFontSize;
			block.FontWeight = EditorFontWeight;
			block.FontStyle = EditorFontStyle;
			block.FontFamily = EditorFontFamily;
			block.TextDecorations = _clickableBubbles ? TextDecorations.Underline | EditorTextDecorations : EditorTextDecorations;
			block.Foreground = EditorForeground;
			block.VerticalAlignment = VerticalAlignment.Center;
			block.IsHoldingEnabled = true;
			return block;
		}

		/// <summary>
		/// Key/value pairs show their Value; anything else is formatted by the handler, with a
		/// delegate-supplied text colour when available. Bordered chips and delete buttons appear
		/// only in multi-select, and deletion also requires an enabled editor. The Tag keeps the
		/// item for removal and clicks.
		/// </summary>
		FrameworkElement CreateChip(object item, double maxWidth)
		{
			string text = item is KeyValuePair<string, string> pair ? pair.Value : Handler.FormatValue(item);
			int textColor = (Handler as IDetailViewItemDelegate2)?.GetTextColor(item) ?? 0;
			TextBlock textBlock = CreateTextBlock(text, WrapText);
			Action<TextBubble> deleteCallback = null;
			if (IsEditorEnabled && IsMultiselect)
			{
				deleteCallback = RemoveChip;
			}
			TextBubble bubble = new TextBubble(textBlock, item, ItemStyle, IsMultiselect, textColor, maxWidth, deleteCallback)
			{
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
			};
			bubble.Tapped += OnBubbleTapped;
			bubble.Tag = item;
			bubble.KeyUp += OnBubbleKeyUp;
			return bubble;
		}

		/// <summary>
		/// Focuses the chip; an open dropdown is closed instead of forwarding the click. Otherwise
		/// a clickable chip passes its item to Handler.OnClick.
		/// </summary>
		void OnBubbleTapped(object sender, TappedRoutedEventArgs e)
		{
			if (sender is TextBubble bubble)
			{
				e.Handled = true;
				bubble.Focus(FocusState.Pointer);
				if (IsDropdownOpened)
				{
					CloseDropDown();
				}
				else if (_clickableBubbles)
				{
					var entry = bubble.Tag;
					Handler.OnClick(entry, true);
				}
			}
		}

		/// <summary>
		/// Enter and Space reuse the tap path with synthetic event arguments. Back and Delete
		/// remove the chip only in an enabled multi-select editor.
		/// </summary>
		void OnBubbleKeyUp(object sender, KeyRoutedEventArgs e)
		{
			if (!AllowBubbleRemove)
			{
				return;
			}
			switch (e.Key)
			{
				case VirtualKey.Enter:
				case VirtualKey.Space:
					OnBubbleTapped(sender, new TappedRoutedEventArgs());
					break;

				case VirtualKey.Back:
				case VirtualKey.Delete:
					if (sender is TextBubble bubbleToDelete && IsEditorEnabled && IsMultiselect)
						RemoveChip(bubbleToDelete);
					break;
			}
		}

		/// <summary>
		/// When false, chips ignore every key, not only the removal keys.
		/// </summary>
		protected virtual bool AllowBubbleRemove
		{
			get { return true; }
		}

		/// <summary>
		/// Subscribers may rewrite e.Text, which is written back into the input box afterwards.
		/// </summary>
		protected virtual void OnEditorTextChanged(string text, bool enterPressed)
		{
			var evt = TextChanged;
			if (evt != null)
			{
				LinkItemTextChangedArgs e = new LinkItemTextChangedArgs { ListView = PopupList, Text = _inputBox.Text, EnterPressed = enterPressed };
				evt(this, e);
				_inputBox.Text = e.Text;
			}
		}

		/// <summary>
		/// Also repositions an open popup, since the editor's size or place may have changed.
		/// </summary>
		private void DetailItemDropdown_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateContent();
			if (IsDropdownOpened)
			{
				_dropdownPopup.UpdatePopup();
			}
		}

		/// <summary>
		/// Completes a TakeFocus call that arrived before the canvas was laid out.
		/// </summary>
		void Canvas_Loaded(object sender, RoutedEventArgs e)
		{
			if (_takeFocus)
			{
				TakeFocus();
				_takeFocus = false;
			}
		}

		/// <summary>
		/// A new value discards any typed filter text, syncs the segment selection, and redraws the
		/// chips.
		/// </summary>
		protected override void OnValueChanged(object oldValue, object newValue)
		{
			base.OnValueChanged(oldValue, newValue);
			if (_inputBox != null)
			{
				_inputBox.Text = string.Empty;
			}
			UpdateSegmentSelection(newValue);
			UpdateContent();
		}

		/// <summary>
		/// Only the segmented form goes through the base enable logic; the dropdown form just
		/// refreshes its text control and button visibility.
		/// </summary>
		protected override void OverrideSetIsEnabled(bool enable)
		{
			UpdateLinkAndButton();
			if (_segmentControl != null)
			{
				base.OverrideSetIsEnabled(enable);
			}
		}

		/// <summary>
		/// Marks the tap handled so it does not also reach the editor's Tapped handler; the
		/// button's action runs through Click.
		/// </summary>
		protected void ButtonControl_Tapped(object sender, TappedRoutedEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Enter or Space on the text control opens the dropdown.
		/// </summary>
		void LinkKeyUp(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space)
			{
				HandleNonLinkClick(false);
			}
		}

		/// <summary>
		/// Back acts only on the first key-down before a key-up; on an empty box, it moves focus to
		/// the last chip so a further Back removes that chip. Tab jumps to the arrow button. Down
		/// is swallowed here and handled on key-up.
		/// </summary>
		void m_inputBox_KeyDown(object sender, KeyRoutedEventArgs e)
		{
			switch (e.Key)
			{
				case VirtualKey.Back:
					if (_repeatCount++ > 0)
					{
						break;
					}
					if (string.IsNullOrEmpty(_inputBox.Text))
					{
						var canvasBack = GetCanvas();
						if (canvasBack == null)
						{
							break;
						}
						var bubblesCollection = canvasBack.Children;
						if (bubblesCollection == null)
						{
							break;
						}
						var bubbles = bubblesCollection.OfType<TextBubble>();
						if (bubbles == null)
						{
							break;
						}
						TextBubble lastBubble = bubbles.LastOrDefault();
						lastBubble?.Focus(FocusState.Keyboard);
					}
					break;
				case VirtualKey.Tab:
					_buttonControl?.Focus(FocusState.Keyboard);
					e.Handled = true;
					break;
				case VirtualKey.Down:
					e.Handled = true;
					break;
			}
		}

		/// <summary>
		/// Enter commits the text, Escape closes the dropdown, and Down moves into the popup list.
		/// Any key-up re-arms the Back handling.
		/// </summary>
		void m_inputBox_KeyUp(object sender, KeyRoutedEventArgs e)
		{
			switch (e.Key)
			{
				case VirtualKey.Enter:
					{
						OnTextChanged(true);
						break;
					}
				case VirtualKey.Escape:
					{
						CloseDropDown();
						break;
					}
				case VirtualKey.Down:
					{
						FocusPopupList();
						e.Handled = true;
						break;
					}
			}
			_repeatCount = 0;
		}

		/// <summary>
		/// Layout runs first because the input box width depends on its text; then the filter is
		/// applied.
		/// </summary>
		void m_inputBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			UpdateContent();
			OnTextChanged(false);
		}

		#region Helper methods

		/// <summary>
		/// Finds the chip canvas in the editor grid, or creates it with its margin bound to
		/// EditorPadding. With uiReady, it returns null until the canvas has a width, so callers
		/// skip layout before the size is known.
		/// </summary>
		private Canvas GetCanvas(bool uiReady = false)
		{
			if (m_editor != null && _segmentControl == null)
			{
				var editor = (Grid)m_editor;
				var canvas = editor.Children.OfType<Canvas>().FirstOrDefault();
				if (canvas == null)
				{
					canvas = new Canvas
					{
						MinWidth = 1,
						HorizontalAlignment = HorizontalAlignment.Stretch
					};
					canvas.SetBinding(MarginProperty, new Binding { Path = new PropertyPath("EditorPadding"), Source = this });
					canvas.SetBinding(VerticalAlignmentProperty, new Binding { Path = new PropertyPath("EditorVerticalAlignment"), Source = this });
					canvas.Loaded += Canvas_Loaded;
					editor.Children.Add(canvas);
				}
				if (uiReady && canvas.ActualWidth <= 0)
				{
					canvas = null;
				}
				return canvas;
			}
			return null;
		}

		/// <summary>
		/// Selects the first entry when nothing is selected and the list has one, then gives the
		/// list keyboard focus.
		/// </summary>
		protected void FocusPopupList()
		{
			var list = PopupList;
			if (list != null)
			{
				if (list.SelectedIndex == -1 && list.GetItemValue(0) != null)
				{
					list.SelectedIndex = 0; //if nothing is selected, select the first element
				}
				list.AdvancedList.Focus(FocusState.Keyboard);
			}
		}

		/// <summary>
		/// Leaves focus on the arrow button when it already has it; otherwise it focuses the item.
		/// </summary>
		protected void ResetFocus()
		{
			if (_buttonControl == FocusManager.GetFocusedElement())
			{
				return;
			}
			Focus(FocusState.Keyboard);
		}

		protected void EnsureInputBoxVisible()
		{
			(DetailView as DetailViewEx)?.EnsureChildVisible(this);
		}

		#endregion Helper methods

		/// <summary>
		/// Loads an image from the shared provider, optionally tinted, and shows it at natural
		/// size.
		/// </summary>
		protected static Image GetImage(string imageName, int colorize = 0)
		{
			var source = BaseForm.ImageProvider.GetImage(imageName, colorize);
			return new Image() { Source = source, Stretch = Stretch.None };
		}

		protected PhoneTextControl CreateTextControl()
		{
			return new PhoneTextControl
			{
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				VerticalContentAlignment = VerticalAlignment.Stretch,
				Foreground = EditorForeground,
				Background = EditorBackground,
				Padding = EditorPadding,
				HorizontalAlignment = EditorHorizontalAlignment,
				FontFamily = EditorFontFamily,
				Text = EditorValue,
				FontSize = EditorFontSize,
				FontWeight = EditorFontWeight,
				FontStyle = EditorFontStyle,
				TextDecorations = EditorTextDecorations,
				DisabledForeground = EditorDisabledForeground,
				DisabledBackground = EditorDisabledBackground
			};
		}

		/// <summary>
		/// The arrow uses the editor foreground, or the form foreground when there is no style or
		/// it is transparent. The pressed image uses the editor background; the button is 28 + 2·8
		/// = 44 wide.
		/// </summary>
		protected PhoneButton CreateButtonControl(DetailViewItemStyle<SolidColorBrush> style)
		{
			const int buttonHorizontalPadding = 8;
			AppColor<SolidColorBrush> buttonColor = style == null || style.EditorForegroundColor.IsTransparent ? Platform.AppStyle.FormItemForeground : style.EditorForegroundColor;
			return new PhoneButton
			{
				DataContext = this,
				BorderThickness = ZeroThickness,
				FocusVisualPrimaryThickness = ZeroThickness,
				FocusVisualSecondaryThickness = ZeroThickness,
				Content = GetImage("Controls.arrow_down.png", (int)buttonColor),
				PressedImage = GetImage("Controls.arrow_down.png", GetEditorBackgroundColor(style)),
				UseSystemFocusVisuals = true,
				Padding = new Thickness(buttonHorizontalPadding, 0, buttonHorizontalPadding, 0),
				Width = 28 + (2 * buttonHorizontalPadding),
				Height = 28,
			};
		}

		/// <summary>
		/// Walks a fallback chain, skipping transparent colours: editor background from the style,
		/// then form editor background, then form item background, then form background.
		/// </summary>
		protected int GetEditorBackgroundColor(DetailViewItemStyle<SolidColorBrush> style)
		{
			AppColor<SolidColorBrush> imageColor = style?.EditorBackgroundColor ?? Platform.AppStyle.FormItemEditorBackground;
			imageColor = imageColor.IsTransparent ? Platform.AppStyle.FormItemEditorBackground : imageColor;
			imageColor = imageColor.IsTransparent ? Platform.AppStyle.FormItemBackground : imageColor;
			imageColor = imageColor.IsTransparent ? Platform.AppStyle.FormBackground : imageColor;
			return (int)imageColor;
		}

		/// <summary>
		/// Both images share one rotation around their centre; for example, 180 turns the down
		/// arrow upward.
		/// </summary>
		protected void SetButtonContent(string imagePath, int colorize, int selectedColorize, double rotationAngle = 0)
		{
			Image image = GetImage(imagePath, colorize);
			Image selectedImage = GetImage(imagePath, selectedColorize);
			if (rotationAngle != 0)
			{
				RotateTransform transform = new RotateTransform();
				transform.Angle = rotationAngle;
				image.RenderTransform = transform;
				image.RenderTransformOrigin = new Point(0.5, 0.5);
				selectedImage.RenderTransform = transform;
				selectedImage.RenderTransformOrigin = new Point(0.5, 0.5);
			}
			_buttonControl.Content = image;
			_buttonControl.PressedImage = selectedImage;
		}

		/// <summary>
		/// In multi-select, takes the selection from the handler's item values or from an
		/// enumerable value. Otherwise it wraps the value in a one-element array.
		/// </summary>
		protected void UpdateSegmentSelection(object newValue)
		{
			if (_segmentControl == null)
			{
				return;
			}
			if (_segmentControl.IsMultiSelect)
			{
				if (Handler is IDetailViewItemDelegate3 multiValue)
				{
					_segmentControl.SelectedValues = multiValue.GetItemValues();
					return;
				}
				if (newValue is IEnumerable values)
				{
					_segmentControl.SelectedValues = values.Cast<object>();
					return;
				}
			}
			_segmentControl.SelectedValues = new object[] { newValue };
		}

		/// <summary>
		/// Clears the Text that CreateTextControl set, so UpdateContent controls the shown text.
		/// The handler is detached before being attached so repeated calls do not stack it.
		/// </summary>
		private void UpdateLinkAndButton()
		{
			if (_textControl != null)
			{
				_textControl.ClearValue(PhoneTextControl.TextProperty);
				UpdateContent();
				_textControl.KeyUp -= LinkKeyUp;
				_textControl.KeyUp += LinkKeyUp;
			}
			UpdateButtonVisibility(null);
		}

		/// <summary>
		/// Null visibility follows whether the editor is enabled. The accessibility label is built
		/// from the localized "FmtLookup" format and the item label.
		/// </summary>
		protected void UpdateButtonVisibility(bool? visible)
		{
			if (_buttonControl != null)
			{
				var t = visible.HasValue ? visible.Value : IsEditorEnabled;
				_buttonControl.Visibility = t ? Visibility.Visible : Visibility.Collapsed;
				_buttonControl.AccesibilityLabel = string.Format(Renvaren.UI.Platform.GetLocalizedString("FmtLookup"), Label);
			}
		}

		/// <summary>
		/// Restyles the dropdown form only: editor background, button colours and image, and every
		/// chip on the canvas.
		/// </summary>
		protected void UpdateStyle()
		{
			if (m_editor != null && ItemStyle != null && _segmentControl == null)
			{
				var editor = (Grid)m_editor;
				editor.Background = ItemStyle.EditorBackgroundColor;
				if (_buttonControl != null)
				{
					_buttonControl.Foreground = ItemStyle.EditorForegroundColor;
					_buttonControl.Background = ItemStyle.EditorBackgroundColor;
					_buttonControl.RefreshState();
					UpdateButtonImage(_dropdownPopup?.IsOpen ?? false);
				}
				foreach (var canvas in editor.Children.OfType<Canvas>())
				{
					foreach (var bubble in canvas.Children.OfType<TextBubble>())
					{
						bubble.UpdateStyle(ItemStyle);
					}
				}
			}
		}

		/// <summary>
		/// While open, the button shows an add icon when the handler allows link clicks, otherwise
		/// an upturned arrow; closed, it shows the down arrow.
		/// </summary>
		protected void UpdateButtonImage(bool? popupOpened)
		{
			if (_buttonControl == null)
			{
				return;
			}

			bool clickableBubbles = (Handler as IDetailViewItemDelegate4) is not null && (Handler as IDetailViewItemDelegate4).AllowLinkClick;
			DetailViewItemStyle<SolidColorBrush> style = ItemStyle;
			int translucentColor = (int)(style == null || style.EditorForegroundColor.IsTransparent ? Platform.AppStyle.FormItemForeground : style.EditorForegroundColor);
			int colorsAndUs = GetEditorBackgroundColor(style);
			if (IsDropdownOpened)
			{
				if (clickableBubbles)
				{
					SetButtonContent("Controls.Add.png", translucentColor, colorsAndUs);
				}
				else
				{
					SetButtonContent("Controls.arrow_down.png", translucentColor, colorsAndUs, 180);
				}
			}
			else
			{
				SetButtonContent("Controls.arrow_down.png", translucentColor, colorsAndUs);
			}
		}

		/// <summary>
		/// The segmented form has no popup, so any earlier one is forgotten; OpenDropDown builds a
		/// new one if needed.
		/// </summary>
		protected void ClearDropdownIfSegmented()
		{
			if (_segmentControl != null)
			{
				_dropdownPopup = null;
			}
		}

		/// <summary>
		/// Disabled, segmented or already open editors do nothing, and the canvas is required as
		/// the popup anchor. The popup is built once, with a callback that hides the input box when
		/// the popup closes itself.
		/// </summary>
		protected virtual void OpenDropDown()
		{
			if (_segmentControl != null || !IsEditorEnabled || IsDropdownOpened)
			{
				return;
			}
			var canvas = GetCanvas();
			if (canvas == null)
			{
				return;
			}

			if (_dropdownPopup == null)
			{
				_dropdownPopup = new DropdownPopup(this, m_editor, DetailView, canvas, () => UpdateInputBoxVisibility(false));
				_dropdownPopup.PopupOpened += OnDropdownPopupOpened;
			}

			// The input box is shown before the popup opens, so typing can start filtering at
			// once.
			this.UpdateInputBoxVisibility(true);
			UpdateButtonImage(true);

			var multipleReference = (this as DetailItemLink)?.IsMultiselect == true;
			var isReference = (this as DetailItemLink)?.Handler is IDetailViewItemDelegate4 multiple && multiple.IsReference;
			_dropdownPopup.OpenPopup(multipleReference, ItemStyle, isReference);
			EnsureInputBoxVisible();
		}

		/// <summary>
		/// The input box is discarded even when the popup is already closed; the next
		/// CreateInputBox builds a fresh one.
		/// </summary>
		protected virtual void CloseDropDown()
		{
			if (_isInputEnabled && _inputBox != null)
			{
				_isInputEnabled = false;
				_inputBox = null;
			}

			if (!IsDropdownOpened) return;
			_dropdownPopup?.ClosePopup();
			UpdateButtonImage(false);
			ResetFocus();
		}

		#region IFocusableItem implementation

		/// <summary>
		/// Opens the dropdown now if the canvas has a size, otherwise defers until Canvas_Loaded.
		/// </summary>
		public void TakeFocus()
		{
			Canvas canvas = GetCanvas(true);
			if (canvas != null)
			{
				HandleNonLinkClick(false);
			}
			else
			{
				_takeFocus = true;
			}
		}

		/// <summary>
		/// Returns the vertical span of the input box, widened to include an open popup, across the
		/// full canvas width and mapped into relativeTo's coordinates; returns null without an
		/// input box or canvas.
		/// </summary>
		public Rect? GetActiveFocusedBounds(FrameworkElement relativeTo)
		{
			if (_inputBox == null)
				return null;
			Canvas canvas = GetCanvas();
			if (canvas == null)
				return null;
			double top = Canvas.GetTop(_inputBox);
			double bottom = top + _inputBoxHeight;
			if (IsDropdownOpened)
			{
				Popup popup = _dropdownPopup.GetPopup();
				if (popup != null)
				{
					double popupTop = popup.VerticalOffset;
					double popupBottom = popupTop + popup.Height;
					top = Math.Min(top, popupTop);
					bottom = Math.Max(bottom, popupBottom);
				}
			}
			var inputRect = new Rect(0, top, canvas.ActualWidth, bottom - top);
			return canvas.TransformToVisual(relativeTo).TransformBounds(inputRect);
		}

		#endregion
	}
}
