using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Windows.Foundation;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Resources;
using WinRT.Interop;

using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Renvaren.UI;


namespace Renvaren.Controls
{
    /// <summary>
    /// DetailItem implementation for displaying numeric values along with the <see cref="PhoneSpinControl"/> control.
    /// </summary>
    public class DetailItemNumeric : DetailItem
    {
        /// <summary>
        /// Identifies the ButtonWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty ButtonWidthProperty = DependencyProperty.Register("ButtonWidth", typeof(double), typeof(DetailItemNumeric), new PropertyMetadata(80.0));

        /// <summary>
        /// Identifies the ButtonHeight dependency property.
        /// </summary>
        public static readonly DependencyProperty ButtonHeightProperty = DependencyProperty.Register("ButtonHeight", typeof(double), typeof(DetailItemNumeric), new PropertyMetadata(double.NaN));

        /// <summary>
        /// Identifies the IsUpDown dependency property.
        /// </summary>
        public static readonly DependencyProperty IsUpDownProperty = DependencyProperty.Register("IsUpDown", typeof(bool), typeof(DetailItemNumeric), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the UpDownAlign dependency property.
        /// </summary>
        public static readonly DependencyProperty UpDownAlignProperty = DependencyProperty.Register("UpDownAlign", typeof(PhoneSpinControlUpDownAlign), typeof(DetailItemNumeric), new PropertyMetadata(PhoneSpinControlUpDownAlign.Right));

        /// <summary>
        /// Identifies the Minimum dependency property.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(DetailItemNumeric), new PropertyMetadata(double.NaN));

        /// <summary>
        /// Identifies the Maximum dependency property.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(DetailItemNumeric), new PropertyMetadata(double.NaN));

        /// <summary>
        /// Identifies the DecimalPlaces dependency property.
        /// </summary>
        public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register("DecimalPlaces", typeof(int), typeof(DetailItemNumeric), new PropertyMetadata((int)2));

        /// <summary>
        /// Identifies the Increment dependency property.
        /// </summary>
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(double), typeof(DetailItemNumeric), new PropertyMetadata(1.0));

        /// <summary>
        /// Identifies the InputScope dependency property.
        /// </summary>
        public static readonly DependencyProperty InputScopeProperty = DependencyProperty.Register("InputScope", typeof(InputScope), typeof(DetailItemNumeric), null);

        /// <summary>
        /// Holds a focus request made before the editor existed. Ctrl_Loaded honours it once the
        /// control is in the visual tree and then clears it.
        /// </summary>
        private bool m_takeFocus;

