/*
 * Builds the WinUI editor for a detail item as one of three control trees: a password box, a text
 * box with an image button beside it, or a plain text box. ConstructEditor picks among them, and
 * each builder binds the new control's properties to this item's Editor* and related properties,
 * using the item itself as binding Source. EditorValue is bound two-way, so the base class's value
 * and the control's text or password stay in step, and OnEditorValueChanged filters the changes.
 * ApplyStyle and the focus hook set up in OnConstructed reach the built control through m_editor
 * and EditorControl, and they touch it only when it is a PhoneTextBox. The converter class at the
 * end turns AcceptsReturn into a TextWrapping value, but an explicit non-NoWrap TextWrapping on
 * the item takes precedence.
 */
namespace Renvaren.Controls
{
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Data;
    using Microsoft.UI.Xaml.Input;
    using Microsoft.UI.Xaml.Media;
    using System;

    /// <summary>
    /// Text-entry detail item whose look is driven entirely by bindings from the built control back
    /// to this item, so restyling the item restyles the editor without rebuilding it.
    /// </summary>
    public class DetailItemTextBox : DetailItem
    {
        /// <summary>
        /// Defaults to an empty string, so a text box shows no placeholder until one is set.
        /// </summary>
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register("PlaceholderText", typeof(string), typeof(DetailItemTextBox), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Feeds two bindings in CreateTextBox: the text box's AcceptsReturn, and its TextWrapping
        /// through the converter.
        /// </summary>
        public static readonly DependencyProperty AcceptsReturnProperty = DependencyProperty.Register("AcceptsReturn", typeof(bool), typeof(DetailItemTextBox), new PropertyMetadata(false));

        /// <summary>
        /// NoWrap is the default, and the converter reads NoWrap as "not set" and falls back to
        /// AcceptsReturn.
        /// </summary>
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(DetailItemTextBox), new PropertyMetadata(TextWrapping.NoWrap));

        /// <summary>
        /// Default 0, which a WinUI TextBox treats as no length limit; the value is shared by the
        /// text and password editors.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register("MaxLength", typeof(int), typeof(DetailItemTextBox), new PropertyMetadata(0));

        /// <summary>
        /// Metadata is null, so the default is null and the text box keeps its own input scope
        /// until one is assigned.
        /// </summary>
        public static readonly DependencyProperty InputScopeProperty = DependencyProperty.Register("InputScope", typeof(InputScope), typeof(DetailItemTextBox), null);

        /// <summary>
        /// One converter instance serves every item; it keeps no state, because each binding passes
        /// its own item as ConverterParameter.
        /// </summary>
        private static DetailItemTextBoxTextWrappingConverter StaticTextWrappingConverter = new DetailItemTextBoxTextWrappingConverter();

        /// <summary>
        /// Plain fields rather than dependency properties, so they cannot be bound or styled; their
        /// setters call UpdateEditor on change.
        /// </summary>
        bool m_isPassword;
        string m_imageName;

        /// <summary>
        /// Password takes precedence over image: with IsPassword true and ImageName set, the result
        /// is a password box and the image is ignored. An empty or null ImageName gives the plain
        /// text box.
        /// </summary>
        protected override FrameworkElement ConstructEditor()
        {
            if (this.IsPassword)
            {
                return this.CreatePasswordEditor();
            }

            if (!string.IsNullOrEmpty(this.ImageName))
            {
                return this.CreateImageTextBoxEditor();
            }
            return this.CreateTextBox();
        }

