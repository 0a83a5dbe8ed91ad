/*
 * Edits a nullable decimal through a text box with optional step buttons, all built in code and
 * placed into a one-presenter template when it is applied. Typed text is parsed only on Enter or
 * focus loss (CommitText), and button clicks go through Step; both end in SetNumber, which rounds
 * and clamps before writing Value and redrawing the text. Changes to Value, NullText,
 * DecimalPlaces or FormatString redraw the text through ShowValue. Every other registered
 * property, a focus change or an enabled change reruns OnStateChanged for colors and button
 * layout.
 */
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.Controls
{
	/// <summary>
	/// Numeric editor: a text box with optional up/down buttons. The value is a decimal (or null
	/// when IsNullable) kept within Minimum..Maximum and rounded to DecimalPlaces.
	/// </summary>
	public class PhoneSpinControl : Control
	{
		/// <summary>
		/// Properties registered without their own callback rerun OnStateChanged on change.
		/// </summary>
		static DependencyProperty Reg<T>(string name, T defaultValue = default, PropertyChangedCallback changed = null)
			=> DependencyProperty.Register(name, typeof(T), typeof(PhoneSpinControl), new PropertyMetadata(defaultValue, changed ?? ((d, e) => ((PhoneSpinControl)d).OnStateChanged())));

		/// <summary>
		/// Typed as object; CurrentValue converts whatever is stored to a decimal on each read.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = Reg<object>("Value", null, (d, e) => ((PhoneSpinControl)d).ShowValue());
		public static readonly DependencyProperty IsNullableProperty = Reg("IsNullable", true);
		public static readonly DependencyProperty NullTextProperty = Reg<string>("NullText", null, (d, e) => ((PhoneSpinControl)d).ShowValue());
		public static readonly DependencyProperty TextAlignmentProperty = Reg("TextAlignment", TextAlignment.Left);
		public static readonly DependencyProperty InputScopeProperty = Reg<InputScope>("InputScope");
		public static readonly DependencyProperty FocusedBackgroundProperty = Reg<Brush>("FocusedBackground");
		public static readonly DependencyProperty FocusedForegroundProperty = Reg<Brush>("FocusedForeground");
		public static readonly DependencyProperty FocusedBorderBrushProperty = Reg<Brush>("FocusedBorderBrush");
		public static readonly DependencyProperty FocusedBorderThicknessProperty = Reg<Thickness>("FocusedBorderThickness");
		public static readonly DependencyProperty DisabledBackgroundProperty = Reg<Brush>("DisabledBackground");
		public static readonly DependencyProperty DisabledForegroundProperty = Reg<Brush>("DisabledForeground");
		public static readonly DependencyProperty DisabledBorderBrushProperty = Reg<Brush>("DisabledBorderBrush");
		public static readonly DependencyProperty BorderCornerRadiusProperty = Reg<CornerRadius>("BorderCornerRadius");
		/// <summary>
		/// Total width of both buttons: each button gets half, so the default 80 gives two 40-pixel
		/// buttons.
		/// </summary>
		public static readonly DependencyProperty ButtonWidthProperty = Reg("ButtonWidth", 80.0);
		public static readonly DependencyProperty ButtonHeightProperty = Reg("ButtonHeight", double.NaN);
		public static readonly DependencyProperty IsUpDownProperty = Reg("IsUpDown", true);
		public static readonly DependencyProperty UpDownAlignProperty = Reg("UpDownAlign", PhoneSpinControlUpDownAlign.Right);
		public static readonly DependencyProperty MinimumProperty = Reg<decimal?>("Minimum");
		public static readonly DependencyProperty MaximumProperty = Reg<decimal?>("Maximum");
		public static readonly DependencyProperty DecimalPlacesProperty = Reg("DecimalPlaces", 2, (d, e) => ((PhoneSpinControl)d).ShowValue());
		public static readonly DependencyProperty FormatStringProperty = Reg<string>("FormatString", null, (d, e) => ((PhoneSpinControl)d).ShowValue());
		public static readonly DependencyProperty IncrementProperty = Reg("Increment", 1m);

		readonly Grid m_root = new Grid();
		readonly TextBox m_text = new TextBox();
		readonly Button m_up = new Button { Content = "+" };
		readonly Button m_down = new Button { Content = "\u2212" };
		/// <summary>
		/// True while the inner text box has focus; OnStateChanged picks the focused brushes from
		/// it.
		/// </summary>
		bool m_hasFocus;

		public PhoneSpinControl()
		{
			// Three columns: buttons on the left (auto), the text box in the middle taking the
			// rest, and buttons on the right (auto).
			m_root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			m_root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			m_root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			m_root.Children.Add(m_text);
			m_root.Children.Add(m_up);
			m_root.Children.Add(m_down);
			m_up.Click += (s, e) => Step(+1);
			m_down.Click += (s, e) => Step(-1);
			m_text.GotFocus += (s, e) => { m_hasFocus = true; OnStateChanged(); };
			// Commits before restyling, so a typed value is parsed and rounded as soon as the box
			// is left.
			m_text.LostFocus += (s, e) => { m_hasFocus = false; CommitText(); OnStateChanged(); };
			m_text.KeyUp += (s, e) => { if (e.Key == Windows.System.VirtualKey.Enter) CommitText(); };
			// The template is only a ContentPresenter named Host; OnApplyTemplate places the grid
			// built here into it.
			Template = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
				"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><ContentPresenter x:Name='Host'/></ControlTemplate>");
			IsEnabledChanged += (s, e) => OnStateChanged();
		}

		protected override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("Host") is ContentPresenter host)
				host.Content = m_root;
			// Pushes text and styling once the grid is hosted, so values set before that are
			// shown.
			ShowValue();
			OnStateChanged();
		}

		public void SetFocus()
		{
			m_text.Focus(FocusState.Programmatic);
		}

		/// <summary>Re-applies colors, border and button layout for the current focus and enabled state.</summary>
		public void OnStateChanged()
		{
			// Each brush follows the same precedence: the disabled brush when disabled and set,
			// else the focused brush when focused and set, else the control's own brush.
			m_text.Background = !IsEnabled && DisabledBackground != null ? DisabledBackground : m_hasFocus && FocusedBackground != null ? FocusedBackground : Background;
			m_text.Foreground = !IsEnabled && DisabledForeground != null ? DisabledForeground : m_hasFocus && FocusedForeground != null ? FocusedForeground : Foreground;
			m_text.BorderBrush = !IsEnabled && DisabledBorderBrush != null ? DisabledBorderBrush : m_hasFocus && FocusedBorderBrush != null ? FocusedBorderBrush : BorderBrush;
			// Focus swaps in FocusedBorderThickness whether or not it was set; its default is a
			// zero thickness.
			m_text.BorderThickness = m_hasFocus ? FocusedBorderThickness : BorderThickness;
			m_text.CornerRadius = BorderCornerRadius;
			m_text.TextAlignment = TextAlignment;
			m_text.FontFamily = FontFamily;
			m_text.FontSize = FontSize;
			m_text.FontWeight = FontWeight;
			m_text.Padding = Padding;
			// Disabling makes the text read-only and, below, hides the buttons, so neither the
			// user's typing nor stepping can change Value.
			m_text.IsReadOnly = !IsEnabled;
			if (InputScope != null)
				m_text.InputScope = InputScope;
			var align = UpDownAlign;
			bool buttons = IsUpDown && align != PhoneSpinControlUpDownAlign.None && IsEnabled;
			foreach (var b in new[] { m_up, m_down })
			{
				b.Visibility = buttons ? Visibility.Visible : Visibility.Collapsed;
				b.Width = ButtonWidth / 2;
				b.Height = ButtonHeight;
			}
			Grid.SetColumn(m_text, 1);
			// UpDownAlign is tested as flags: HorizontalSplit puts minus to the left of the text
			// and plus to its right.
			if ((align & PhoneSpinControlUpDownAlign.HorizontalSplit) != 0)
			{
				Grid.SetColumn(m_down, 0);
				Grid.SetColumn(m_up, 2);
			}
			else
			{
				// Otherwise both buttons share one column, left when the Left flag is set and
				// right in any other case, with minus aligned left and plus aligned right inside
				// it.
				int column = (align & PhoneSpinControlUpDownAlign.Left) != 0 ? 0 : 2;
				Grid.SetColumn(m_down, column);
				Grid.SetColumn(m_up, column);
				m_down.HorizontalAlignment = HorizontalAlignment.Left;
				m_up.HorizontalAlignment = HorizontalAlignment.Right;
			}
		}

		decimal? CurrentValue
		{
			get
			{
				object v = Value;
				if (v == null)
					return null;
				// Converts with the current culture; a stored value that fails with a format or
				// cast error reads as null instead of throwing.
				try { return Convert.ToDecimal(v, CultureInfo.CurrentCulture); }
				catch (FormatException) { return null; }
				catch (InvalidCastException) { return null; }
			}
		}

		/// <summary>Shows the current value again (after a format or culture change).</summary>
		public void UpdateText() => ShowValue();

		/// <summary>
		/// Without FormatString it formats with N and DecimalPlaces digits: 1234.5 with
		/// DecimalPlaces 2 shows as 1,234.50 under an en-US culture. A negative DecimalPlaces acts
		/// as 0.
		/// </summary>
		void ShowValue()
		{
			decimal? v = CurrentValue;
			if (v == null)
				m_text.Text = NullText ?? string.Empty;
			else
				m_text.Text = v.Value.ToString(string.IsNullOrEmpty(FormatString) ? "N" + Math.Max(0, DecimalPlaces) : FormatString, CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Parses with NumberStyles.Number in the current culture, so grouped text like the output
		/// of ShowValue parses back. Text that fails to parse is discarded by redrawing the last
		/// value.
		/// </summary>
		void CommitText()
		{
			string text = m_text.Text?.Trim();
			// Clearing the box or leaving NullText in it sets null, which SetNumber turns into
			// Minimum or 0 when the control is not nullable.
			if (string.IsNullOrEmpty(text) || text == NullText)
				SetNumber(null);
			else if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal d))
				SetNumber(d);
			else
				ShowValue();
		}

		void Step(int direction)
		{
			// A null value steps from Minimum, or from 0 without one. With Minimum 5 and Increment
			// 1, the first up click gives 6; the first down click gives 4, which SetNumber then
			// clamps to 5.
			SetNumber((CurrentValue ?? Minimum ?? 0m) + direction * Increment);
		}

		void SetNumber(decimal? value)
		{
			// A non-nullable control never stores null; the fallback is Minimum, or 0.
			if (value == null && !IsNullable)
				value = Minimum ?? 0m;
			if (value != null)
			{
				// Decimal rounding accepts at most 28 places, so the places are clamped to 0..28.
				// Math.Round here rounds midpoints to even, so 2.345 with 2 places gives 2.34.
				decimal v = Math.Round(value.Value, Math.Max(0, Math.Min(28, DecimalPlaces)));
				// Clamping follows rounding: 7.456 with 2 places and Maximum 7.4 rounds to 7.46
				// and is then cut to 7.4.
				if (Minimum.HasValue && v < Minimum.Value) v = Minimum.Value;
				if (Maximum.HasValue && v > Maximum.Value) v = Maximum.Value;
				value = v;
			}
			Value = value;
			// Redraws unconditionally, so the box shows the rounded, clamped value even if
			// assigning Value raised no change.
			ShowValue();
		}

		public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
		public bool IsNullable { get => (bool)GetValue(IsNullableProperty); set => SetValue(IsNullableProperty, value); }
		public string NullText { get => (string)GetValue(NullTextProperty); set => SetValue(NullTextProperty, value); }
		public TextAlignment TextAlignment { get => (TextAlignment)GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }
		public InputScope InputScope { get => (InputScope)GetValue(InputScopeProperty); set => SetValue(InputScopeProperty, value); }
		public Brush FocusedBackground { get => (Brush)GetValue(FocusedBackgroundProperty); set => SetValue(FocusedBackgroundProperty, value); }
		public Brush FocusedForeground { get => (Brush)GetValue(FocusedForegroundProperty); set => SetValue(FocusedForegroundProperty, value); }
		public Brush FocusedBorderBrush { get => (Brush)GetValue(FocusedBorderBrushProperty); set => SetValue(FocusedBorderBrushProperty, value); }
		public Thickness FocusedBorderThickness { get => (Thickness)GetValue(FocusedBorderThicknessProperty); set => SetValue(FocusedBorderThicknessProperty, value); }
		public Brush DisabledBackground { get => (Brush)GetValue(DisabledBackgroundProperty); set => SetValue(DisabledBackgroundProperty, value); }
		public Brush DisabledForeground { get => (Brush)GetValue(DisabledForegroundProperty); set => SetValue(DisabledForegroundProperty, value); }
		public Brush DisabledBorderBrush { get => (Brush)GetValue(DisabledBorderBrushProperty); set => SetValue(DisabledBorderBrushProperty, value); }
		public CornerRadius BorderCornerRadius { get => (CornerRadius)GetValue(BorderCornerRadiusProperty); set => SetValue(BorderCornerRadiusProperty, value); }
		public double ButtonWidth { get => (double)GetValue(ButtonWidthProperty); set => SetValue(ButtonWidthProperty, value); }
		public double ButtonHeight { get => (double)GetValue(ButtonHeightProperty); set => SetValue(ButtonHeightProperty, value); }
		public bool IsUpDown { get => (bool)GetValue(IsUpDownProperty); set => SetValue(IsUpDownProperty, value); }
		public PhoneSpinControlUpDownAlign UpDownAlign { get => (PhoneSpinControlUpDownAlign)GetValue(UpDownAlignProperty); set => SetValue(UpDownAlignProperty, value); }
		public decimal? Minimum { get => (decimal?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
		public decimal? Maximum { get => (decimal?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
		/// <summary>
		/// Sets the number of places both for rounding in SetNumber and for the default N format in
		/// ShowValue.
		/// </summary>
		public int DecimalPlaces { get => (int)GetValue(DecimalPlacesProperty); set => SetValue(DecimalPlacesProperty, value); }
		public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }
		public decimal Increment { get => (decimal)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }
	}
}