        /// <summary>
        /// Constructs the editor.
        /// </summary>
        /// <returns><see cref="FrameworkElement"/> object of the constructed numeric editor.</returns>
        protected override FrameworkElement ConstructEditor()
        {
            // Every binding below also sets Source to this item explicitly, so the bindings keep
            // working even if the DataContext is later replaced.
            PhoneSpinControl Ctrl = new PhoneSpinControl()
            {
                DataContext = this
            };

            // The value binding is the only two-way one, so edits typed or stepped in the spin
            // control flow back into EditorValue. All other bindings here use the default one-way
            // mode and only push item settings into the control.
            Ctrl.SetBinding(PhoneSpinControl.ValueProperty, new Binding() { Source = this, Path =  new PropertyPath("EditorValue"), Mode = BindingMode.TwoWay });

            // Binding paths are plain strings resolved at run time. Renaming one of the item's
            // properties breaks its binding without a compile error.
            Ctrl.SetBinding(PhoneSpinControl.ButtonWidthProperty, new Binding() { Source = this, Path = new PropertyPath("ButtonWidth") });
            Ctrl.SetBinding(PhoneSpinControl.ButtonHeightProperty, new Binding() { Source = this, Path = new PropertyPath("ButtonHeight") });
            Ctrl.SetBinding(PhoneSpinControl.IsUpDownProperty, new Binding() { Source = this, Path = new PropertyPath("IsUpDown") });
            Ctrl.SetBinding(PhoneSpinControl.UpDownAlignProperty, new Binding() { Source = this, Path = new PropertyPath("UpDownAlign") });
            Ctrl.SetBinding(PhoneSpinControl.MinimumProperty, new Binding() { Source = this, Path = new PropertyPath("Minimum") });
            Ctrl.SetBinding(PhoneSpinControl.MaximumProperty, new Binding() { Source = this, Path = new PropertyPath("Maximum") });
            Ctrl.SetBinding(PhoneSpinControl.IncrementProperty, new Binding() { Source = this, Path = new PropertyPath("Increment") });
            // NullText, IsNullable and FormatString are not declared in this class and are
            // resolved on the item through the binding path.
            Ctrl.SetBinding(PhoneSpinControl.NullTextProperty, new Binding() { Source = this, Path = new PropertyPath("NullText") });
            Ctrl.SetBinding(PhoneSpinControl.IsNullableProperty, new Binding() { Source = this, Path = new PropertyPath("IsNullable") });
            Ctrl.SetBinding(PhoneSpinControl.DecimalPlacesProperty, new Binding() { Source = this, Path = new PropertyPath("DecimalPlaces") });
            Ctrl.SetBinding(PhoneSpinControl.FormatStringProperty, new Binding() { Source = this, Path = new PropertyPath("FormatString") });
            Ctrl.SetBinding(PhoneSpinControl.InputScopeProperty, new Binding() { Source = this, Path = new PropertyPath("InputScope") });
            // The Editor* look settings shared by all detail items are bound one way, so the spin
            // control follows later changes to them.
            Ctrl.SetBinding(PhoneSpinControl.ForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorForeground") });
            Ctrl.SetBinding(PhoneSpinControl.BorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderThickness") });
            Ctrl.SetBinding(PhoneSpinControl.BorderCornerRadiusProperty, new Binding() { Source = this, Path = new PropertyPath("EditorCornerRadius") });
            Ctrl.SetBinding(PhoneSpinControl.PaddingProperty, new Binding() { Source = this, Path = new PropertyPath("EditorPadding") });
            Ctrl.SetBinding(PhoneSpinControl.MarginProperty, new Binding() { Source = this, Path = new PropertyPath("EditorMargin") });
            Ctrl.SetBinding(PhoneSpinControl.FontFamilyProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontFamily") });
            Ctrl.SetBinding(PhoneSpinControl.FontSizeProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontSize") });
            Ctrl.SetBinding(PhoneSpinControl.FontWeightProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontWeight") });
            Ctrl.SetBinding(PhoneSpinControl.BackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });
            Ctrl.SetBinding(PhoneSpinControl.BorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderBrush") });
            Ctrl.SetBinding(PhoneSpinControl.FocusedBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBackground") });
            Ctrl.SetBinding(PhoneSpinControl.FocusedBorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBorderBrush") });
            Ctrl.SetBinding(PhoneSpinControl.FocusedBorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBorderThickness") });
            Ctrl.SetBinding(PhoneSpinControl.DisabledForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledForeground") });
            Ctrl.SetBinding(PhoneSpinControl.DisabledBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledBackground") });
            Ctrl.SetBinding(PhoneSpinControl.DisabledBorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledBorderBrush") });
            // TextAlignment is copied once instead of bound, so it keeps this value until
            // ApplyStyle copies it again. Any later change to EditorTextAlignment reaches the
            // editor only through a style application.
            Ctrl.TextAlignment = this.EditorTextAlignment;

            // The handler is attached before the control is returned, so it is in place before the
            // control can first be loaded.
            Ctrl.Loaded += Ctrl_Loaded;
            // Stored before the control is returned and before it can load. TakeFocus, Ctrl_Loaded
            // and ApplyStyle all read this property and treat null as "editor not built yet".
            this.EditorControl = Ctrl;
            return Ctrl;
        }

        /// <summary>
        /// Applies the specified style on the editor.
        /// </summary>
        /// <param name="style">New style to apply on the editor.</param>
        protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
        {
            // The base style is applied first, and the alignment is re-copied afterwards because
            // it is not bound. Without this step a style change would leave the editor with the
            // alignment it had at construction.
            base.ApplyStyle(style);

            // Styles may be applied before the editor is constructed. In that case there is
            // nothing to update, and ConstructEditor picks up the current alignment later.
            PhoneSpinControl ctrl = this.EditorControl;
            if (ctrl != null)
            {
                ctrl.TextAlignment = this.EditorTextAlignment;
                // The editor is asked to refresh its state after the new settings are in place, so
                // the change shows without waiting for a focus or enable change.
                ctrl.OnStateChanged();
            }
        }

        /// <summary>
        /// Loaded can fire again whenever the control re-enters the visual tree. Clearing the flag
        /// after use makes one pending request move focus only once.
        /// </summary>
        void Ctrl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_takeFocus)
            {
                // EditorControl is already assigned when Loaded fires, so this call reaches
                // SetFocus and does not just set the flag again.
                this.TakeFocus();
                m_takeFocus = false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DetailItemNumeric"/> class.
        /// </summary>
        public DetailItemNumeric()
        {
        }
        /// <summary>
        /// Sets the focus to the editor control.
        /// </summary>
        public void TakeFocus()
        {
            // Before ConstructEditor has run this is null. The request is then remembered and
            // applied by Ctrl_Loaded.
            PhoneSpinControl ctrl = this.EditorControl;
            if (ctrl != null)
                ctrl.SetFocus();
            else
                m_takeFocus = true;
        }
        /// <summary>
        /// Gets the numeric editor of the item.
        /// </summary>
        public PhoneSpinControl EditorControl { get; private set; }

        /// <summary>
        /// Gets or sets the width of both buttons which allows increments and decrements of the value.
        /// </summary>
        /// <value>Width of the buttons.</value>
        public double ButtonWidth
        {
            get { return (double)GetValue(ButtonWidthProperty); }
            set { SetValue(ButtonWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the height of the buttons.
        /// </summary>
        /// <value>Height of the buttons.</value>
        /// <remarks>If is set to double.NaN (default value), buttons use the height of the editor.</remarks>
        public double ButtonHeight
        {
            get { return (double)GetValue(ButtonHeightProperty); }
            set { SetValue(ButtonHeightProperty, value); }
        }

        /// <summary>
        /// Gets or sets if editor containing two buttons for incrementing and decrementing of the value.
        /// </summary>
        /// <value>True if the <see cref="PhoneSpinControl"/> editor uses two buttons for incrementing and decrementing.</value>
        /// <remarks><see cref="UpDownAlign"/> property can be used to specify the desired layout of the buttons.</remarks>
        public bool IsUpDown
        {
            get { return (bool)GetValue(IsUpDownProperty); }
            set { SetValue(IsUpDownProperty, value); }
        }

        /// <summary>
        /// Gets or sets aligment value for up down buttons if <see cref="IsUpDown"/> is true.
        /// </summary>
        /// <value>One of the <see cref="PhoneSpinControlUpDownAlign"/> values that specifies the alignment behavior of the buttons.</value>
        public PhoneSpinControlUpDownAlign UpDownAlign
        {
            get { return (PhoneSpinControlUpDownAlign)GetValue(UpDownAlignProperty); }
            set { SetValue(UpDownAlignProperty, value); }
        }
        /// <summary>
        /// Gets or sets the minimum allowed value.
        /// </summary>
        /// <value>Minimum allowed value.</value>
        public decimal Minimum
        {
            get { double d = (double)GetValue(MinimumProperty); return double.IsNaN(d) || d <= (double)decimal.MinValue ? decimal.MinValue : (decimal)d; }
            set { SetValue(MinimumProperty, (double)value); }
        }

        /// <summary>
        /// Gets or sets the maximum allowed value.
        /// </summary>
        /// <value>Maximum allowed value.</value>
        public decimal Maximum
        {
            get { double d = (double)GetValue(MaximumProperty); return double.IsNaN(d) || d >= (double)decimal.MaxValue ? decimal.MaxValue : (decimal)d; }
            set { SetValue(MaximumProperty, (double)value); }
        }
        /// <summary>
        /// Gets or sets the amount of decimals that editor is displaying.
        /// </summary>
        /// <value>Number of visible decimals</value>
        public virtual int DecimalPlaces
        {
            get { return (int)GetValue(DecimalPlacesProperty); }
            set { SetValue(DecimalPlacesProperty, value); }
        }

        /// <summary>
        /// Gets or sets the value in which the number is incremented or decremented
        /// when the user presses on up or down buttons.
        /// </summary>
        /// <value>Increment value.</value>
        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        /// <summary>
        /// Gets or sets the <see cref="InputScope"/> for the editor.
        /// </summary>
        public InputScope InputScope
        {
            get { return (InputScope)GetValue(InputScopeProperty); }
            set { SetValue(InputScopeProperty, value); }
        }
    }

    /// <summary>
    /// DetailItem implementation for displaying password values along with the <see cref="PhonePasswordBox"/> control.
    /// </summary>
    public class DetailItemPasswordBox : DetailItem
    {
        /// <summary>
        /// Identifies the CaretBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty CaretBrushProperty = DependencyProperty.Register("CaretBrush", typeof(Brush), typeof(DetailItemPasswordBox), null);

        /// <summary>
        /// Identifies the MaxLength dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register("MaxLength", typeof(int), typeof(DetailItemPasswordBox), new PropertyMetadata(0));

        /// <summary>
        /// Identifies the Password dependency property.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(DetailItemPasswordBox), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Identifies the PasswordChar dependency property.
        /// </summary>
        public static readonly DependencyProperty PasswordCharProperty = DependencyProperty.Register("PasswordChar", typeof(string), typeof(DetailItemPasswordBox), new PropertyMetadata("*"));

        /// <summary>
        /// Initializes a new instance of the <see cref="DetailItemPasswordBox"/> class.
        /// </summary>
        public DetailItemPasswordBox()
        {
        }

        /// <summary>
        /// Constructs the editor.
        /// </summary>
        /// <returns>Constructed editor.</returns>
        protected override FrameworkElement ConstructEditor()
        {
            PhonePasswordBox Ctrl = new PhonePasswordBox()
            {
                DataContext = this
            };

            // Two-way, so characters entered in the password box are written back to EditorValue.
            Ctrl.SetBinding(PhonePasswordBox.PasswordProperty, new Binding() { Source = this, Path = new PropertyPath("EditorValue"), Mode  = BindingMode.TwoWay});
            Ctrl.SetBinding(PhonePasswordBox.CaretBrushProperty, new Binding() { Source = this, Path = new PropertyPath("CaretBrush") });
            Ctrl.SetBinding(PhonePasswordBox.MaxLengthProperty, new Binding() { Source = this, Path = new PropertyPath("MaxLength") });
            Ctrl.SetBinding(PhonePasswordBox.PasswordCharProperty, new Binding() { Source = this, Path = new PropertyPath("PasswordChar") });
            // These are the same shared look settings the numeric item binds, so both editors
            // follow one set of Editor* values.
            Ctrl.SetBinding(PhonePasswordBox.BorderCornerRadiusProperty, new Binding() { Source = this, Path = new PropertyPath("EditorCornerRadius") });
            Ctrl.SetBinding(PhonePasswordBox.BorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderThickness") });
            Ctrl.SetBinding(PhonePasswordBox.PaddingProperty, new Binding() { Source = this, Path = new PropertyPath("EditorPadding") });
            Ctrl.SetBinding(PhonePasswordBox.MarginProperty, new Binding() { Source = this, Path = new PropertyPath("EditorMargin") });
            Ctrl.SetBinding(PhonePasswordBox.FontFamilyProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontFamily") });
            Ctrl.SetBinding(PhonePasswordBox.FontSizeProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontSize") });
            Ctrl.SetBinding(PhonePasswordBox.FontWeightProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFontWeight") });
            Ctrl.SetBinding(PhonePasswordBox.ForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorForeground") });
            Ctrl.SetBinding(PhonePasswordBox.BackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBackground") });
            Ctrl.SetBinding(PhonePasswordBox.BorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorBorderBrush") });
            Ctrl.SetBinding(PhonePasswordBox.FocusedBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBackground") });
            Ctrl.SetBinding(PhonePasswordBox.FocusedBorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBorderBrush") });
            Ctrl.SetBinding(PhonePasswordBox.FocusedBorderThicknessProperty, new Binding() { Source = this, Path = new PropertyPath("EditorFocusedBorderThickness") });
            Ctrl.SetBinding(PhonePasswordBox.DisabledForegroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledForeground") });
            Ctrl.SetBinding(PhonePasswordBox.DisabledBackgroundProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledBackground") });
            Ctrl.SetBinding(PhonePasswordBox.DisabledBorderBrushProperty, new Binding() { Source = this, Path = new PropertyPath("EditorDisabledBorderBrush") });

            // Unlike the numeric item, nothing is stored here. EditorControl looks the editor up
            // each time it is read.
            return Ctrl;
        }

        /// <summary>
        /// Called when editor is constructed.
        /// </summary>
        protected override void OnConstructed()
        {
            // EditorControl is resolved through GetEditControl, so a null result means no password
            // editor was built and no handler is attached.
            PhonePasswordBox Ctrl = this.EditorControl;
            if (Ctrl != null)
            {
                // Focusing the password box starts edit preparation, so the item enters editing as
                // soon as the user moves into the field.
                Ctrl.GotFocus += this.control_GotFocus;
            }
            // The base call comes after the handler is attached, so the handler is already in
            // place when the base constructed-step runs.
            base.OnConstructed();
        }

        void control_GotFocus(object sender, RoutedEventArgs e)
        {
 	         // This runs on every focus gain, including focus returning to the box.
 	         OnPrepareEdit();
        }

        /// <summary>
        /// Gets the password editor of the item.
        /// </summary>
        public new PhonePasswordBox EditorControl
        {
            // The editor is looked up on each access rather than cached. The cast assumes the
            // editor built by ConstructEditor is a PhonePasswordBox.
            get { return (PhonePasswordBox)GetEditControl(typeof(PhonePasswordBox)); }
        }

        /// <summary>
        /// Gets or sets the color of the caret in all text boxes.
        /// </summary>
        /// <value>A <see cref="Brush"/> of  using the primary color of the theme.</value>
        /// <remarks>CaretBrush is a dependency property.</remarks>
        public Brush CaretBrush
        {
            get { return (Brush)GetValue(CaretBrushProperty); }
            set { SetValue(CaretBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the maximum length of the control text.
        /// </summary>
        /// <returns>Password maximum length.</returns>
        public int MaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the text that is currently displayed in the <see cref="PhonePasswordBox"/>.
        /// </summary>
        /// <returns>The password displayed by the password box.</returns>
        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value specifying the character to substitute for the characters in a <see cref="PhonePasswordBox"/> object.
        /// </summary>
        /// <returns>The character that is displayed instead of displaying the characters that are entered in the <see cref="PhonePasswordBox"/>.</returns>
        public string PasswordChar
        {
            get { return (string)GetValue(PasswordCharProperty); }
            set { SetValue(PasswordCharProperty, value); }
        }
    }
}
