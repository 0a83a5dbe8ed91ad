/*
 * Shows a minute count as day, hour and minute spin controls and turns edits back into minutes.
 * ShowValue splits the converted value with m_updating set, so the spin callbacks it triggers are
 * ignored. OnPicked rebuilds the total and passes it back through Converter into EditorValue.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.Controls
{
	/// <summary>
	/// Duration field: days (unless HideDays), hours and minutes. The value is a number of minutes;
	/// Converter, when set, turns the item's value into minutes (true) and minutes back into the
	/// item's value (false).
	/// </summary>
	public class DetailItemDuration : DetailItem
	{
		readonly PhoneSpinControl m_days = new PhoneSpinControl { DecimalPlaces = 0, Minimum = 0, IsNullable = false };
		readonly PhoneSpinControl m_hours = new PhoneSpinControl { DecimalPlaces = 0, Minimum = 0, Maximum = 23, IsNullable = false };
		readonly PhoneSpinControl m_minutes = new PhoneSpinControl { DecimalPlaces = 0, Minimum = 0, Maximum = 59, IsNullable = false };
		bool m_updating;
		bool m_hideDays;

		public DetailItemDuration()
		{
			// The same callback serves all three spins, so any single change recomputes the whole
			// total.
			foreach (var spin in new[] { m_days, m_hours, m_minutes })
				spin.RegisterPropertyChangedCallback(PhoneSpinControl.ValueProperty, (s, p) => OnPicked());
		}

		public Func<bool, object, object> Converter { get; set; }

		public bool HideDays
		{
			get { return m_hideDays; }
			set
			{
				m_hideDays = value;
				m_days.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
				// With days hidden the hours spin carries the whole count, so its 23 cap is
				// lifted.
				m_hours.Maximum = value ? (decimal?)null : 23;
				ShowValue(Value);
			}
		}

		protected override FrameworkElement ConstructEditor()
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			panel.Children.Add(m_days);
			panel.Children.Add(m_hours);
			panel.Children.Add(m_minutes);
			ShowValue(Value);
			return panel;
		}

		protected override void OnValueChanged(object oldValue, object newValue)
		{
			ShowValue(newValue);
		}

		int ToMinutes(object value)
		{
			if (Converter != null)
				value = Converter(true, value);
			// A null value, before or after conversion, shows as zero.
			return value == null ? 0 : Convert.ToInt32(value);
		}

		void ShowValue(object value)
		{
			int minutes = ToMinutes(value);
			m_updating = true;
			try
			{
				// 1500 minutes give 25 hours: day 1, hour 1, minute 0, or hour 25 with HideDays.
				int hours = minutes / 60;
				m_days.Value = m_hideDays ? 0 : hours / 24;
				m_hours.Value = m_hideDays ? hours : hours % 24;
				m_minutes.Value = minutes % 60;
			}
			finally
			{
				m_updating = false;
			}
		}

		/// <summary>
		/// A null spin counts as zero, so a partly set editor still yields a total.
		/// </summary>
		static int Part(PhoneSpinControl spin) => spin.Value == null ? 0 : Convert.ToInt32(spin.Value);

		void OnPicked()
		{
			if (m_updating)
				return;
			OnPrepareEdit();
			int minutes = (Part(m_days) * 24 + Part(m_hours)) * 60 + Part(m_minutes);
			EditorValue = Converter != null ? Converter(false, minutes) : minutes;
		}
	}
}
