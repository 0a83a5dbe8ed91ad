/*
 * Keeps the check box's caption, background, corner radius, alignment and foreground in step with
 * its checked and enabled state. Each registered property and each Checked, Unchecked,
 * Indeterminate and IsEnabledChanged event runs UpdateState, which recomputes every visual from
 * the current values, so the order in which changes arrive doesn't matter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.Controls
{
	/// <summary>
	/// Check box of a form field. Its content is the text of its state: TrueText when checked,
	/// FalseText when unchecked and IndeterminateText when the value is null.
	/// </summary>
	public class PhoneCheckBox : CheckBox
	{
		/// <summary>
		/// Registers a property whose change callback reruns UpdateState, so setting any of the
		/// texts or brushes refreshes the box at once.
		/// </summary>
		static DependencyProperty Reg<T>(string name, T defaultValue = default)
			=> DependencyProperty.Register(name, typeof(T), typeof(PhoneCheckBox), new PropertyMetadata(defaultValue, (d, e) => ((PhoneCheckBox)d).UpdateState()));

		public static readonly DependencyProperty TrueTextProperty = Reg<string>("TrueText");
		public static readonly DependencyProperty FalseTextProperty = Reg<string>("FalseText");
		public static readonly DependencyProperty IndeterminateTextProperty = Reg<string>("IndeterminateText");
		public static readonly DependencyProperty EditorBackgroundProperty = Reg<Brush>("EditorBackground");
		public static readonly DependencyProperty DisabledForegroundProperty = Reg<Brush>("DisabledForeground");
		public static readonly DependencyProperty BorderCornerRadiusProperty = Reg<CornerRadius>("BorderCornerRadius");

		/// <summary>
		/// Holds the foreground saved while DisabledForeground is shown; it is null whenever the
		/// normal foreground is in place.
		/// </summary>
		Brush m_foreground;

		public PhoneCheckBox()
		{
			// A user click toggles only between checked and unchecked; UpdateState still maps a
			// null IsChecked to IndeterminateText.
			IsThreeState = false;
			Checked += (s, e) => UpdateState();
			Unchecked += (s, e) => UpdateState();
			Indeterminate += (s, e) => UpdateState();
			IsEnabledChanged += (s, e) => UpdateState();
		}

		void UpdateState()
		{
			// A null IsChecked falls back to FalseText when IndeterminateText is unset.
			Content = IsChecked == true ? TrueText : IsChecked == false ? FalseText : (IndeterminateText ?? FalseText);
			Background = EditorBackground;
			CornerRadius = BorderCornerRadius;
			// EditorAlignment is a plain property, so a new value shows only at the next state or
			// property change.
			HorizontalContentAlignment = EditorAlignment;
			if (!IsEnabled && DisabledForeground != null)
			{
				// Saved only on the first disabled pass, so repeated updates while disabled don't
				// replace the original brush with DisabledForeground.
				if (m_foreground == null)
					m_foreground = Foreground;
				Foreground = DisabledForeground;
			}
			else if (m_foreground != null)
			{
				// Restores the saved brush when the box is enabled again, or when
				// DisabledForeground is cleared while disabled. It then drops the saved brush so
				// later changes aren't undone.
				Foreground = m_foreground;
				m_foreground = null;
			}
		}

		/// <summary>Horizontal alignment of the box and its text within the field.</summary>
		public HorizontalAlignment EditorAlignment { get; set; } = HorizontalAlignment.Left;

		/// <summary>Folder of custom "0" (unchecked) and "1" (checked) images; null for the default look.</summary>
		public string ImageBasePath { get; set; }

		public string TrueText { get => (string)GetValue(TrueTextProperty); set => SetValue(TrueTextProperty, value); }
		public string FalseText { get => (string)GetValue(FalseTextProperty); set => SetValue(FalseTextProperty, value); }
		public string IndeterminateText { get => (string)GetValue(IndeterminateTextProperty); set => SetValue(IndeterminateTextProperty, value); }
		public Brush EditorBackground { get => (Brush)GetValue(EditorBackgroundProperty); set => SetValue(EditorBackgroundProperty, value); }
		public Brush DisabledForeground { get => (Brush)GetValue(DisabledForegroundProperty); set => SetValue(DisabledForegroundProperty, value); }
		public CornerRadius BorderCornerRadius { get => (CornerRadius)GetValue(BorderCornerRadiusProperty); set => SetValue(BorderCornerRadiusProperty, value); }
	}
}
