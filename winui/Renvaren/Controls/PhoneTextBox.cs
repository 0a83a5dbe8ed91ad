/*
 * Extends TextBox with separate brush sets for a normal, focused and disabled look, plus a
 * placeholder and an optional clear button. Focus changes, enabled changes and writes to the
 * hiding IsReadOnly property call OnStateChanged. OnStateChanged derives the state from IsEnabled,
 * IsReadOnly and FocusState, paints the template's PhoneTextBorder and the text foreground, and
 * then refreshes the placeholder and clear button. Text changes refresh only the placeholder and
 * clear button. The Loaded handler captures the initial Foreground as the baseline used when
 * TextForeground is unset, and it calls OnStateChanged only when TextForeground is set.
 */
using System.ComponentModel.Design;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Renvaren.UI.WindowsRT;

namespace Renvaren.Controls
{
    public class PhoneTextBox : TextBox
    {
        public PhoneTextBox()
            :
            base()
        {
            DefaultStyleKey = typeof(PhoneTextBox);

            
            // Restyling comes before SelectAll. The whole text is selected on focus only for
            // single-line, editable boxes; multi-line and read-only boxes are not given a
            // select-all.
            this.GotFocus += (o, e) =>
            {
                OnStateChanged();
                if (!AcceptsReturn && !IsReadOnly)
                    this.SelectAll();
            };

          
            
            this.LostFocus += (o, e) =>
            {
                OnStateChanged();
            };

            this.IsEnabledChanged += (o, e) =>
            {
                OnStateChanged();
            };
          
            this.Loaded += PhoneTextBox_Loaded;
            this.TextChanged += PhoneTextBox_TextChanged;

            // One TextCommandBarFlyout instance serves both as the context menu and as the flyout
            // shown for a text selection.
            var flyout = new TextCommandBarFlyout();
            this.ContextFlyout = flyout;
            this.SelectionFlyout = flyout;
        }

        // Properties
        public bool IsReadOnly
        {
            get => base.IsReadOnly;
            set
            {
                if (base.IsReadOnly == value) return;

                base.IsReadOnly = value;
                OnStateChanged();
            }
        }

        private void PhoneTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholderVisibility();
        }

        /// <summary>
        /// Each template part is looked up on every call and skipped when absent, so before the
        /// template is applied this does nothing. The placeholder shows only when the box is
        /// unfocused and empty, which includes a disabled empty box. The clear button shows only
        /// when ShowClearButton is true and there is text. For example, focusing an empty box hides
        /// the placeholder, and typing one character with ShowClearButton on reveals the clear
        /// button.
        /// </summary>
        public void UpdatePlaceholderVisibility()
        {
            var placeholder = (TextBlock)GetTemplateChild("PlaceHolderBox");
            if (placeholder != null)
            {
                bool shouldShow = State != PhoneTextState.Focused && string.IsNullOrEmpty(Text);
                placeholder.Visibility = shouldShow
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            var clearButton = (Border)GetTemplateChild("ClearButton");
            if (clearButton != null)
            {
                bool shouldShow = ShowClearButton && !string.IsNullOrEmpty(Text);
                clearButton.Visibility = shouldShow
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Backed by a plain field rather than a dependency property, so it cannot be the target of
        /// a XAML binding; setting it refreshes the clear button immediately.
        /// </summary>
        public bool ShowClearButton
        {
            get { return m_showClearButton; }
            set
            {
                m_showClearButton = value;
                UpdatePlaceholderVisibility();
            }
        }


        private bool m_showClearButton = false;

        /// <summary>
        /// The clear button's Tapped handler is attached here because that template part exists
        /// only once the template has been applied.
        /// </summary>
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Border clearButton = (Border)GetTemplateChild("ClearButton");

            if (clearButton != null)
            {

                clearButton.Tapped += ClearButtonTapped;
            }
        }

        /// <summary>
        /// The first Loaded records Foreground as the baseline before the disabled brush can
        /// overwrite it. Later Loaded events keep the stored baseline, so reloading a disabled box
        /// does not turn the disabled brush into the baseline.
        /// </summary>
        private void PhoneTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (ForegroundBrush == null)
            {
                ForegroundBrush = Foreground;
            }

            if (!IsEnabled || IsReadOnly)
            {
                Foreground = DisabledForeground;
            }
            
            UpdatePlaceholderVisibility();

            // A full restyle runs here only when TextForeground is set; otherwise the disabled
            // foreground set above and the styling from earlier state changes remain.
            if (TextForeground != null)
                OnStateChanged();
        }


        /// <summary>
        /// Setting Text to empty raises TextChanged, which hides the clear button and, while the
        /// box is unfocused, shows the placeholder.
        /// </summary>
        private void ClearButtonTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            this.Text = string.Empty;
            BaseForm.Focus();
        }


