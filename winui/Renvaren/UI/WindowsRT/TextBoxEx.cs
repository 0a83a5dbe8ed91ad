/*
 * Extends the stock text box so it uses a default style registered for its own type and selects
 * all of its text each time it gains focus. It also declares six brush dependency properties for
 * focused and disabled background, foreground and border. The class applies none of these itself;
 * they only store values for a style or template to read.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
    public class TextBoxEx : global::Microsoft.UI.Xaml.Controls.TextBox
    {
        public TextBoxEx()
        {
            // Makes the framework take this control's template from a style keyed to TextBoxEx
            // rather than to TextBox.
            DefaultStyleKey = typeof(TextBoxEx);
        }

        protected override void OnGotFocus(global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Selecting after the base handler means typing replaces the whole text; for example,
            // focusing a box holding "abc" and typing x leaves "x".
            SelectAll();
        }

        /// <summary>
        /// Registered with null metadata, so this and each brush below read as null until set.
        /// </summary>
        public static readonly DependencyProperty FocusedBackgroundProperty = DependencyProperty.Register(
            nameof(FocusedBackground), typeof(Brush), typeof(TextBoxEx), null);

        public Brush FocusedBackground
        {
            get { return (Brush)GetValue(FocusedBackgroundProperty); }
            set { SetValue(FocusedBackgroundProperty, value); }
        }

        public static readonly DependencyProperty FocusedForegroundProperty = DependencyProperty.Register(
            nameof(FocusedForeground), typeof(Brush), typeof(TextBoxEx), null);

        public Brush FocusedForeground
        {
            get { return (Brush)GetValue(FocusedForegroundProperty); }
            set { SetValue(FocusedForegroundProperty, value); }
        }

        public static readonly DependencyProperty FocusedBorderBrushProperty = DependencyProperty.Register(
            nameof(FocusedBorderBrush), typeof(Brush), typeof(TextBoxEx), null);

        public Brush FocusedBorderBrush
        {
            get { return (Brush)GetValue(FocusedBorderBrushProperty); }
            set { SetValue(FocusedBorderBrushProperty, value); }
        }

        public static readonly DependencyProperty DisabledBackgroundProperty = DependencyProperty.Register(
            nameof(DisabledBackground), typeof(Brush), typeof(TextBoxEx), null);

        public Brush DisabledBackground
        {
            get { return (Brush)GetValue(DisabledBackgroundProperty); }
            set { SetValue(DisabledBackgroundProperty, value); }
        }

        public static readonly DependencyProperty DisabledForegroundProperty = DependencyProperty.Register(
            nameof(DisabledForeground), typeof(Brush), typeof(TextBoxEx), null);

        public Brush DisabledForeground
        {
            get { return (Brush)GetValue(DisabledForegroundProperty); }
            set { SetValue(DisabledForegroundProperty, value); }
        }

        public static readonly DependencyProperty DisabledBorderBrushProperty = DependencyProperty.Register(
            nameof(DisabledBorderBrush), typeof(Brush), typeof(TextBoxEx), null);

        public Brush DisabledBorderBrush
        {
            get { return (Brush)GetValue(DisabledBorderBrushProperty); }
            set { SetValue(DisabledBorderBrushProperty, value); }
        }
    }
}
