/*
 * Shows a value as read-only text inside a border built in code and hosted by a one-presenter
 * template. Every registered property, the enabled state and changes to the inherited Foreground,
 * Background and Padding rerun UpdateText. UpdateText copies the formatted text and all visual
 * settings onto the inner TextBlock and Border in one pass.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace Renvaren.Controls
{
	/// <summary>
	/// Read-only text of a form field: the value formatted with FormatString (NullText for no
	/// value), drawn in a border that takes the disabled colors when the control is disabled.
	/// </summary>
	public class PhoneTextControl : Control
	{
		/// <summary>
		/// Each property registered here reruns UpdateText when it changes.
		/// </summary>
		static DependencyProperty Reg<T>(string name, T defaultValue = default)
			=> DependencyProperty.Register(name, typeof(T), typeof(PhoneTextControl), new PropertyMetadata(defaultValue, (d, e) => ((PhoneTextControl)d).UpdateText()));

		public static readonly DependencyProperty TextProperty = Reg<object>("Text");
		public static readonly DependencyProperty TextWrappingProperty = Reg("TextWrapping", TextWrapping.NoWrap);
		public static readonly DependencyProperty TextTrimmingProperty = Reg("TextTrimming", TextTrimming.None);
		public static readonly DependencyProperty FormatStringProperty = Reg<string>("FormatString");
		public static readonly DependencyProperty NullTextProperty = Reg<string>("NullText");
		public static readonly DependencyProperty DisabledBackgroundProperty = Reg<Brush>("DisabledBackground");
		public static readonly DependencyProperty DisabledForegroundProperty = Reg<Brush>("DisabledForeground");
		public static readonly DependencyProperty DisabledBorderBrushProperty = Reg<Brush>("DisabledBorderBrush");
		public static readonly DependencyProperty TextDecorationsProperty = Reg("TextDecorations", Windows.UI.Text.TextDecorations.None);

		readonly Border m_border = new Border();
		/// <summary>
		/// Centered vertically so a single line sits in the middle of a taller field.
		/// </summary>
		readonly TextBlock m_text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

		public PhoneTextControl()
		{
			m_border.Child = m_text;
			Template = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
				"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><ContentPresenter x:Name='Host'/></ControlTemplate>");
			IsEnabledChanged += (s, e) => UpdateText();
			// Foreground, Background and Padding belong to Control and can't take a callback
			// through Reg, so they are watched here. BorderBrush, BorderThickness and
			// HorizontalContentAlignment are not watched and take effect only at the next
			// UpdateText.
			RegisterPropertyChangedCallback(ForegroundProperty, (s, p) => UpdateText());
			RegisterPropertyChangedCallback(BackgroundProperty, (s, p) => UpdateText());
			RegisterPropertyChangedCallback(PaddingProperty, (s, p) => UpdateText());
		}

		protected override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("Host") is ContentPresenter host)
				host.Content = m_border;
			// Pushes values that were set before the border was hosted.
			UpdateText();
		}

		/// <summary>The text shown: the formatted value, or NullText when there is no value.</summary>
		public string FormattedText
		{
			get
			{
				object value = Text;
				// Null and the empty string both count as no value; a whitespace-only string is
				// shown as it is.
				if (value == null || (value is string s && s.Length == 0))
					return NullText ?? string.Empty;
				// FormatString applies only to IFormattable values, with a null provider so the
				// current culture is used: 3.5 with "0.00" gives 3.50. Other values ignore it and
				// use ToString.
				if (!string.IsNullOrEmpty(FormatString) && value is IFormattable f)
					return f.ToString(FormatString, null);
				return value.ToString();
			}
		}

		void UpdateText()
		{
			m_text.Text = FormattedText;
			m_text.TextWrapping = TextWrapping;
			m_text.TextTrimming = TextTrimming;
			m_text.TextDecorations = TextDecorations;
			// Maps the content alignment to text alignment: Right and Center carry over, while
			// Left and Stretch both give left-aligned text.
			m_text.TextAlignment = HorizontalContentAlignment == HorizontalAlignment.Right ? TextAlignment.Right
				: HorizontalContentAlignment == HorizontalAlignment.Center ? TextAlignment.Center : TextAlignment.Left;
			// Each brush takes its disabled variant only when the control is disabled and that
			// variant is set; otherwise it takes the control's own brush.
			m_text.Foreground = !IsEnabled && DisabledForeground != null ? DisabledForeground : Foreground;
			m_border.Background = !IsEnabled && DisabledBackground != null ? DisabledBackground : Background;
			m_border.BorderBrush = !IsEnabled && DisabledBorderBrush != null ? DisabledBorderBrush : BorderBrush;
			m_border.BorderThickness = BorderThickness;
			m_border.Padding = Padding;
		}

		public object Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public TextWrapping TextWrapping { get => (TextWrapping)GetValue(TextWrappingProperty); set => SetValue(TextWrappingProperty, value); }
		public TextTrimming TextTrimming { get => (TextTrimming)GetValue(TextTrimmingProperty); set => SetValue(TextTrimmingProperty, value); }
		public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }
		public string NullText { get => (string)GetValue(NullTextProperty); set => SetValue(NullTextProperty, value); }
		public Brush DisabledBackground { get => (Brush)GetValue(DisabledBackgroundProperty); set => SetValue(DisabledBackgroundProperty, value); }
		public Brush DisabledForeground { get => (Brush)GetValue(DisabledForegroundProperty); set => SetValue(DisabledForegroundProperty, value); }
		public Brush DisabledBorderBrush { get => (Brush)GetValue(DisabledBorderBrushProperty); set => SetValue(DisabledBorderBrushProperty, value); }
		public TextDecorations TextDecorations { get => (TextDecorations)GetValue(TextDecorationsProperty); set => SetValue(TextDecorationsProperty, value); }
	}
}
