// Stands in for the code the XAML compiler generates from AppointmentView.xaml: the named
// elements and InitializeComponent, which loads the .xaml at run time.
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	public sealed partial class AppointmentView
	{
		private Grid m_grid;
		private AccessibleButton m_left;
		private RenvarenSearchBox m_searchBox;
		private AccessibleButton m_right;
		private Grid m_calendarGrid;
		private Border m_tabBar;
		private Renvaren.Controls.SegmentControl m_segmentControl;
		private RenvarenListView m_agenda;
		private CalendarView.WeekCalendar m_dayCal;
		private CalendarView.WeekCalendar m_weekCal;
		private CalendarView.MonthCalendar m_monthCal;
		private bool _contentLoaded;

		public void InitializeComponent()
		{
			if (_contentLoaded)
				return;
			_contentLoaded = true;
			var content = XamlPageLoader.Load(this, "AppointmentView.xaml");
			m_grid = (Grid)content.FindName("m_grid");
			m_left = (AccessibleButton)content.FindName("m_left");
			m_searchBox = (RenvarenSearchBox)content.FindName("m_searchBox");
			m_right = (AccessibleButton)content.FindName("m_right");
			m_calendarGrid = (Grid)content.FindName("m_calendarGrid");
			m_tabBar = (Border)content.FindName("m_tabBar");
			m_segmentControl = (Renvaren.Controls.SegmentControl)content.FindName("m_segmentControl");
			m_agenda = (RenvarenListView)content.FindName("m_agenda");
			m_dayCal = (CalendarView.WeekCalendar)content.FindName("m_dayCal");
			m_weekCal = (CalendarView.WeekCalendar)content.FindName("m_weekCal");
			m_monthCal = (CalendarView.MonthCalendar)content.FindName("m_monthCal");
			m_left.Click += m_left_Click_1;
			m_right.Click += m_right_Click_1;
		}
	}
}