        /// <summary>
        /// Both the plain editor and the image editor start from this builder, so a binding added
        /// here reaches both.
        /// </summary>
        private PhoneTextBox CreateTextBox()
        {
            PhoneTextBox textBox = new PhoneTextBox
            {
                DataContext = this
            };
            // The path is AcceptsReturn, so the converter runs again only when AcceptsReturn
            // changes. Example: with AcceptsReturn true and the item's TextWrapping NoWrap, the
            // text box gets Wrap.
            textBox.SetBinding(TextBox.TextWrappingProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("AcceptsReturn"),
                Converter = DetailItemTextBox.StaticTextWrappingConverter,
                ConverterParameter = this
            });
            textBox.SetBinding(TextBox.InputScopeProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("InputScope")
            });
            textBox.SetBinding(TextBox.AcceptsReturnProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("AcceptsReturn")
            });
            textBox.SetBinding(TextBox.MaxLengthProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("MaxLength")
            });
            textBox.SetBinding(PhoneTextBox.TextForegroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorForeground")
            });
            textBox.SetBinding(TextBox.BorderThicknessProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBorderThickness")
            });
            textBox.SetBinding(TextBox.PaddingProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorPadding")
            });
            textBox.SetBinding(TextBox.MarginProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorMargin")
            });
            textBox.SetBinding(TextBox.FontFamilyProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFontFamily")
            });
            textBox.SetBinding(TextBox.FontSizeProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFontSize")
            });
            textBox.SetBinding(TextBox.FontWeightProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFontWeight")
            });
            textBox.SetBinding(TextBox.FontStyleProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFontStyle")
            });
            textBox.SetBinding(PhoneTextBox.TextDecorationsProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorTextDecorations")
            });
            textBox.SetBinding(PhoneTextBox.BorderCornerRadiusProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorCornerRadius")
            });
            textBox.SetBinding(PhoneTextBox.TextBackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBackground")
            });
            textBox.SetBinding(PhoneTextBox.TextBorderBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBorderBrush")
            });
            textBox.SetBinding(PhoneTextBox.FocusedForegroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFocusedForeground")
            });
            textBox.SetBinding(PhoneTextBox.FocusedBackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFocusedBackground")
            });
            textBox.SetBinding(PhoneTextBox.FocusedBorderBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFocusedBorderBrush")
            });
            textBox.SetBinding(PhoneTextBox.FocusedBorderThicknessProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFocusedBorderThickness")
            });
            textBox.SetBinding(PhoneTextBox.DisabledForegroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledForeground")
            });
            textBox.SetBinding(PhoneTextBox.DisabledBackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledBackground")
            });
            textBox.SetBinding(PhoneTextBox.DisabledBorderBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledBorderBrush")
            });
            textBox.SetBinding(TextBox.TextAlignmentProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorTextAlignment")
            });
            textBox.SetBinding(TextBox.PlaceholderTextProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("PlaceholderText")
            });
            // Two-way, so text the user types is written back to EditorValue, which then passes
            // through OnEditorValueChanged.
            textBox.SetBinding(TextBox.TextProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorValue"),
                Mode = BindingMode.TwoWay
            });
            return textBox;
        }

        /// <summary>
        /// Lays out a text box and an image button in a two-column grid. The grid carries the
        /// margin, border and corner radius, so one frame surrounds both controls.
        /// </summary>
        private FrameworkElement CreateImageTextBoxEditor()
        {
            // Gap between the text and the icon, applied below as the button's padding on the side
            // that faces the text.
            int iconTextSpace = 8;

            // In right-to-left layouts the columns are mirrored, so the button sits to the left of
            // the text.
            bool isRtl = Renvaren.UI.Platform.IsRightToLeft;
            Grid layoutRoot = new Grid
            {
                DataContext = this
            };
            layoutRoot.SetBinding(FrameworkElement.MarginProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorMargin")
            });
            layoutRoot.SetBinding(Grid.BorderBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBorderBrush")
            });
            layoutRoot.SetBinding(Grid.BorderThicknessProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBorderThickness")
            });
            layoutRoot.SetBinding(Grid.CornerRadiusProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorCornerRadius")
            });
            // Left-to-right gives column 0 star width for the text and column 1 auto width for the
            // button; right-to-left swaps the two widths, matching the column choices below.
            ColumnDefinition col1 = new ColumnDefinition
            {
                Width = isRtl ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
            };
            ColumnDefinition col2 = new ColumnDefinition
            {
                Width = isRtl ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            };
            layoutRoot.ColumnDefinitions.Add(col1);
            layoutRoot.ColumnDefinitions.Add(col2);

            PhoneTextBox textBox = CreateTextBox();
            // The inner text box drops its border, including when focused, so only the grid's
            // border is drawn around the pair.
            textBox.BorderThickness = new Thickness(0);
            textBox.FocusedBorderThickness = new Thickness(0);
            Grid.SetColumn(textBox, isRtl ? 1 : 0);

            // Fixed 58-pixel width and a transparent, zero-thickness border, so the grid's frame
            // stays the only visible edge.
            PhoneImageButton button = new PhoneImageButton
            {
                Name = "Button",
                Width = 58,
                DataContext = this,
                BorderThickness = new Thickness(0),
                BorderBrush = (SolidColorBrush)Renvaren.UI.WindowsRT.Platform.AppStyle.TransparentColor,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.None,
            };
            Grid.SetColumn(button, isRtl ? 0 : 1);

            // Left-to-right gives Thickness(8,0,0,0); right-to-left gives Thickness(0,0,8,0).
            // Either way the 8 pixels sit between the icon and the text.
            button.Padding = new Thickness(isRtl ? 0 : iconTextSpace, 0, isRtl ? iconTextSpace : 0, 0);
            // Uses the editor background so the button blends into the text area, with a separate
            // brush for pointer-over.
            button.SetBinding(Button.BackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBackground")
            });
            button.SetBinding(PhoneButton.PointerOverBackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("ButtonPointerOverBrush")
            });
            // Assigned directly rather than bound, so restyling the item does not change the
            // pressed colour.
            button.PressedBackground = (SolidColorBrush)Renvaren.UI.WindowsRT.Platform.AppStyle.BlackColor;
            button.SetBinding(PhoneButton.DisabledForegroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledForeground")
            });
            button.SetBinding(PhoneButton.DisabledBackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledBackground")
            });

            // The two children sit in separate columns set above, so adding them in this order
            // does not make them overlap.
            layoutRoot.Children.Add(textBox);
            layoutRoot.Children.Add(button);

            return layoutRoot;
        }

        /// <summary>
        /// Covers the same styling properties as the text box, adds caret brush, password character
        /// and an explicit IsEnabled binding, and has no placeholder, input scope or wrapping
        /// bindings.
        /// </summary>
        private FrameworkElement CreatePasswordEditor()
        {
            PhonePasswordBox passwordBox = new PhonePasswordBox
            {
                DataContext = this
            };
            // Two-way like the text box, so EditorValue holds the password as typed.
            passwordBox.SetBinding(PhonePasswordBox.PasswordProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorValue"),
                Mode = BindingMode.TwoWay
            });
            passwordBox.SetBinding(PhonePasswordBox.CaretBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("CaretBrush")
            });
            passwordBox.SetBinding(PhonePasswordBox.MaxLengthProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("MaxLength")
            });
            passwordBox.SetBinding(PhonePasswordBox.PasswordCharProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("PasswordChar")
            });
            passwordBox.SetBinding(PhonePasswordBox.BorderCornerRadiusProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorCornerRadius")
            });
            passwordBox.SetBinding(PhonePasswordBox.BorderThicknessProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBorderThickness")
            });
            passwordBox.SetBinding(PhonePasswordBox.PaddingProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorPadding")
            });
            passwordBox.SetBinding(PhonePasswordBox.MarginProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorMargin")
            });
            passwordBox.SetBinding(PhonePasswordBox.FontFamilyProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFontFamily")
            });
            passwordBox.SetBinding(PhonePasswordBox.FontSizeProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFontSize")
            });
            passwordBox.SetBinding(PhonePasswordBox.FontWeightProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFontWeight")
            });
            passwordBox.SetBinding(PhonePasswordBox.ForegroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorForeground")
            });
            passwordBox.SetBinding(PhonePasswordBox.BackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBackground")
            });
            passwordBox.SetBinding(PhonePasswordBox.BorderBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorBorderBrush")
            });
            passwordBox.SetBinding(PhonePasswordBox.FocusedBackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFocusedBackground")
            });
            passwordBox.SetBinding(PhonePasswordBox.FocusedBorderBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFocusedBorderBrush")
            });
            passwordBox.SetBinding(PhonePasswordBox.FocusedBorderThicknessProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorFocusedBorderThickness")
            });
            passwordBox.SetBinding(PhonePasswordBox.DisabledForegroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledForeground")
            });
            passwordBox.SetBinding(PhonePasswordBox.DisabledBackgroundProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledBackground")
            });
            passwordBox.SetBinding(PhonePasswordBox.DisabledBorderBrushProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("EditorDisabledBorderBrush")
            });
            passwordBox.SetBinding(PhonePasswordBox.IsEnabledProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath("IsEnabled")
            });
            return passwordBox;

        }

        /// <summary>
        /// Base styling is applied first. WrapText only ever turns wrapping on; a style without
        /// WrapText leaves the current wrapping as it is.
        /// </summary>
        protected override void ApplyStyle(Renvaren.UI.DetailViewItemStyle<SolidColorBrush> style)
        {
            base.ApplyStyle(style);
            if (style.WrapText)
            {
                // Setting the item's TextWrapping to a non-NoWrap value makes the converter return
                // it the next time AcceptsReturn changes.
                this.TextWrapping = TextWrapping.Wrap;
            }
            // When m_editor is not a PhoneTextBox, only the item's own TextWrapping is changed
            // here.
            PhoneTextBox textBox = m_editor as PhoneTextBox;
            if (textBox != null)
            {
                if (style.WrapText)
                {
                    // Assigning a local value to the text box's TextWrapping replaces its one-way
                    // binding, so later AcceptsReturn changes no longer reach its wrapping.
                    textBox.TextWrapping = TextWrapping.Wrap;
                }
                textBox.OnStateChanged();
            }
        }

        /// <summary>
        /// Returns false without consulting the base when a non-string or null old value becomes an
        /// empty string. Example: old null, new "" gives false; old "a", new "" goes to the base.
        /// </summary>
        protected override bool OnEditorValueChanged(object oldValue, object newValue)
        {
            string oldText = oldValue as string;
            string newText = newValue as string;

            if (oldText == null && newText == string.Empty)
            {
                return false;
            }
            return base.OnEditorValueChanged(oldValue, newValue);
        }

        /// <summary>
        /// Maps a layout alignment to a text alignment. Stretch becomes Justify, and any value
        /// outside the four named members falls to Left through the default label.
        /// </summary>
        public static TextAlignment HorizontalAlignmentToTextAlignment(HorizontalAlignment align)
        {
            switch (align)
            {
                default:
                case HorizontalAlignment.Left:
                    return TextAlignment.Left;
                case HorizontalAlignment.Center:
                    return TextAlignment.Center;
                case HorizontalAlignment.Right:
                    return TextAlignment.Right;
                case HorizontalAlignment.Stretch:
                    return TextAlignment.Justify;
            }
        }

        /// <summary>
        /// The focus handler is attached before base.OnConstructed runs. When EditorControl returns
        /// null, no handler is attached and focusing the editor does not start OnPrepareEdit.
        /// </summary>
        protected override void OnConstructed()
        {
            PhoneTextBox editControl = this.EditorControl;
            if (editControl != null)
            {
                editControl.GotFocus += new RoutedEventHandler(this.DetailItemTextBox_GotFocus);
            }
            base.OnConstructed();
        }

        /// <summary>
        /// Focusing the text box is what calls the base OnPrepareEdit for this item.
        /// </summary>
        private void DetailItemTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            base.OnPrepareEdit();
        }

        /// <summary>
        /// Asks the base for an edit control of type PhoneTextBox and casts the result, so the
        /// value may be null as handled in OnConstructed.
        /// </summary>
        public PhoneTextBox EditorControl
        {
            get
            {
                return (PhoneTextBox)this.GetEditControl(typeof(PhoneTextBox));
            }
        }

        public string PlaceholderText
        {
            get
            {
                return (string)GetValue(PlaceholderTextProperty);
            }
            set
            {
                SetValue(PlaceholderTextProperty, value);
            }
        }

        public bool AcceptsReturn
        {
            get
            {
                return (bool)GetValue(AcceptsReturnProperty);
            }
            set
            {
                SetValue(AcceptsReturnProperty, value);
            }
        }

        public TextWrapping TextWrapping
        {
            get
            {
                return (TextWrapping)GetValue(TextWrappingProperty);
            }
            set
            {
                SetValue(TextWrappingProperty, value);
            }
        }

        public int MaxLength
        {
            get
            {
                return (int)GetValue(MaxLengthProperty);
            }
            set
            {
                SetValue(MaxLengthProperty, value);
            }
        }

        public InputScope InputScope
        {
            get
            {
                return (InputScope)GetValue(InputScopeProperty);
            }
            set
            {
                SetValue(InputScopeProperty, value);
            }
        }

        /// <summary>
        /// Setting the same value does nothing; a real change calls UpdateEditor, which is empty in
        /// this class, so an editor that is already built stays as it is unless a subclass override
        /// rebuilds it.
        /// </summary>
        public bool IsPassword
        {
            get { return m_isPassword; }
            set
            {
                if (m_isPassword != value)
                {
                    m_isPassword = value;
                    UpdateEditor();
                }
            }
        }

        /// <summary>
        /// Same change check as IsPassword. Only emptiness is tested, in ConstructEditor, and the
        /// name itself is not read by any builder here.
        /// </summary>
        public string ImageName
        {
            get { return m_imageName; }
            set
            {
                if (m_imageName != value)
                {
                    m_imageName = value;
                    UpdateEditor();
                }
            }
        }

        /// <summary>
        /// Empty hook that runs after IsPassword or ImageName changes; subclasses can override it
        /// to react to the editor kind changing.
        /// </summary>
        protected virtual void UpdateEditor()
        {
        }
    }

    /// <summary>
    /// Turns the bound AcceptsReturn value into a TextWrapping, and reads the owning item from the
    /// converter parameter.
    /// </summary>
    public class DetailItemTextBoxTextWrappingConverter : IValueConverter
    {
        /// <summary>
        /// An explicit Wrap or WrapWholeWords on the item wins. Otherwise the result is Wrap only
        /// for a boxed true, so null or a non-boolean gives NoWrap. Example: item NoWrap, value
        /// true gives Wrap.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, String language)
        {
            DetailItemTextBox editor = parameter as DetailItemTextBox;
            if (editor != null && editor.TextWrapping != TextWrapping.NoWrap)
            {
                return editor.TextWrapping;
            }
            return true.Equals(value) ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }

        /// <summary>
        /// Throws, because the converter is used only in a one-way binding, and that binding never
        /// writes back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, String language)
        {
            throw new NotImplementedException();
        }
    }
}
