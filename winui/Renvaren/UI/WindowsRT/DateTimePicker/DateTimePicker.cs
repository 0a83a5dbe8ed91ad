/*
 * Combines a date picker and a time picker in one grid, showing one at a time and switching with a
 * calendar button. Value joins the date picker's date with the time picker's seconds since
 * midnight. Enter or Space in the time picker, the date picker's Closed event and its TodayClicked
 * event all raise this control's Closed event.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Renvaren.UI.WindowsRT.DateTimePicker
{

	class DateTimePicker : Grid
	{
		private DatePicker m_datePicker;
		private TimePicker m_timePicker;
		private AccessibleButton m_dateButton;

		public DateTimePicker()
		{
			for (int i = 0; i < 4; i++)
			{
				ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			}
			RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			Background = Platform.AppStyle.FormBackground;

			m_datePicker = new DatePicker(this) { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch };
			m_datePicker.Closed += new EventHandler(OnClosed);
			m_datePicker.TodayClicked += M_datePicker_TodayClicked;
			Children.Add(m_datePicker);
			SetColumnSpan(m_datePicker, 4);

			m_timePicker = new TimePicker { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch };
			m_timePicker.KeyUp += TimePicker_KeyUp;
			Children.Add(m_timePicker);
			SetColumnSpan(m_timePicker, 4);

			// The image given here is replaced by SwitchPicker(true) at the end of the
			// constructor.
			m_dateButton = m_datePicker.AddPickerButton("Calendar-date.png");
			SetRow(m_dateButton, 1);
			SetColumn(m_dateButton, 3);
			m_dateButton.Tapped += DateButton_Tapped;
			Children.Add(m_dateButton);

			SwitchPicker(true);
		}

		private void M_datePicker_TodayClicked(object sender, EventArgs e)
		{
			// Time is kept as whole seconds since midnight, so fractions are cut off, e.g.
			// 13:05:07.9 becomes 47107.
			m_timePicker.Value = (int)DateTime.Now.TimeOfDay.TotalSeconds;
			OnClosed(this, EventArgs.Empty);
		}

		private void TimePicker_KeyUp(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space)
			{
				OnClosed(this, EventArgs.Empty);
			}
		}

		public bool IsNullable
		{
			get
			{
				return NoneButton.Visibility == Visibility.Visible;
			}
			set
			{
				NoneButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private AccessibleButton NoneButton
		{
			get
			{
				// Equals on the boxed integer 1 matches only a Tag holding int 1, not the string
				// "1".
				return Children.OfType<AccessibleButton>()
					.FirstOrDefault(b => 1.Equals(((FrameworkElement)b).Tag));
			}
		}

		public DateTime? Value
		{
			get
			{
				DateTime? result = m_datePicker.Value;

				if(result != null)
				{
					var seconds = m_timePicker.Value;
					// Only the day is kept from the date picker and the time picker's seconds are
					// added, e.g. 3600 gives 01:00 on that day.
					result = result.Value.Date.AddSeconds(seconds);
				}

				return result;
			}
			set
			{
				m_datePicker.Value = value;
				// Assigning null leaves the time picker at its previous value.
				if(value != null)
				{
					m_timePicker.Value = (int)value.Value.TimeOfDay.TotalSeconds;
				}
			}
		}

		public event EventHandler Closed;

		private void OnClosed(object sender, EventArgs e)
		{
			Closed?.Invoke(this, e);
		}

		private void DateButton_Tapped(object sender, TappedRoutedEventArgs e)
		{
			SwitchPicker(m_datePicker.Visibility == Visibility.Collapsed);
		}

		private void SwitchPicker(bool showDate)
		{
			// Exactly one picker is visible, and the button shows the icon of the picker a tap
			// will switch to.
			m_datePicker.Visibility = showDate ? Visibility.Visible : Visibility.Collapsed;
			m_timePicker.Visibility = showDate ? Visibility.Collapsed : Visibility.Visible;
			((Image)m_dateButton.Content).Source = BaseForm.ImageProvider.GetImage("Buttons", showDate ? "Calendar-time" : "Calendar-date", 0, 0);
		}
	}
}
