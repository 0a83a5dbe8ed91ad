/*
 * Shows a detail-view item as a clickable button that displays the item's value as text and
 * reports taps to a delegate. ConstructEditor builds a PhoneButton holding a TextBlock, binds
 * their look and text to this item's Editor* properties, and keeps the TextBlock in a field.
 * ApplyStyle copies style values into those properties and then updates the stored TextBlock and
 * button backgrounds directly, so its TextBlock work only runs once the editor exists. Tapping
 * calls Handler.OnClick with ButtonId, hovering dims the button and shows a hand cursor, and
 * MeasureOverride can force a fixed height.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
    internal class DetailItemButton : DetailItem, IDetailItemButton, IDetailItemLink, IDetailItem, IDetailItemEditorHeight
    {

        /// <summary>
        /// Receives the click callbacks; while it is null, taps do nothing.
        /// </summary>
        public IDetailViewItemDelegate? Handler { get; set; }

        /// <summary>
        /// Defaults to false; ApplyStyle sets it from the style's IsMultiLine, and the TextBlock's
        /// wrapping is bound to it through a converter.
        /// </summary>
        public static readonly DependencyProperty WrapTextProperty = DependencyProperty.Register("WrapText", typeof(bool), typeof(DetailItemButton), new PropertyMetadata(false));

        public bool WrapText { get => (bool)GetValue(WrapTextProperty); set => SetValue(WrapTextProperty, value); }

        /// <summary>
        /// Null until ConstructEditor runs, which is why ApplyStyle and the ClickText setter check
        /// it before use.
        /// </summary>
        TextBlock? m_TextBlockEditor;
        
        public DetailItemButton()
        {
        }

        protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
        {
            base.ApplyStyle(style);

            WrapText = style.IsMultiLine;

            // Button items take their text colour from the style's button foreground rather than
            // from the general editor foreground.
            EditorForeground = (SolidColorBrush)style.ButtonForegroundColor!;
            if (m_TextBlockEditor != null)
            {
                m_TextBlockEditor.HorizontalAlignment = this.EditorHorizontalAlignment;
                m_TextBlockEditor.FontSize = this.EditorFontSize;
                m_TextBlockEditor.TextWrapping = style.IsMultiLine ? TextWrapping.Wrap : TextWrapping.NoWrap;
                // The foreground binding's source path is IsEnabled, so changing EditorForeground
                // alone would not refresh it; binding the same Binding again makes the converter
                // run with the new brush.
                var foregroundBinding = m_TextBlockEditor.GetBindingExpression(TextBlock.ForegroundProperty)?.ParentBinding;
                if (foregroundBinding != null)
                    m_TextBlockEditor.SetBinding(TextBlock.ForegroundProperty, foregroundBinding);
                else
                    m_TextBlockEditor.Foreground = (IsEnabled ? EditorForeground : EditorDisabledForeground);
            }

            // All four background states get the same brush, so hovering and pressing do not
            // change the button's colour; hover feedback comes from opacity in the pointer
            // handlers instead.
            if (m_editor is Renvaren.Controls.PhoneButton btn)
            {
                btn.Background = this.EditorBackground;
                btn.DisabledBackground = this.EditorBackground;
                btn.PointerOverBackground = this.EditorBackground;
                btn.PressedBackground = this.EditorBackground;
            }
        }

        protected override FrameworkElement ConstructEditor()
        {
            var btn = new  Renvaren.Controls.PhoneButton();
            btn.DynamicStateColors = false;
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.VerticalAlignment = VerticalAlignment.Stretch;
            btn.Margin = new Thickness(2);

            var tb = new TextBlock();
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
            tb.VerticalAlignment = VerticalAlignment.Stretch;

            btn.Content = tb;

            // Pressing the button moves pointer focus to this item, not just to the inner button.
            btn.PointerPressed += (object o, PointerRoutedEventArgs e) =>
            {
                Focus(FocusState.Pointer);
            };

            // Each binding uses this item as its source, so later changes to the Editor*
            // properties, for example from ApplyStyle, reach the button without touching it
            // directly.
            btn.SetBinding(Control.BorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderBrush") });
            btn.SetBinding(Control.BorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderThickness") });
            btn.SetBinding(Control.PaddingProperty, new Binding() { Source = this, Path = new PropertyPath("EditorPadding") });
            btn.SetBinding(FrameworkElement.MarginProperty, new Binding() { Source = this, Path = new PropertyPath("EditorMargin") });
            btn.SetBinding(Control.HorizontalContentAlignmentProperty, new Binding() { Source = this, Path = new PropertyPath("EditorHorizontalAlignment"), Mode = BindingMode.OneWay });
            btn.SetBinding(Control.BackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });
            btn.SetBinding(Renvaren.Controls.PhoneButton.BorderCornerRadiusProperty, new Binding() { Source = this, Path = new PropertyPath("EditorCornerRadius") });
            btn.SetBinding(Renvaren.Controls.PhoneButton.DisabledBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });
            btn.SetBinding(Renvaren.Controls.PhoneButton.PointerOverBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });
            btn.SetBinding(Renvaren.Controls.PhoneButton.PressedBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });

            // One-way, so the TextBlock only displays EditorValue and never writes back to it.
            var valueBinding = new Binding { Source = this, Path = new PropertyPath("EditorValue"), Mode = BindingMode.OneWay };
            var btnTextWrapBinding = new Binding { Source = this, Path = new PropertyPath("WrapText"), Converter = new Renvaren.Controls.DetailItemTextBoxTextWrappingConverter() };
            // The item is passed as the converter parameter. An IsEnabled of true yields
            // EditorForeground, and any other value, false included, yields
            // EditorDisabledForeground.
            var btnTextForegroundBinding = new Binding { Source = this, Path = new PropertyPath("IsEnabled"), ConverterParameter = this, Converter = new LambdaConverter((object a, Type b, object c, string d) =>
            {
                var di = (DetailItem)c;
                if(true.Equals(a)) return di.EditorForeground;
                return di.EditorDisabledForeground;
            }) };
            var btnTextFontFamilyBinding = new Binding { Source = this, Path = new PropertyPath("EditorFontFamily") };
            var btnTextFontSizeBinding = new Binding { Source = this, Path = new PropertyPath("EditorFontSize") };
            var btnTextFontWeightBinding = new Binding { Source = this, Path = new PropertyPath("EditorFontWeight") };
            var btnTextFontStyleBinding = new Binding { Source = this, Path = new PropertyPath("EditorFontStyle") };
            var btnTextDecorationsBinding = new Binding { Source = this, Path = new PropertyPath("EditorTextDecorations") };
            var btnVAlignmentBinding = new Binding { Source = this, Path = new PropertyPath("EditorVerticalAlignment") };
            var btnVDisabledForegroundBinding = new Binding { Source = this, Path = new PropertyPath("EditorDisabledForeground") };
            var btnVDisabledBorderBrushBinding = new Binding { Source = this, Path = new PropertyPath("EditorDisabledBorderBrush") };
            var btnContentBinding = new Binding { Source = this, Path = new PropertyPath("ButtonContent") };
            var btnVisibilityBinding = new Binding { Source = this, Path = new PropertyPath("ButtonVisibility") };


          
            tb.SetBinding(TextBlock.VerticalAlignmentProperty, btnVAlignmentBinding);
    
            tb.SetBinding(TextBlock.TextProperty, valueBinding);
            tb.SetBinding(TextBlock.TextWrappingProperty, btnTextWrapBinding);
            tb.SetBinding(TextBlock.ForegroundProperty, btnTextForegroundBinding);
            tb.SetBinding(TextBlock.FontFamilyProperty, btnTextFontFamilyBinding);
            tb.SetBinding(TextBlock.FontSizeProperty, btnTextFontSizeBinding);
            tb.SetBinding(TextBlock.FontWeightProperty, btnTextFontWeightBinding);
            tb.SetBinding(TextBlock.FontStyleProperty, btnTextFontStyleBinding);
            tb.SetBinding(TextBlock.TextDecorationsProperty, btnTextDecorationsBinding);

         

            // Kept so ApplyStyle and ClickText can update the text block later.
            m_TextBlockEditor = tb;

            // Taps go to Text_Tapped, which checks IsEnabled on this item.
            btn.Tapped += Text_Tapped;
            btn.PointerEntered += b_PointerEntered;
            btn.PointerExited += b_PointerExited;

            return btn;
        }

        /// <summary>
        /// Unlike Text_Tapped, this handler checks IsEditorEnabled instead of IsEnabled before it
        /// reports the click.
        /// </summary>
        private void Bubble_Tapped(object sender, TappedRoutedEventArgs e)
        {

            if (Handler != null && IsEditorEnabled)
                Handler.OnClick(ButtonId!, true);
        }

        /// <summary>
        /// Undoes b_PointerEntered: full opacity and the arrow cursor. The cursor is set on this
        /// item, not on the button.
        /// </summary>
        private void b_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is UIElement element)
                element.Opacity = 1;
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Arrow);
        }

        /// <summary>
        /// Dims the hovered element to 70% opacity and shows a hand cursor to signal that it can be
        /// clicked.
        /// </summary>
        private void b_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is UIElement element)
                element.Opacity = 0.7;
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        }

        /// <summary>
        /// Reports the click only when a handler is set and the item is enabled; ButtonId is passed
        /// as it is, even if it was never assigned.
        /// </summary>
        private void Text_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (Handler != null && IsEnabled)
                Handler.OnClick(ButtonId!, true);
        }

        public string? ButtonId { get; set; }

        /// <summary>
        /// Reads and writes the item's Value as a string, so a non-string Value reads as null.
        /// </summary>
        public string? ClickText
        {
            get
            {
                return (Value as string);
            }
            set
            {
                // Writes only when the text actually changes, and then pushes the new text
                // straight into the TextBlock if the editor has already been built.
                if ((Value as string) != value)
                {
                    Value = value;
                    if (m_TextBlockEditor != null)
                        m_TextBlockEditor.Text = value;
                }
            }
        }

        [JsonProperty]
        public bool IsMultiline { get; set; }

        public string? ClickCommand { get; set; }

        /// <summary>
        /// When set, it replaces the measured height; when null, the base measurement is used as it
        /// is.
        /// </summary>
        public int? EditorDesiredHeight { get; set; }

        /// <summary>
        /// Only the height is overridden. For example, a base measure of 300×40 with
        /// EditorDesiredHeight 64 returns 300×64.
        /// </summary>
        protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size availableSize)
        {
            var size = base.MeasureOverride(availableSize);
            if (EditorDesiredHeight.HasValue)
                size.Height = EditorDesiredHeight.Value;
            return size;
        }
    }
}
