using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.Controls
{
	/// <summary>
	/// Date and time field: a calendar date picker and a time picker side by side (either half can
	/// be hidden). A picked date or time is combined with the other half of the current value.
	/// </summary>
	public class DetailItemDateTime : DetailItem
	{
		readonly CalendarDatePicker m_date = new CalendarDatePicker { HorizontalAlignment = HorizontalAlignment.Stretch };
		readonly TimePicker m_time = new TimePicker { HorizontalAlignment = HorizontalAlignment.Stretch };
		bool m_updating;

		public DetailItemDateTime()
		{
			m_date.DateChanged += (s, e) => OnPicked();
			m_time.SelectedTimeChanged += (s, e) => OnPicked();
		}

		protected override FrameworkElement ConstructEditor()
		{
			var panel = new Grid();
			panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
			panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
			panel.Children.Add(m_date);
			panel.Children.Add(m_time);
			Grid.SetColumn(m_time, 1);
			ShowValue(Value);
			return panel;
		}

		public Visibility DateVisibility
		{
			get { return m_date.Visibility; }
			set { m_date.Visibility = value; }
		}

		public Visibility TimeVisibility
		{
			get { return m_time.Visibility; }
			set { m_time.Visibility = value; }
		}

		/// <summary>Closes an open date flyout, so it does not keep showing an old value.</summary>
		public void CloseEditor()
		{
			m_date.IsCalendarOpen = false;
		}

		protected override void OnValueChanged(object oldValue, object newValue)
		{
			ShowValue(newValue);
		}

		void ShowValue(object value)
		{
			m_updating = true;
			try
			{
				if (value is DateTime dt)
				{
					m_date.Date = new DateTimeOffset(dt.Date, TimeSpan.Zero);
					m_time.SelectedTime = dt.TimeOfDay;
				}
				else
				{
					m_date.Date = null;
					m_time.SelectedTime = null;
				}
			}
			finally
			{
				m_updating = false;
			}
		}

		void OnPicked()
		{
			if (m_updating)
				return;
			OnPrepareEdit();
			DateTime? date = m_date.Date?.Date;
			TimeSpan? time = m_time.SelectedTime;
			object value;
			if (date == null && (time == null || DateVisibility == Visibility.Visible))
				value = null;
			else
				value = (date ?? (Value as DateTime?)?.Date ?? DateTime.Today) + (time ?? TimeSpan.Zero);
			EditorValue = value;
		}
	}
}