        /// <summary>
        /// Disabled outranks Focused, so a read-only box that holds focus reports Disabled. Any
        /// FocusState other than Unfocused counts as Focused, whether it came from pointer,
        /// keyboard or code.
        /// </summary>
        public PhoneTextState State
        {
            get
            {
                if (!IsEnabled || IsReadOnly)
                    return PhoneTextState.Disabled;

                if (FocusState != FocusState.Unfocused)
                    return PhoneTextState.Focused;

                return PhoneTextState.Normal;
            }
        }

        /// <summary>
        /// Baseline foreground captured on the first Loaded and null until then.
        /// </summary>
        Brush ForegroundBrush = null;

        /// <summary>
        /// Updates the visual state of the TextBox to match the current <see cref="PhoneTextState" />
        ///  of the <see cref="PhoneTextBox" />.
        /// </summary>
        public virtual void OnStateChanged()
        {
            Border border = (Border)this.GetTemplateChild("PhoneTextBorder");
            if (border != null)
            {
                // The baseline prefers the Text* properties and falls back to the inherited
                // TextBox brushes; the Normal state uses these values as they are.
                var back = TextBackground ?? this.Background;
                var borderbrush = TextBorderBrush ?? this.BorderBrush;
                var Fore = TextForeground ?? ForegroundBrush;
                var BorderThickness = this.BorderThickness;

                switch (State)
                {
                    // The focused look replaces all four values, so a Focused* brush left unset is
                    // applied as null rather than falling back to the baseline.
                    case PhoneTextState.Focused:
                            back = FocusedBackground;
                            borderbrush = FocusedBorderBrush;
                            Fore = FocusedForeground;
                            BorderThickness = FocusedBorderThickness;
                        break;

                    // The disabled look keeps the normal BorderThickness and replaces the three
                    // brushes, again with no fallback when one of them is unset.
                    case PhoneTextState.Disabled:

                            back = DisabledBackground;
                            borderbrush = DisabledBorderBrush;
                            Fore = DisabledForeground;
                     
                        break;
                }

                border.Background = back;
                border.BorderBrush = borderbrush;
                border.BorderThickness = BorderThickness;

                UpdateForeground(Fore);
               
            }

            // This runs even when PhoneTextBorder is missing, so focus changes still toggle the
            // placeholder and the clear button.
            UpdatePlaceholderVisibility();
        }

        /// <summary>
        /// Passes the chosen foreground to Foreground through the RunOnUIThread helper instead of
        /// assigning it inline; a null brush is passed on as it is.
        /// </summary>
        void UpdateForeground(Brush fore)
        {
                this.RunOnUIThread(() =>
                {
                    this.Foreground = fore;
                });
        }

        // TextForeground Dependency Property
        public static readonly DependencyProperty TextForegroundProperty =
            DependencyProperty.Register("TextForeground", typeof(Brush), typeof(PhoneTextBox), null);

        // TextForeground Property
        public Brush TextForeground
        {
            get { return (Brush)GetValue(TextForegroundProperty); }
            set { SetValue(TextForegroundProperty, value); }
        }


        // TextBackground Dependency Property
        public static readonly DependencyProperty TextBackgroundProperty =
            DependencyProperty.Register("TextBackground", typeof(Brush), typeof(PhoneTextBox), null);

        // TextBackground Property
        public Brush TextBackground
        {
            get { return (Brush)GetValue(TextBackgroundProperty); }
            set { SetValue(TextBackgroundProperty, value); }
        }

        // TextBorderBrush Dependency Property
        public static readonly DependencyProperty TextBorderBrushProperty =
            DependencyProperty.Register("TextBorderBrush", typeof(Brush), typeof(PhoneTextBox), null);

        // TextBorderBrush Property
        public Brush TextBorderBrush
        {
            get { return (Brush)GetValue(TextBorderBrushProperty); }
            set { SetValue(TextBorderBrushProperty, value); }
        }

