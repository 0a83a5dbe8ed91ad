using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT.DateTimePicker
{
	/// <summary>
	/// Time of day picker; Value is the time as seconds since midnight.
	/// </summary>
	public class TimePicker : Grid
	{
		readonly Microsoft.UI.Xaml.Controls.TimePicker m_picker = new Microsoft.UI.Xaml.Controls.TimePicker
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center,
		};

		public TimePicker()
		{
			Children.Add(m_picker);
			m_picker.SelectedTimeChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler ValueChanged;

		public int Value
		{
			// An unset time reads as 0 (midnight). The int cast drops fractional seconds.
			get { return (int)(m_picker.SelectedTime ?? TimeSpan.Zero).TotalSeconds; }
			// For example, a value of 3600 selects 1:00 and 45296 selects 12:34:56.
			set { m_picker.SelectedTime = TimeSpan.FromSeconds(value); }
		}
	}
}
