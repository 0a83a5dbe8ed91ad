/*
 * Displays appointments from an IAppointmentDataSource in one of four modes: an agenda list, or a
 * day, week or month calendar. The mode is picked in a segment control whose options come from an
 * allowed-modes bit mask. The selected mode and m_currentDate decide what each child is given:
 * UpdateCurrentView positions the visible calendar and hands it a CalendarDataSource adapter, or
 * for agenda the appointments of one day, then raises ViewModeChanged with the date the view
 * starts at. Clicks, long presses, drags and search-box filter changes from the child controls are
 * raised again as this control's own events. The prev/next buttons step the date by the unit of
 * the current mode, and theme changes recolor the control and pass on to each child.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Globalization;
using System.Collections.Generic;

namespace Renvaren.UI.WindowsRT
{
    public sealed partial class AppointmentView : UserControl, IAppointmentViewEx, IAppointmentView, IView, IFilterView, IThemeable, IInternalFilterView, IListSearchButtons, IFormTabView
    {
        /// <summary>
        /// Adapts the appointment data source to the calendar controls. Each element is read
        /// through GetBindingValue with an AppointmentProperty key and cast to the expected type,
        /// so a source that returns another type for a key makes the cast throw.
        /// </summary>
        private class CalendarDataSource : Renvaren.Controls.ICalendarDataSourceEx 
        {
            /// <summary>
            /// Color given to events whose bound back color is 0.
            /// </summary>
            private const uint DefaultItemBackground = 0xc0bcd7fe;

			private IAppointmentDataSource m_dataSource;
            public CalendarDataSource(IAppointmentDataSource dataSource)
            {
                m_dataSource = dataSource;
            }


            /// <summary>
            /// Builds the display data from seven bound properties, then normalizes the color so
            /// the calendar always gets a value with an alpha byte.
            /// </summary>
            public Renvaren.Controls.EventInfo GetEventInfo(object element)
            {
              
                var eventInfo = new Renvaren.Controls.EventInfo();
				eventInfo.Caption = (string)m_dataSource.GetBindingValue(element, AppointmentProperty.Label);
				eventInfo.Color = (int)m_dataSource.GetBindingValue(element, AppointmentProperty.BackColor);
				eventInfo.Start = (DateTime)m_dataSource.GetBindingValue(element, AppointmentProperty.StartDate);
				eventInfo.End = (DateTime)m_dataSource.GetBindingValue(element, AppointmentProperty.EndDate);
				eventInfo.CardHeader = (string)m_dataSource.GetBindingValue(element, AppointmentProperty.CardHeader);
				eventInfo.CardBody = (string)m_dataSource.GetBindingValue(element, AppointmentProperty.CardBody);
				eventInfo.CardFooter = (string)m_dataSource.GetBindingValue(element, AppointmentProperty.CardFooter);

                // A color of 0 counts as unset and takes the default. A value below 0x1000000
                // holds only RGB bits and is made opaque, e.g. 0x00336699 becomes 0xFF336699.
                if (eventInfo.Color == 0)
                    eventInfo.Color = unchecked((int)DefaultItemBackground);
                else if (eventInfo.Color < 0x1000000) // color has no alpha
                    eventInfo.Color |= unchecked((int)0xff000000);

                return eventInfo;
            }

            /// <summary>
            /// Reads only the start and end, for callers that need an element's span without the
            /// rest of EventInfo.
            /// </summary>
            public void GetElementRange(object element, out DateTime start, out DateTime end)
            {
                start = (DateTime)m_dataSource.GetBindingValue(element, AppointmentProperty.StartDate);
                end = (DateTime)m_dataSource.GetBindingValue(element, AppointmentProperty.EndDate);
            }
            /// <summary>
            /// Passes the query straight to the appointment data source.
            /// </summary>
            public System.Collections.IEnumerable GetRange(DateTime start, DateTime end)
            {
                return m_dataSource.GetRange(start, end);
            }
        }

        private IAppointmentDataSource m_dataSource;

        /// <summary>
        /// Date the view is centered on. It starts at today and is moved by navigation, the
        /// date-change handler and UpdateCurrentView.
        /// </summary>
        private System.DateTime m_currentDate;

        private bool m_isVisible = true;
		private FilterGroup _filterGroup;
		private string _caption;

		private DayOfWeek _weekStartDay;
        private CalendarWeekRule _weekRule;

        private System.EventHandler<AppointmentCreateArgs> m_appointmentCreate;

        /// <summary>
        /// One args instance is reused for every AppointmentClick, so a handler that keeps it sees
        /// its fields overwritten by the next click.
        /// </summary>
        private AppointmentClickArgs Args = new AppointmentClickArgs();

		/// <summary>
		/// Bit mask of offered modes: 1 agenda, 2 day, 4 week, 8 month. -1 has every bit set, so
		/// all four are offered until SetAllowedViews narrows it.
		/// </summary>
		private int _allowedModes = -1; 

        public AppointmentView()
        {
			InitializeComponent();

            m_segmentControl.ContentHorizontalAlignment = ContentAlignment.Center;
            m_segmentControl.ImageAlignment = ComboBoxImageAlignment.Hide;

            m_segmentControl.DisplayMemberPath = "Key";
            m_segmentControl.ValueMemberPath = "Value";

            m_segmentControl.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;

            // The options must exist before index 0 can be selected. The handler is attached
            // afterwards, so this first selection doesn't run OnTabBarSelectionChanged.
            UpdateModeOptions();
            m_segmentControl.SelectedIndex = 0;
            m_segmentControl.SelectionChanged += OnTabBarSelectionChanged;

			m_agenda.ButtonClick += new System.EventHandler<ListButtonEventArgs>(alAgenda_ButtonClick);

			m_left.IsTabStop = true;
			m_left.AccesibilityLabel = Renvaren.UI.Platform.GetLocalizedString("Cmd.Prev");

            m_right.IsTabStop = true;
			m_right.AccesibilityLabel = Renvaren.UI.Platform.GetLocalizedString("Cmd.Next");
            
			m_searchBox.FilterChanged += OnFilterChanged;

			Colorize(Platform.AppStyle);

			_ = Platform.AppStyle.BlackColor;
			// Moves and move permission are callback properties, assigned rather than subscribed,
			// so each calendar holds exactly one. A date click in month view reports only the
			// date, with no appointment.
			m_monthCal.EventClick += (s, a) => OnAppointmentClick(s);
            m_monthCal.DateClick += m_monthCal_SelectionChanged;
			m_monthCal.DateChanged += Calendar_DateChanged;
            m_monthCal.EventMoved = OnAppointmentMoved;
            m_monthCal.CanEventMove = OnCanAppointmentMove;

			m_dayCal.EventClick += (s, a) => OnAppointmentClick(s);
			m_dayCal.DateChanged += Calendar_DateChanged;
            // The day calendar shows a single day.
            m_dayCal.Days = 1;
            m_dayCal.EventMoved = OnAppointmentMoved;
            m_dayCal.CanEventMove = OnCanAppointmentMove;

			m_weekCal.EventClick += (s, a) => OnAppointmentClick(s);
			m_weekCal.DateChanged += Calendar_DateChanged;
            m_weekCal.EventMoved = OnAppointmentMoved;
            m_weekCal.CanEventMove = OnCanAppointmentMove;

			m_searchBox.SearchButtonClick += OnSearchButtonClick;

			// Week start and week rule come from the current culture until the WeekStartDay and
			// WeekRule setters override them.
			var dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            _weekStartDay = dateTimeFormat.FirstDayOfWeek;
            _weekRule = dateTimeFormat.CalendarWeekRule;
			m_currentDate = DateTime.Today;
		}

		#region IView Members

		public string Name => BaseForm.GetName(this);

		public IForm Form
        {
            get => m_agenda.Form; 
			set => m_agenda.Form = value;
		}

		public string IconName { get; set; }

		public bool HideIcon { get; set; }

		public string TabLabel
        {
			get => BaseForm.GetLabel(this);
			set => BaseForm.SetNameAndLabel(this, BaseForm.GetName(this), value); 
		}

		public bool IsVisible
        {
			get => m_isVisible;
			set
            {
				// Form must be a BaseForm for this cast to succeed.
				m_isVisible = value;
				((BaseForm)Form).NotifyChildVisibleChanged(this, value);
            }
		}

		#endregion

        #region IThemeable Members

		/// <summary>
		/// Recolors itself, resets the search box colors and assigns its SearchButtons back to it,
		/// then passes the change to every child that implements IThemeable.
		/// </summary>
		void IThemeable.OnThemeChanged()
        {
			Colorize(Platform.AppStyle);

			m_searchBox?.ResetColors(true);
            m_searchBox.SearchButtons = m_searchBox.SearchButtons;

            (m_segmentControl as IThemeable)?.OnThemeChanged();
            (m_agenda as IThemeable)?.OnThemeChanged();
            (m_dayCal as IThemeable)?.OnThemeChanged();
            (m_weekCal as IThemeable)?.OnThemeChanged();
            (m_monthCal as IThemeable)?.OnThemeChanged();
        }

		#endregion

		/// <summary>
		/// Paints the background, tab bar and arrow buttons with the calendar and tab brushes of
		/// Platform.AppStyle.
		/// </summary>
		private void Colorize(AppStyle<Microsoft.UI.Xaml.Media.SolidColorBrush> appStyle)
        {
			Microsoft.UI.Xaml.Media.Brush calBg = (Microsoft.UI.Xaml.Media.SolidColorBrush)Platform.AppStyle.CalendarBackground;
			Microsoft.UI.Xaml.Media.Brush calFg = (Microsoft.UI.Xaml.Media.SolidColorBrush)Platform.AppStyle.CalendarForeground;

            Background = calBg;

            m_segmentControl.Colorize((Microsoft.UI.Xaml.Media.SolidColorBrush)Platform.AppStyle.TabForeground, (Microsoft.UI.Xaml.Media.SolidColorBrush)Platform.AppStyle.TabBackground, calFg, calBg);
            m_tabBar.Background = (Microsoft.UI.Xaml.Media.SolidColorBrush)Platform.AppStyle.TabBackground;

			m_grid.Background = calBg;
			m_left.Foreground = calFg;
			m_left.Background = calBg;
			m_right.Foreground = calFg;
			m_right.Background = calBg;
        }

        /// <summary>
        /// Month date clicks report the date with a null appointment, so handlers can tell them
        /// apart from event clicks.
        /// </summary>
        private void m_monthCal_SelectionChanged(object sender, System.EventArgs e)
        {
			DateTime? selDate = m_monthCal.SelectedDate;
            OnAppointmentClick(null, selDate);
        }

        private void m_weekCal_SelectionChanged(object sender, System.EventArgs e)
        {
            OnAppointmentClick(m_weekCal.SelectedItem);
        }

        private void m_dayCal_SelectionChanged(object sender, System.EventArgs e)
        {
            OnAppointmentClick(m_dayCal.SelectedItem);
        }

        /// <summary>
        /// Day mode follows the day calendar. Week mode moves m_currentDate only when it falls
        /// outside the shown week. Month and agenda leave the date alone.
        /// </summary>
        private void Calendar_DateChanged(object sender, System.EventArgs e)
        {
            var mode = GetSelectedMode();
            
            // Let agenda to be set to selected day only, updating m_currentDate breaks UI responses
            switch (mode)
            {
                case AppointmentViewMode.Day:
                    m_currentDate = m_dayCal.Date;
                    break;

                case AppointmentViewMode.Week:
                    var weekStart = m_weekCal.Date;
                    // E.g. a current date of Wednesday the 10th stays while the week starting
                    // Monday the 8th is shown. Stepping forward to the 15th moves it to the 15th.
                    if (m_currentDate < weekStart || m_currentDate >= weekStart.AddDays(7))
                    {
                        m_currentDate = weekStart;
                    }
                    break;

                case AppointmentViewMode.Month:
                case AppointmentViewMode.Agenda:
					break;
			}

            OnViewModeChanged();
        }

        private void UpdateTitle()
        {
			var currentDate = CurrentDate;
            string title;
			switch (GetSelectedMode())
            {
				case AppointmentViewMode.Agenda:
					title = m_dataSource != null
                            ? m_dataSource.MakeLocalizedDateString(currentDate)
                            : currentDate.MakePrettyDateString();
					break;

				case AppointmentViewMode.Day:
                    title = m_dayCal.DateLabel;
                    m_currentDate = m_dayCal.Date;
					break;

				case AppointmentViewMode.Week:
                    title = m_weekCal.DateLabel;
                    m_currentDate = m_weekCal.Date;
                    break;

				case AppointmentViewMode.Month:
					title = m_monthCal.Date.ToString("MMMM yyyy");
                    break;

                default:
                    return;
            }
			Form.Caption = title;
		}


		/// <summary>
		/// Assigning a source first detaches the old one from all four views. A null value leaves
		/// them empty. A non-null one reloads the visible view and rebuilds the mode labels, which
		/// the source may supply.
		/// </summary>
		public IAppointmentDataSource DataSource
        {
            get => m_dataSource;
            set
            {
                ClearDataSource();
                m_dataSource = value;

                if (m_dataSource != null)
                {
					UpdateCurrentView();
					UpdateModeOptions();
				}
            }
        }

		private void alAgenda_ButtonClick(object sender, ListButtonEventArgs e)
		{
			// Only the "More" button opens the selected agenda item; other button names are
			// ignored.
			if (e.Name == "More")
			{
				var selectedItem = m_agenda.GetItemValue(m_agenda.SelectedIndex);
				OnAppointmentClick(selectedItem, null);
			}
		}

        //////////// handling xaml elements

        private void SetViewVisibility(int index, Visibility val)
		{
		}

		/// <summary>
		/// Shows only the control of the selected mode, then reloads it for the current date.
		/// </summary>
		private void OnTabBarSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			var mode = GetSelectedMode();
			m_agenda.Visibility = mode == AppointmentViewMode.Agenda ? Visibility.Visible : Visibility.Collapsed;
			m_dayCal.Visibility = mode == AppointmentViewMode.Day ? Visibility.Visible : Visibility.Collapsed;
			m_weekCal.Visibility = mode == AppointmentViewMode.Week ? Visibility.Visible : Visibility.Collapsed;
			m_monthCal.Visibility = mode == AppointmentViewMode.Month ? Visibility.Visible : Visibility.Collapsed;

			UpdateCurrentView();
		}

		private void ClearDataSource()
        {
			m_agenda.DataSource = null; 
			m_dayCal.DataSource = null;
			m_weekCal.DataSource = null; 
			m_monthCal.DataSource = null;
		}

		public IFilterListView AgendaView => m_agenda;

		/// <summary>
		/// Setting the mode selects its segment, or the first segment if that mode isn't offered. A
		/// changed selection also reloads the view through the tab bar handler, and ViewModeChanged
		/// is raised here as well.
		/// </summary>
		public AppointmentViewMode Mode
		{
			get => GetSelectedMode();
			set
			{
				SetSelectedMode(value);

				OnViewModeChanged();
			}
		}

		/// <summary>
		/// Each mode aligns the date to its unit. Agenda bounds it through the day calendar and
		/// loads the half-open range [day, day+1). Week snaps to the week start given by
		/// WeekStartDay. Month goes to the first of the month, e.g. 17 March becomes 1 March. Every
		/// calendar gets a fresh adapter so it queries the source again.
		/// </summary>
		private void UpdateCurrentView()
        {
			var viewed = CurrentDate.Date;
			switch (GetSelectedMode())
            {
				case AppointmentViewMode.Agenda:
					// The bounded date is written back so that later navigation and the title
					// start from it.
					m_currentDate = viewed = m_dayCal.MakeBoundedDate(viewed);
					var limit = viewed.AddDays(1);
					if (m_dataSource != null)
						m_agenda.DataSource = m_dataSource.GetRange(viewed, limit);
					break;

				case AppointmentViewMode.Day:
					m_dayCal.Date = viewed;
					if (m_dataSource != null)
						m_dayCal.DataSource = new CalendarDataSource(m_dataSource);
                    break;

                case AppointmentViewMode.Week:
                    m_weekCal.Date = viewed.GetWeekStartDay(WeekStartDay);
					if (m_dataSource != null)
						m_weekCal.DataSource = new CalendarDataSource(m_dataSource);
                    break;

                case AppointmentViewMode.Month:
					var s1 = new DateTime(viewed.Year, viewed.Month, 1);

					m_monthCal.Date = s1;
					if (m_dataSource != null)
						m_monthCal.DataSource = new CalendarDataSource(m_dataSource);
                    break;

                default:
                    return;
            }
            OnViewModeChanged();
        }

        public void ToggleNextMode()
        {
        }

        public System.DateTime CurrentDate
        {
            get => m_currentDate;
            set
            {
                m_currentDate = value;
                // we don't wan't the data source to break our view so we do this
                // it is a tradeoff, but may be important
                if (m_dataSource != null)
                    m_dataSource.Refresh();
                UpdateCurrentView();
            }
        }

		public bool IsFilterVisible
		{
			get => m_searchBox.Visibility == Visibility.Visible;
			set => m_searchBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
		}

        public FilterGroup FilterGroup
        {
			get => _filterGroup;
			set
			{
				// TitleChanged fires only when the group actually changes.
				if (value == _filterGroup)
					return;
				_filterGroup = value;
				OnTitleChanged();
			}
		}

		public event EventHandler TitleChanged;

		private void OnTitleChanged()
		{
			TitleChanged?.Invoke(this, EventArgs.Empty);
		}

		public string Caption
		{
			get => _caption;
			set
			{
				if (value == _caption)
					return;
				_caption = value;
				TitleChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public string FilterText => m_searchBox.FilterText;

        public void SetFilterText(string text, bool raiseChangeEvent)
        {
			// Null becomes an empty string before it reaches the search box.
			m_searchBox.SetFilterText(text ?? string.Empty, raiseChangeEvent);
        }

        public void RaiseFilterChanged(FilterChangeKind changeKind)
        {
            OnFilterChanged(this, new FilterChangedEventArgs(changeKind));
        }

        public string EmptyFilterText
		{
			get => m_searchBox.EmptyFilterText;
			set => m_searchBox.EmptyFilterText = value;
		}

		public List<IListSearchButton> SearchButtons
        {
			get => m_searchBox.SearchButtons;
			set => m_searchBox.SearchButtons = value;
        }

		/// <summary>
		/// A new value goes to all three calendars; an equal value does nothing. UpdateCurrentView
		/// reads it when snapping week view.
		/// </summary>
		public DayOfWeek WeekStartDay
        {
			get => _weekStartDay;
			set
            {
				if (_weekStartDay == value)
					return;
				_weekStartDay = value;

				m_weekCal.WeekStartDay = value;
                m_dayCal.WeekStartDay = value;
                m_monthCal.WeekStartDay = value;
            }
		}

        /// <summary>
        /// Only the month calendar uses the week rule.
        /// </summary>
        public CalendarWeekRule WeekRule
        {
            get => _weekRule;
            set
            {
                if (_weekRule == value)
                    return;
                _weekRule = value;

                m_monthCal.WeekRule = value;
            }
        }

		public event EventHandler<SearchButtonClickEventArgs> SearchButtonClick;

		/// <summary>
		/// Buttons that are IMultiCommand are run by the form, with the clicked element passed
		/// along. All others are raised again through SearchButtonClick.
		/// </summary>
		private void OnSearchButtonClick(object sender, SearchButtonClickEventArgs args)
		{
			if (args.Button is IMultiCommand mc)
				((BaseForm)Form).ExecuteCommand(mc, (FrameworkElement)sender);
			else
				SearchButtonClick?.Invoke(sender, args);
		}

		public event EventHandler<FilterChangedEventArgs> FilterChanged;

        public event System.EventHandler ViewModeChanged;

        /// <summary>
        /// Reports where the visible view starts: the calendar's Date in day, week and month modes,
        /// CurrentDate in agenda.
        /// </summary>
        private void OnViewModeChanged()
        {
			var startDate = CurrentDate;
			switch (GetSelectedMode())
			{
				case AppointmentViewMode.Day: startDate = m_dayCal.Date; break;
				case AppointmentViewMode.Week: startDate = m_weekCal.Date; break;
				case AppointmentViewMode.Month: startDate = m_monthCal.Date; break;
			}
			ViewModeChanged?.Invoke(this, new AppointmentViewChangedArgs() { Date = startDate });
        }

        /// <summary>
        /// Reloads data for the current mode without moving the date. With no source it does
        /// nothing.
        /// </summary>
        public void Refresh()
        {
            if (m_dataSource != null)
                switch (Mode)
                {
                    case AppointmentViewMode.Agenda:
                        var today = CurrentDate.Date;
                        var tommorow = today.AddDays(1);
                        m_agenda.DataSource = m_dataSource.GetRange(today, tommorow);
                        break;

                    case AppointmentViewMode.Day:
                        m_dayCal.DataSource = new CalendarDataSource(m_dataSource);
                        break;

                    case AppointmentViewMode.Week:
                        m_weekCal.DataSource = new CalendarDataSource(m_dataSource);
                        break;

                    case AppointmentViewMode.Month:
                        m_monthCal.DataSource = new CalendarDataSource(m_dataSource);
                        break;
                }
        }

		/// <summary>
		/// The long-press callbacks stay attached to the three calendars only while at least one
		/// handler is subscribed, so a long press creates nothing when no one listens.
		/// </summary>
		public event EventHandler<AppointmentCreateArgs> AppointmentCreate
		{
			add
			{
				m_appointmentCreate += value;
				RegisterCreateEvents(true);
			}
			remove
			{
				m_appointmentCreate -= value;
				RegisterCreateEvents(m_appointmentCreate != null);
			}
		}

		private void RegisterCreateEvents(bool register)
		{
			if (register)
			{
				m_monthCal.LongClick = OnAppointmentCreate;
				m_dayCal.LongClick = OnAppointmentCreate;
				m_weekCal.LongClick = OnAppointmentCreate;
			}
			else
			{
				m_monthCal.LongClick = null;
				m_dayCal.LongClick = null;
				m_weekCal.LongClick = null;
			}
		}

		private void OnAppointmentCreate(DateTime start, DateTime end)
		{
			m_appointmentCreate?.Invoke(this, new AppointmentCreateArgs() { StartDate = start, EndDate = end });
		}

		public event EventHandler<AppointmentBeginDragArgs> AppointmentBeginDrag;

		/// <summary>
		/// With no subscriber a move is refused. Otherwise all handlers share one args object, and
		/// the Cancel value left after the last one runs decides.
		/// </summary>
		private bool OnCanAppointmentMove(object eventId)
		{
			bool ret = false;

			var h = AppointmentBeginDrag;
			if (h != null)
			{
				var a = new AppointmentBeginDragArgs()
				{
					Appointment = eventId,
					Cancel = false
				};

				h(this, a);
				ret = !a.Cancel;
			}

			return ret;
		}

		public event EventHandler<AppointmentDragEndedArgs> AppointmentDragEnded;

		/// <summary>
		/// Reports the dropped appointment with its new start and end.
		/// </summary>
		private void OnAppointmentMoved(object eventId, System.DateTime start, System.DateTime end)
		{
			AppointmentDragEnded?.Invoke(this, new AppointmentDragEndedArgs()
			{
				Appointment = eventId,
				StartDate = start,
				EndDate = end
			});
		}

        public event System.EventHandler<AppointmentClickArgs> AppointmentClick;

        /// <summary>
        /// Nothing is allocated or set when there is no subscriber.
        /// </summary>
        private void OnAppointmentClick(object item, System.DateTime? date = null)
        {
            var eventHandler = AppointmentClick;
            if (eventHandler != null)
            {
                Args.Appointment = item;
                Args.Date = date;
                eventHandler(this, Args);
            }
        }

		/// <summary>
		/// Returns a TestDataSource that can be assigned to DataSource.
		/// </summary>
		public static IAppointmentDataSource TestData()
		{
			return new TestDataSource();
		}

		private void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			FilterChanged?.Invoke(this, args);
		}
		#region IInternalFilterView Members

		/// <summary>
		/// Takes the same path as search-box changes, so FilterChanged is raised with this control
		/// as the sender.
		/// </summary>
		void IInternalFilterView.OnFilterChanged(FilterChangeKind kind)
		{
			OnFilterChanged(this, new FilterChangedEventArgs(kind));
		}

		#endregion

		/// <summary>
		/// Agenda steps one day through the day calendar, and a null result leaves the date
		/// unchanged. The other modes let the visible calendar move itself, passing it the negated
		/// flag.
		/// </summary>
		private void SwitchDate(bool next)
		{
			switch (Mode)
			{
				case AppointmentViewMode.Agenda: 
					var date = m_dayCal.GetNextDay(CurrentDate, next ? 1 : -1);
					if (date != null)
						CurrentDate = date.Value;
					break;

				case AppointmentViewMode.Day: m_dayCal.MoveTo(!next); break;
				case AppointmentViewMode.Week: m_weekCal.MoveTo(!next); break;
				case AppointmentViewMode.Month: m_monthCal.MoveTo(!next); break;
			}
		}

        private void m_left_Click_1(Object sender, RoutedEventArgs e)
        {
			SwitchDate(false);
		}

        private void m_right_Click_1(Object sender, RoutedEventArgs e)
        {
			SwitchDate(true);
		}

        /// <summary>
        /// A null bound is passed through to the day, week and month calendars unchanged.
        /// </summary>
        public void SetAllowedRange(DateTime? start, DateTime? end)
        {
			m_dayCal.MinDate = start;
			m_dayCal.MaxDate = end;

			m_weekCal.MinDate = start;
			m_weekCal.MaxDate = end;

			m_monthCal.MinDate = start;
			m_monthCal.MaxDate = end;
		}

        /// <summary>
        /// Business hours are given in minutes and apply only to the day and week calendars.
        /// </summary>
        public void SetBusinessHours(int startMinute, int endMinute)
        {
			m_dayCal.SetupBusinessHours(startMinute, endMinute);
            m_weekCal.SetupBusinessHours(startMinute, endMinute);
        }

        /// <summary>
        /// The business-day mask applies only to the day and week calendars.
        /// </summary>
        public void SetBusinessDays(int mask)
		{
			m_dayCal.WeekDayMask = mask;
			m_weekCal.WeekDayMask = mask;
		}

        public void SetAllowedViews(int mask)
        {
			_allowedModes = mask;
			UpdateModeOptions();
		}

		/// <summary>
		/// Rebuilds the offered modes in a fixed order from the mask, e.g. mask 6 offers Day then
		/// Week. The previous mode is selected again if it is still offered, otherwise the first
		/// option.
		/// </summary>
		private void UpdateModeOptions()
		{
			var options = new List<object>();
			if (((int)_allowedModes & 1) != 0)
				options.Add(GetModeOption(AppointmentViewMode.Agenda, "Cmd.Agenda"));
			if (((int)_allowedModes & 2) != 0)
				options.Add(GetModeOption(AppointmentViewMode.Day, "Cmd.Day"));
			if (((int)_allowedModes & 4) != 0)
				options.Add(GetModeOption(AppointmentViewMode.Week, "Cmd.Week"));
			if (((int)_allowedModes & 8) != 0)
				options.Add(GetModeOption(AppointmentViewMode.Month, "Cmd.Month"));

			// Read before the items are replaced so the selection can be restored afterwards.
			var selectedMode = GetSelectedMode();
			m_segmentControl.ItemsSource = options;
			if (options.Count > 0)
				SetSelectedMode(selectedMode);
		}

		/// <summary>
		/// With nothing selected, including when no mode is offered, this falls back to Agenda.
		/// </summary>
		private AppointmentViewMode GetSelectedMode()
		{
			if (m_segmentControl.SelectedItem is KeyValuePair<string, AppointmentViewMode> kvp)
				return kvp.Value;
			return AppointmentViewMode.Agenda;
		}

		private void SetSelectedMode(AppointmentViewMode mode)
		{
			if (m_segmentControl?.ItemsSource is System.Collections.IList items)
			{
				for (int i = 0; i < items.Count; i++)
				{
					if (items[i] is KeyValuePair<string, AppointmentViewMode> kvp && kvp.Value == mode)
					{
						m_segmentControl.SelectedIndex = i;
						return;
					}
				}
			}
			m_segmentControl.SelectedIndex = 0;
		}

		private KeyValuePair<string, AppointmentViewMode> GetModeOption(AppointmentViewMode mode, string localizationKey)
		{
			// The data source's label wins when it returns one; otherwise the localized resource
			// for the key is used.
			return new KeyValuePair<string, AppointmentViewMode>(m_dataSource?.GetModeLocalizedString(mode) ?? Renvaren.UI.Platform.GetLocalizedString(localizationKey), mode);
		}
	}
}