        // FocusedBackground Dependency Property
        public static readonly DependencyProperty FocusedBackgroundProperty =
            DependencyProperty.Register("FocusedBackground", typeof(Brush), typeof(PhoneTextBox), null);

        // FocusedBackground Property
        public Brush FocusedBackground
        {
            get { return (Brush)GetValue(FocusedBackgroundProperty); }
            set { SetValue(FocusedBackgroundProperty, value); }
        }

        // FocusedForeground Dependency Property
        public static readonly DependencyProperty FocusedForegroundProperty =
            DependencyProperty.Register("FocusedForeground", typeof(Brush), typeof(PhoneTextBox), null);

        // FocusedForeground Property
        public Brush FocusedForeground
        {
            get { return (Brush)GetValue(FocusedForegroundProperty); }
            set { SetValue(FocusedForegroundProperty, value); }
        }

        // FocusedBorderBrush Dependency Property
        public static readonly DependencyProperty FocusedBorderBrushProperty =
            DependencyProperty.Register("FocusedBorderBrush", typeof(Brush), typeof(PhoneTextBox), null);

        // FocusedBorderBrush Property
        public Brush FocusedBorderBrush
        {
            get { return (Brush)GetValue(FocusedBorderBrushProperty); }
            set { SetValue(FocusedBorderBrushProperty, value); }
        }

        // FocusedBorderThickness Dependency Property
        public static readonly DependencyProperty FocusedBorderThicknessProperty =
            DependencyProperty.Register("FocusedBorderThickness", typeof(Thickness), typeof(PhoneTextBox), null);

        // FocusedBorderThickness Property
        public Thickness FocusedBorderThickness
        {
            get { return (Thickness)GetValue(FocusedBorderThicknessProperty); }
            set { SetValue(FocusedBorderThicknessProperty, value); }
        }

        // DisabledBackground Dependency Property
        public static readonly DependencyProperty DisabledBackgroundProperty =
            DependencyProperty.Register("DisabledBackground", typeof(Brush), typeof(PhoneTextBox), null);

        // DisabledBackground Property
        public Brush DisabledBackground
        {
            get { return (Brush)GetValue(DisabledBackgroundProperty); }
            set { SetValue(DisabledBackgroundProperty, value); }
        }

        // DisabledForeground Dependency Property
        public static readonly DependencyProperty DisabledForegroundProperty =
            DependencyProperty.Register("DisabledForeground", typeof(Brush), typeof(PhoneTextBox), null);

        // DisabledForeground Property
        public Brush DisabledForeground
        {
            get { return (Brush)GetValue(DisabledForegroundProperty); }
            set { SetValue(DisabledForegroundProperty, value); }
        }

        // DisabledBorderBrush Dependency Property
        public static readonly DependencyProperty DisabledBorderBrushProperty =
            DependencyProperty.Register("DisabledBorderBrush", typeof(Brush), typeof(PhoneTextBox), null);

        // DisabledBorderBrush Property
        public Brush DisabledBorderBrush
        {
            get { return (Brush)GetValue(DisabledBorderBrushProperty); }
            set { SetValue(DisabledBorderBrushProperty, value); }
        }

        // BorderCornerRadius Dependency Property
        public static readonly DependencyProperty BorderCornerRadiusProperty =
            DependencyProperty.Register("BorderCornerRadius", typeof(CornerRadius), typeof(PhoneTextBox), new PropertyMetadata(new CornerRadius()));

        /// <summary>
        /// Defaults to a CornerRadius whose four radii are all zero.
        /// </summary>
        public CornerRadius BorderCornerRadius
        {
            get { return (CornerRadius)GetValue(BorderCornerRadiusProperty); }
            set { SetValue(BorderCornerRadiusProperty, value); }
        }

        public TextDecorations TextDecorations
        {
            get { return (TextDecorations)GetValue(TextDecorationsProperty); }
            set { SetValue(TextDecorationsProperty, value); }
        }

        /// <summary>
        /// Defaults to TextDecorations.None.
        /// </summary>
        public static readonly DependencyProperty TextDecorationsProperty =
                     DependencyProperty.Register("TextDecorations", typeof(TextDecorations), typeof(PhoneTextBox), new PropertyMetadata(TextDecorations.None));

    }
}
