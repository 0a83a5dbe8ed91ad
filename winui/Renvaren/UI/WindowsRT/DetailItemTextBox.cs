/*
 * Adapts the shared text box control. Kind picks an image button named after the kind, its
 * visibility mode and the keyboard type. OnConstructed wires up the built editor: button icon and
 * tap handlers, input scope, KeyUp binding updates and any deferred focus request. The interface
 * Value stores text with "\n" and returns it with "\r\n". NumberOfLines, set from the style,
 * switches between single- and multi-line layout, and UpdateEditor rebuilds the editor and runs
 * construction again.
 */
using System;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;

using Renvaren.Controls;
using Renvaren.UI;
using Renvaren.UI.WindowsRT;

namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

	[ItemSerializationAttribute(typeof(DetailItemTextBoxJsonSerializer))]
	class DetailItemTextBox : Renvaren.Controls.DetailItemTextBox, IDetailItemTextBox, IFocusableItem
	{
		private ItemTextBoxKind m_kind;
		private ItemButtonMode m_imageButtonMode;
		private PhoneImageButton m_imageButton;
		/// <summary>
		/// Set when TakeFocus runs before a text box exists; OnConstructed takes focus and clears
		/// it.
		/// </summary>
		private bool m_takeFocus;

		protected override void OverrideSetIsEnabled(bool value)
		{
			if (m_editor != null)				
				DetailItem.EnabledTextBox(m_editor, value);
		}

		protected override void OnConstructed()
		{
			base.OnConstructed();

			UpdateEnabled();

			if (m_editor != null)
			{
				DetailItem.HandleTextBox(m_editor, this);
				DetailItem.EnabledTextBox(m_editor, IsEditorEnabled);

				TextBox editBox = (TextBox)DetailItem.FindChild(m_editor, typeof(TextBox));

				// The button and the input scope are set up only when ImageName is set, which Kind
				// does for every kind except Default.
				if (!string.IsNullOrEmpty(ImageName))
				{
					m_imageButton = (PhoneImageButton)DetailItem.FindChild(m_editor, typeof(PhoneImageButton));
					if (m_imageButton != null)
					{
						// The icon is tinted with the style's button colour, or the app's
						// selected-tab foreground when there is no style.
						int frCol = (int)(ItemStyle != null ? ItemStyle.ButtonColor : Platform.AppStyle.TabSelForeground);
						m_imageButton.Source = BaseForm.ImageProvider.GetImage(@"DetailView", ImageName + ".png", frCol);
						m_imageButton.AccesibilityLabel = ImageName;

						m_imageButton.Tapped += OnImageButtonClick;
						m_imageButton.RightTapped += OnImageButtonLongClick;
					}

					UpdateButtonVisibility();

					if (editBox != null)
					{
						Microsoft.UI.Xaml.Input.InputScopeNameValue sn = InputScopeNameValue.Default;
						// Email and Url get dedicated scopes; every other keyboard type uses the
						// default scope.
						switch (KeyboardType)
						{
							case ItemTextBoxKind.Email:
								sn = InputScopeNameValue.EmailSmtpAddress;
								break;
							case ItemTextBoxKind.Url:
								sn = InputScopeNameValue.Url;
								break;
						}
						Microsoft.UI.Xaml.Input.InputScope scope = new Microsoft.UI.Xaml.Input.InputScope();
						scope.Names.Add(new Microsoft.UI.Xaml.Input.InputScopeName() { NameValue = sn});
						editBox.InputScope = scope;
					}
				}

				if (editBox != null)
				{
					editBox.KeyUp += textBox_KeyUp;
				}

				if (m_takeFocus)
				{
					this.TakeFocus();
					m_takeFocus = false;
				}
			}
		}

		void textBox_KeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
		{
			// With the KeyUp trigger, each key release pushes the text to the binding source.
			if (BindingTrigger == BindingTrigger.KeyUp)
			{
				var exp = ((TextBox)sender).GetBindingExpression(TextBox.TextProperty);
				if (exp != null) 
					exp.UpdateSource();
			}
		}

		protected override void OnValueChanged(object oldValue, object newValue)
		{
			base.OnValueChanged(oldValue, newValue);

			UpdateButtonVisibility();
		}

		/// <summary>
		/// Index 0 ("\n") is used when storing a value and index 1 ("\r\n") when reading it through
		/// the interface.
		/// </summary>
		private static string[] LineBreaks = new string[]{ "\n", "\r\n" };
		private int m_numberOfLines = 1;

		public int NumberOfLines
		{
			get
			{
				return m_numberOfLines;
			}
			set
			{
				// Values below 1 are clamped to 1.
				if (value < 1)
					value = 1;
				if (value != m_numberOfLines)
				{
					AcceptsReturn = value > 1;
					// Before layout the height is estimated at 36 per current line. Example: going
					// from 1 to 5 lines unmeasured gives MinHeight 36/1*5+16 = 196.
					double eh = ActualHeight;
					if (eh <= 0)
						eh = 36 * m_numberOfLines;
					// Going back to one line only turns off AcceptsReturn; EditorHeight, MinHeight
					// and the label alignment keep their multi-line values.
					if (value > 1)
					{
						if (LabelAlignment != DetailItemLabelAlignment.Top)
							LabelAlignment = DetailItemLabelAlignment.BorderTop;
						EditorHeight = new GridLength(1, GridUnitType.Star);
						MinHeight = (eh / m_numberOfLines * value) + 16;	// padding top and bottom
					}
					m_numberOfLines = value;
				}
			}
		}

		object IDetailItem.Value
		{
			get
			{
				return ConvertLineBreaks(Value, 1);
			}
			set
			{
				Value = ConvertLineBreaks(value, 0);
			}
		}

		private static object ConvertLineBreaks(object value, int breakType)
		{
			// The cast throws for non-string values other than null.
			string text = (string)value;
			if (!string.IsNullOrEmpty(text))
			{
				// "\r\n" and lone "\r" are first normalised to "\n". Example: "a\r\nb\rc" becomes
				// "a\nb\nc", and with breakType 1 becomes "a\r\nb\r\nc".
				if (text.IndexOf("\r\n") >= 0)
					text = text.Replace("\r\n", "\n");
				if (text.IndexOf("\r") >= 0)
					text = text.Replace("\r", "\n");
				string lbTarget = LineBreaks[breakType];
				value = text;
				if (text.IndexOf("\n") >= 0 && lbTarget != "\n")
					value = text.Replace("\n", lbTarget);
			}
			return value;
		}

		/// <summary>
		/// Scrolls only downward, by the amount the element's bottom extends past the viewport.
		/// </summary>
		private static void ScrollToElement(ScrollViewer container, FrameworkElement element)
		{
			GeneralTransform t = element.TransformToVisual(container);
			Windows.Foundation.Rect bounds = new Windows.Foundation.Rect(new Windows.Foundation.Point(element.Margin.Left, element.Margin.Top), element.RenderSize);
			bounds = t.TransformBounds(bounds);
			if (bounds.Bottom > container.ViewportHeight)
			{
				double newOffset = container.VerticalOffset + (bounds.Bottom - container.ViewportHeight);
				container.ChangeView(null, newOffset, null);
			}
		}

		public ItemTextBoxKind Kind
		{
			get
			{
				return m_kind;
			}
			set
			{
				if (m_kind != value)
				{
					m_kind = value;
					// Default clears the image name and keyboard type. Other kinds use the enum
					// name as the image name, so Phone later loads "Phone.png". Phone and Map
					// always show the button; other kinds use Auto mode, which shows it only when
					// there is text.
					if (m_kind == ItemTextBoxKind.Default)
					{
						this.ImageName = null;
						KeyboardType = ItemTextBoxKind.Default;
					}
					else
					{
						this.ImageName = m_kind.ToString();;
						ImageButtonMode = m_kind == ItemTextBoxKind.Phone || m_kind == ItemTextBoxKind.Map ? ItemButtonMode.Always : ItemButtonMode.Auto;
						KeyboardType = m_kind;
					}
				}
			}
		}

		public ItemButtonMode ImageButtonMode
		{
			get
			{
				return m_imageButtonMode;
			}
			set
			{
				if (m_imageButtonMode != value)
				{
					m_imageButtonMode = value;

					UpdateButtonVisibility();
				}
			}
		}

		public ItemTextBoxKind KeyboardType
		{
			get;
			set;
		}

		protected override void UpdateEditor()
		{
			if (m_editor != null)
			{
				FrameworkElement editor = ConstructEditor();
				ReplaceEditor(editor);
				// The old button belonged to the replaced editor, so the reference is dropped.
				m_imageButton = null;

				IsLoaded = true;
				FinishConstruction();
				OnLabelAlignmentChanged();
			}
		}

		private void OnImageButtonClick(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs args)
		{
			var dvi = DetailView as DetailViewEx;
			if (dvi != null)
				dvi.OnTextButtonClick(this, false);
		}

		private void OnImageButtonLongClick(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs args)
		{
			var dvi = DetailView as DetailViewEx;
			if (dvi != null)
				dvi.OnTextButtonClick(this, true);
		}

		private void UpdateButtonVisibility()
		{
			if (m_imageButton != null)
			{
				bool hasText = !string.IsNullOrEmpty(Value as string);
				ItemButtonMode bmode = ImageButtonMode;
				// Always shows the button, WhenEmpty shows it only without text, Auto shows it
				// only with text, and any other mode collapses it.
				bool bvis = (bmode == ItemButtonMode.Always) || ((bmode == ItemButtonMode.WhenEmpty) && !hasText) || ((bmode == ItemButtonMode.Auto) && hasText);
				m_imageButton.Visibility = bvis ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public BindingTrigger BindingTrigger
		{
			get;
			set;
		}

		protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
		{
			// Set before the base style is applied; multi-line styles get 5 lines.
			NumberOfLines = style.IsMultiLine ? 5 : 1;
			base.ApplyStyle(style);
		}

		public void TakeFocus()
		{
			// With no text box yet, the request is remembered and carried out in OnConstructed.
			Control control = DetailItem.FindTextBox(this);
			if (control != null)
				control.Focus(FocusState.Keyboard);
			else
				m_takeFocus = true;
		}
	}
	
}
