/*
 * Shows appointments from an IAppointmentDataSource in four modes: a one-day agenda list, a day
 * grid, a week grid and a month grid. The mode toolbar, the back and forward buttons,
 * ToggleNextMode and the Mode and CurrentDate setters all end in SetView. SetView works out the
 * date range for the mode, clamps it to the allowed range, moves to a business day where needed
 * and brings the matching control to the front. The calendars pull their data from the source
 * through callbacks: ResolveAppointments for the day and week grids, CustomizeDayCell for each
 * month cell, and Agenda_SetDate for the list. m_mode, m_agendaDate and the business-day mask and
 * range are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;
using Renvaren.Controls.AdvancedList;
using Renvaren.Controls.OutlookControls;
using Renvaren.UI.WindowsMobile.Utils;

namespace Renvaren.UI.WindowsMobile
{
    public partial class AppointmentView : Panel, IAppointmentViewEx, IAppointmentView, IView, IFilterView, IThemeable, IInternalFilterView, IListSearchButtons, IFormTabView
    {
        readonly Color UnassignedColor = Color.Firebrick;

        bool m_isVisible = true;

        /// <summary>
        /// Builds a light pastel colour from the ID's hash: seven bits per channel plus 127. For
        /// example, hash 0x00FF8040 gives r=127+127=254, g=64+127=191 and b=32+127=159, so every
        /// channel falls between 127 and 254.
        /// </summary>
        private Color GetColor(Guid customerID)
        {
            int code = customerID.GetHashCode();
            int r = (code & 0xFF0000) >> 17;
            int g = (code & 0xFF00) >> 9;
            int b = (code & 0xFF) >> 1;
            return Color.FromArgb(r + 127, g + 127, b + 127);
        }

        /// <summary>
        /// Mode currently shown; written only by SetView, or by the Mode setter while there is no
        /// data source.
        /// </summary>
        AppointmentViewMode m_mode;

        public AppointmentViewMode Mode
        {
            get
            {
                return m_mode;
            }
            set
            {
                // With a data source the view is rebuilt at the current date. Without one only the
                // field changes, and the controls stay as they are until a later SetView.
                if (DataSource != null)
                {
                    DateTime dt = CurrentDate;
                    SetView(value, dt);
                }
                else
                {
                    m_mode = value;
                }
            }
        }

        IAppointmentDataSource m_dataSource;

        public IAppointmentDataSource DataSource
        {
            get
            {
                return m_dataSource;
            }
            set
            {
                m_dataSource = value;
                if (value == null)
                {
                    alAgenda.DataSource = null;
                }
                // Relabels toolbar item i with the name of mode i. This relies on the designer
                // adding Agenda, Day, Week and Month in the same order as the enum values.
                if (m_dataSource != null)
                {
                    SimpleToolbarItemsList items = viewsToolbar.Items;
                    for (int i = 0; i < items.Count; i++)
                    {
                        items[i].Label = m_dataSource.GetModeLocalizedString((AppointmentViewMode)i);
                    }
                }
            }
        }

        public IFilterListView AgendaView
        {
            get
            {
                return alAgenda;
            }
        }

        /// <summary>
        /// A single args instance is reused for every appointment click, so a handler must not keep
        /// it: the next click overwrites its Appointment.
        /// </summary>
        AppointmentClickArgs Args = new AppointmentClickArgs();

        public IForm Form { get; set; }
        public string IconName { get; set; }
        public bool HideIcon { get; set; }

        string IFormTabView.TabLabel { get { return this.Text; } set { this.Text = value; } }

        /// <summary>
        /// Keeps m_isVisible and Visible in step and tells BaseForm on every set, even when the
        /// value does not change.
        /// </summary>
        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                Visible = m_isVisible = value;
                BaseForm.NotifyChildVisibleChanged(this);
            }
        }

        /// <summary>
        /// The first image found sets the image size for the whole list. Names without an image are
        /// skipped, and the result is null if none are found.
        /// </summary>
        static ImageList CreateImageList(string directory, params string[] names)
        {
            ImageList imagelist = null;
            foreach (string name in names)
            {
                Bitmap bmp = BaseForm.ImageProvider.GetImage(directory, name, 0);
                if (bmp != null)
                {
                    if (imagelist == null)
                        imagelist = new ImageList { ImageSize = new Size(bmp.Width, bmp.Height) };
                    imagelist.Images.Add(bmp);
                }
            }
            return imagelist;
        }

        Renvaren.Controls.OutlookControls.OutlookWeekCalendar weekCalendar;
        Renvaren.Controls.OutlookControls.OutlookMonthCalendar monthCalendar;
        ListView alAgenda;
        SearchPanel searchPanel;

        DateTime m_agendaDate = DateTime.Today;

        int m_startHour = 8;
        /// <summary>
        /// Bit n stands for DayOfWeek n (bit 0 is Sunday). IsBusinessDay, CalculateBusinessRange
        /// and AlignBusinessDay all read this mask.
        /// </summary>
        int m_businessMask = 0xFFFFFFF;   //all days of the week
        /// <summary>
        /// Bit n allows AppointmentViewMode n; the low four bits are set, so all four modes start
        /// allowed.
        /// </summary>
        int m_modeMask = 0xFFFFFF;
        DayOfWeek m_businessStart;
        int m_businessLength;

        DateTime? m_minDate;
        DateTime? m_maxDate;

        public AppointmentView()
        {
            // The event hooks and settings below need the controls that InitializeComponent
            // creates, so they must come after it.
            InitializeComponent();

            weekCalendar.ResolveAppointments += weekCalendar_ResolveAppointments;
            weekCalendar.HourFormat = Renvaren.Controls.OutlookControls.OutlookWeekCalendar.HourFormatMode.Format24Hour;
            // These fonts replace the header font set in the designer and are sized through
            // BaseForm.
            weekCalendar.FontHeader = BaseForm.CreateFont(9, FontStyle.Bold);
            weekCalendar.FontHour = BaseForm.CreateFont(7, FontStyle.Bold);
            weekCalendar.StartHour = 8;
            weekCalendar.StartDate = DateTime.Now;

            weekCalendar.HeaderHeight = BaseForm.ScaleCoord(32);
            weekCalendar.HalfHourHeight = BaseForm.ScaleCoord(24);
            weekCalendar.Icons = CreateImageList("Buttons", "appointment");

            alAgenda.ButtonClick += alAgenda_ButtonClick;
            searchPanel.FilterChanged += OnFilterChanged;
            searchPanel.SearchButtonClick += SearchPanel_SearchButtonClick;
            // Applies the current theme at once; OnThemeChanged repeats this when the theme
            // changes later.
            Colorize(Platform.AppStyle);
        }

        void IThemeable.OnThemeChanged()
        {
            Colorize(Platform.AppStyle);
            
            searchPanel.ResetColors();

            (alAgenda as IThemeable)?.OnThemeChanged();
        }

        /// <summary>
        /// Copies the theme's list colours onto both calendars. The month grid lines always get a
        /// fixed dark grey, whatever the theme.
        /// </summary>
        private void Colorize(AppStyle<Color> appStyle)
        {
            Color listBackground = (Color)appStyle.ListBackground;
            Color listForeground = (Color)appStyle.ListForeground;
            Color selectBackground = (Color)appStyle.ListSelBackground;
            Color selectForeground = (Color)appStyle.ListSelForeground;

            weekCalendar.BackColor = listBackground;
            weekCalendar.SundayBackColor = listBackground;
            weekCalendar.SaturdayBackColor = listBackground;
            weekCalendar.HourLabelBGColor = listBackground;

            Color separator = (Color)appStyle.ListSeparator;
            weekCalendar.ForeColor = separator;
            weekCalendar.HourSeperatorColor = separator;
            weekCalendar.HalfHourSeperatorColor = separator;
            weekCalendar.HourSeperatorColor = separator;
            weekCalendar.WorkingHourColor = listBackground;
            weekCalendar.HeaderForeColor = listForeground;
            weekCalendar.HourLabelColor = listForeground;
            weekCalendar.HourLabelSelectedColor = selectForeground;
            weekCalendar.HourLabelSelectedBGColor = selectBackground;
            weekCalendar.SelectionColor = selectBackground;
            weekCalendar.TimeLineColor = (Color)appStyle.Primary;

            monthCalendar.WeekLettersBackColor = listBackground;
            monthCalendar.DaysGridColor = Color.FromArgb(0x33, 0x33, 0x33);

            monthCalendar.SelectedCellBackColor = selectBackground;
            monthCalendar.SelectedCellForeColor = selectForeground;
        }

        public int MaximumHeight
        {
            get
            {
                // Base height of 1184 plus 40 for each visible bar, then scaled. With both bars
                // visible this gives 1264 before scaling.
                int height = 1184;
                if (searchPanel.Visible)
                    height += 40;
                if (viewsToolbar.Visible)
                    height += 40;
                return BaseForm.ScaleCoord(height);
            }
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            // Repaints the week grid after the size changes; the null check covers calls made
            // while weekCalendar is unset.
            weekCalendar?.Invalidate();
        }

        #region Day Header

        private void weekCalendar_DrawDayHeader(object sender, DrawDayHeaderEventArgs args)
        {
            string format = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(args.Day.DayOfWeek);
            // Puts the abbreviated day name before the day number, right-aligned in two
            // characters. For example "Mon" and 5 give "Mon 5", and "Mon" and 15 give "Mon15".
            args.HeaderText = string.Format("{0}{1,2}", format, args.Day.Day);
        }
        #endregion

        /// <summary>
        /// Every view change first recalculates the business range from the current business
        /// days and WeekStartDay, so earlier SetBusinessDays calls survive a SetView.
        /// </summary>
        private void SetView(AppointmentViewMode mode, DateTime start)
        {
            DayOfWeek startDay = WeekStartDay;
            // Rebuilds m_businessStart and m_businessLength from the mask, because WeekStartDay
            // may have changed since the last call.
            CalculateBusinessRange();
            Control active = null;
            GetRange(mode, start, WeekStartDay, out DateTime from, out DateTime to);
            // Clamping: if the whole range ends on or before the minimum date, the range is
            // rebuilt around the minimum. For example, Day mode at 5 March with a minimum of 10
            // March gives an end of 6 March, which is not after 10 March, so the view opens at 10
            // March. A range starting after the maximum is rebuilt around the maximum in the same
            // way.
            if (m_minDate.HasValue && to <= m_minDate.Value)
            {
                GetRange(mode, m_minDate.Value, WeekStartDay, out from, out to);
            }
            else if (m_maxDate.HasValue && from > m_maxDate.Value)
            {
                GetRange(mode, m_maxDate.Value, WeekStartDay, out from, out to);
            }
            // The range start is the date shown: the day itself, the first day of the week, or the
            // first day of the month.
            DateTime navigated = from;

            if (mode == AppointmentViewMode.Agenda)
            {
                // AlignBusinessDay always moves at least one day, so it is called only when the
                // date is not already a business day.
                if (!IsBusinessDay(navigated))
                    navigated = AlignBusinessDay(true, navigated);
                Agenda_SetDate(navigated);
                active = alAgenda;
            }
            else if (mode == AppointmentViewMode.Month)
            {
                monthCalendar.Value = navigated;
                monthCalendar.Refresh();
                active = monthCalendar;
            }
            else
            {
                if (mode == AppointmentViewMode.Day)
                {
                    if (!IsBusinessDay(navigated))
                        navigated = AlignBusinessDay(true, navigated);
                    m_agendaDate = navigated;
                    weekCalendar.StartDate = navigated;
                    weekCalendar.DaysToShow = 1;
                }
                else if (mode == AppointmentViewMode.Week)
                {
                    DateTime weekStart = navigated.GetWeekStartDay(WeekStartDay);
                    // When the remembered day is outside the new week, its offset from its own
                    // week start is kept. For example, a Wednesday moved to a later week lands on
                    // that week's Wednesday, so going back to Day or Agenda stays on the same
                    // weekday.
                    if (m_agendaDate < weekStart || m_agendaDate > weekStart.AddDays(7))
                    {
                        TimeSpan diff = m_agendaDate - m_agendaDate.GetWeekStartDay(WeekStartDay);
                        m_agendaDate = weekStart.AddDays((int)diff.TotalDays);
                    }
                    // The grid starts at the first business day and spans from the first to the
                    // last business day, so a Monday–Friday mask shows five columns.
                    weekCalendar.StartDate = GetBusinessWeekStart(navigated);
                    weekCalendar.DaysToShow = GetBusinessWeekLength();
                }
                weekCalendar.RefreshData();
                active = weekCalendar;
            }

            // The mode is stored before ViewModeChanged fires, so handlers that read Mode or
            // CurrentDate see the new view.
            m_mode = mode;
            ViewModeChanged?.Invoke(this, new AppointmentViewChangedArgs { Date = navigated });

            active.BringToFront();
            active.Focus();
            // Keeps the toolbar highlight in step when the view changes by code rather than by the
            // toolbar.
            viewsToolbar.SelectedIndex = (int)m_mode;
        }

        /// <summary>
        /// Gives the half-open range a mode covers. For Month, 14 February gives 1 February up to 1
        /// March. The default case keeps the time of day in its end, so 5 March 10:00 ends at 6
        /// March 10:00.
        /// </summary>
        private static void GetRange(AppointmentViewMode mode, DateTime dt, DayOfWeek weekStartDay,
            out DateTime start, out DateTime end)
        {
            switch (mode)
            {
                case AppointmentViewMode.Week:
                    start = dt.GetWeekStartDay(weekStartDay);
                    end = start.AddDays(7);
                    break;
                case AppointmentViewMode.Month:
                    start = new DateTime(dt.Year, dt.Month, 1);
                    end = start.AddMonths(1);
                    break;
                default:
                    start = dt.Date;
                    end = dt.AddDays(1);
                    break;
            }
        }

        private void ReloadAndGoTo(DateTime goToDate)
        {
            // Reloads the source before SetView, so the controls query fresh data.
            DataSource.Refresh();
            SetView(Mode, goToDate);
        }

        public DateTime CurrentDate
        {
            get
            {
                DateTime dt;
                if (Mode == AppointmentViewMode.Agenda)
                    dt = m_agendaDate;
                else if (Mode == AppointmentViewMode.Month)
                    dt = monthCalendar.Value;
                else
                {
                    // MinValue means nothing is selected in the grid, so the first day shown is
                    // used instead.
                    dt = weekCalendar.SelectionStart;
                    if (dt == DateTime.MinValue)
                        dt = weekCalendar.StartDate;
                }
                return dt;
            }
            set
            {
                // Setting a date reloads the data source as well as moving the view.
                ReloadAndGoTo(value);
            }

        }

        #region IFilterView Members

        public bool IsFilterVisible
        {
            get
            {
                return searchPanel.Visible;
            }
            set
            {
                searchPanel.Visible = value;
            }
        }

        public string FilterText
        {
            get
            {
                return searchPanel.Text;
            }
        }

        public void SetFilterText(string text, bool raiseChangeEvent)
        {
            searchPanel.SetText(text, raiseChangeEvent);
        }

        public void RaiseFilterChanged(FilterChangeKind changeKind)
        {
            OnFilterChanged(this, new FilterChangedEventArgs(changeKind));
        }

        public string EmptyFilterText
        {
            get
            {
                return searchPanel.PlaceHolderText;
            }
            set
            {
                searchPanel.PlaceHolderText = value;
            }
        }

        public FilterGroup FilterGroup
        {
            get
            {
                return searchPanel.FilterGroup;
            }
            set { searchPanel.FilterGroup = value; }
        }

        public event EventHandler CaptionChanged;

        #endregion

        #region IFilterable Members

        public IFilterView View
        {
            get { return this; }
        }

        public string Caption
        {
            get
            {
                return m_caption;
            }
            set
            {
                // CaptionChanged fires only when the value really changes.
                if (m_caption != value)
                {
                    m_caption = value;
                    CaptionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler<FilterChangedEventArgs> FilterChanged;

        #endregion

        public event EventHandler ViewModeChanged;

        string m_caption;

        public void Refresh()
        {
            // Refreshes only the active control, without moving its date; the default case covers
            // values outside the four modes by rebuilding the view at the current time.
            switch (m_mode)
            {
                case AppointmentViewMode.Agenda:
                    Agenda_SetDate(m_agendaDate);
                    break;
                case AppointmentViewMode.Day:
                case AppointmentViewMode.Week:
                    weekCalendar.RefreshData();
                    break;
                case AppointmentViewMode.Month:
                    monthCalendar.Refresh();
                    break;
                default:
                    SetView(m_mode, DateTime.Now);
                    break;
            }
        }


        #region IAppointmentView events Members

        /// <summary>
        /// The accessors keep no handlers, so subscribing has no effect and these events are never
        /// raised.
        /// </summary>
        event EventHandler<AppointmentCreateArgs> IAppointmentView.AppointmentCreate
        {
            add { }
            remove { }
        }

        event EventHandler<AppointmentBeginDragArgs> IAppointmentView.AppointmentBeginDrag
        {
            add { }
            remove { }
        }

        event EventHandler<AppointmentDragEndedArgs> IAppointmentView.AppointmentDragEnded
        {
            add { }
            remove { }
        }

        #endregion


        public event EventHandler<AppointmentClickArgs> AppointmentClick;

        void OnAppointmentClick(object item)
        {
            // The handler is checked first, so the shared Args is not touched when nobody listens.
            var handler = AppointmentClick;
            if (handler == null)
                return;
            Args.Appointment = item;
            handler(this, Args);
        }

        CustomAppointment m_clickedAppointment;

        /// <summary>
        /// Called by the week grid for the range it needs. Each source item becomes a
        /// CustomAppointment whose Tag holds the item itself, and click handling later uses that
        /// Tag.
        /// </summary>
        private void weekCalendar_ResolveAppointments(object sender, ResolveAppointmentsEventArgs args)
        {
            IAppointmentDataSource ds = DataSource;
            if (ds == null)
                return;

            foreach (object appointment in ds.GetRange(args.StartDate, args.EndDate))
            {
                Color color = UnassignedColor;
                CustomAppointment x = new CustomAppointment();

                x.Color = Color.White;
                x.Start = (DateTime)ds.GetBindingValue(appointment, AppointmentProperty.Start);
                x.End = (DateTime)ds.GetBindingValue(appointment, AppointmentProperty.End);
                // Short items are stretched to at least 30 minutes so they stay visible, for
                // example 10:00–10:10 is shown as 10:00–10:30.
                var minimum = x.Start.AddMinutes(30);
                if (x.End < minimum)
                {
                    x.End = minimum;
                }
                x.Tag = appointment;
                x.Title = (string)ds.GetBindingValue(appointment, AppointmentProperty.Title);
                x.CardHeader = (string)ds.GetBindingValue(appointment, AppointmentProperty.Card1);
                x.CardBody = (string)ds.GetBindingValue(appointment, AppointmentProperty.Card2);
                x.CardFooter = (string)ds.GetBindingValue(appointment, AppointmentProperty.Card3);
                // A source colour of 0 means none was given, and the item keeps the Firebrick
                // default.
                int sourceColor = (int)ds.GetBindingValue(appointment, AppointmentProperty.Color);
                if (sourceColor != 0)
                    color = Color.FromArgb(sourceColor);

                // Index 0 refers to the first image in the grid's Icons list.
                x.IconIndexes = new int[] { 0 };
                // The fill goes from an adjusted variant of the item colour on the left to the
                // colour itself on the right.
                x.GradientBackColor = new GradientColor() { FillDirection = FillDirection.LeftToRight, StartColor = color.Adjust(0.5f), EndColor = color };
                args.Appointments.Add(x);
            }
        }

        private void weekCalendar_MouseUp(object sender, MouseEventArgs e)
        {
            // Compares by reference: a release over any other CustomAppointment instance cancels
            // the pending click.
            CustomAppointment a = weekCalendar.GetAppointmentAt(e.X, e.Y);
            if (m_clickedAppointment != a)
                m_clickedAppointment = null;
        }

        private void weekCalendar_MouseDown(object sender, MouseEventArgs e)
        {
            // Keeps the grid's current selection only while the pointer is over an appointment
            // with the same Tag; pressing on empty space or on another item clears the pending
            // click.
            CustomAppointment a = weekCalendar.GetAppointmentAt(e.X, e.Y);
            m_clickedAppointment = weekCalendar.SelectedAppointment;
            if (a == null || (m_clickedAppointment != null && m_clickedAppointment.Tag != a.Tag))
                m_clickedAppointment = null;
        }

        private void weekCalendar_Click(object sender, EventArgs e)
        {
            CustomAppointment a = weekCalendar.SelectedAppointment;
            // The click is raised only when the pending item and the selection at click time share
            // a Tag; the pending state is cleared either way.
            if (a != null && m_clickedAppointment != null && m_clickedAppointment.Tag == a.Tag)
            {
                OnAppointmentClick(a.Tag);
            }
            m_clickedAppointment = null;
        }

        public void ToggleNextMode()
        {
            // The date to carry into the next mode depends on which control holds it in the
            // current mode.
            DateTime dt = DateTime.Today;
            if (Mode == AppointmentViewMode.Agenda)
            {
                dt = m_agendaDate;
            }
            else if (Mode == AppointmentViewMode.Day || Mode == AppointmentViewMode.Week)
            {
                dt = weekCalendar.StartDate;
            }
            else
            {
                //must be month view
                dt = m_agendaDate;
                //if date selected in some other monnth then agendaDate - go to agenda when selected valid date
                if (m_agendaDate < monthCalendar.Value || m_agendaDate > monthCalendar.Value.AddMonths(1))
                    dt = monthCalendar.Value;
            }

            // Cycles Agenda, Day, Week, Month and back to Agenda, which relies on the modes being
            // 0..3. Modes not allowed by SetAllowedViews are skipped.
            AppointmentViewMode nextMode = Mode;
            // At most four steps. For example, from Day with mask 0b1001 the loop skips Week (bit
            // 2) and stops at Month (bit 3). If no mode bit is set, the fourth step lands back on
            // the current mode.
            for (int i = 0; i < 4; i++)
            {
                nextMode = (AppointmentViewMode)(((int)nextMode + 1) % 4);
                if (((1 << (int)nextMode) & m_modeMask) != 0)
                    break;
            }
            SetView(nextMode, dt);
        }

        private void Navigate(bool bNext)
        {
            DateTime dt;
            if (Mode == AppointmentViewMode.Agenda)
            {
                // Agenda and Day step to the next or previous business day, Month moves one
                // calendar month and Week moves seven days from the grid's start; SetView then
                // aligns and clamps the result.
                dt = AlignBusinessDay(bNext, m_agendaDate);
            }
            else if (Mode == AppointmentViewMode.Month)
            {
                DateTime date = monthCalendar.Value;
                dt = date.AddMonths(bNext ? 1 : -1);
            }
            else if (Mode == AppointmentViewMode.Day)
            {
                dt = AlignBusinessDay(bNext, m_agendaDate);
            }
            else
            {
                var prevWeek = weekCalendar.StartDate;
                dt = prevWeek.AddDays(bNext ? 7 : -7);
            }
            SetView(Mode, dt);
        }

        private void NavigationButton_Click(object sender, EventArgs e)
        {
            // Any sender other than the right button counts as going back.
            Navigate(sender == rightButton);
        }

        private void viewsToolbar_SelectionChanged(object sender, EventArgs e)
        {
            // The toolbar index is cast straight to the mode; the remembered agenda day is the
            // anchor, so switching modes keeps the same day in view.
            SetView((AppointmentViewMode)viewsToolbar.SelectedIndex, m_agendaDate);
        }

        private void monthCalendar_CustomizeDayCell(object sender, DayCellEventArgs e)
        {
            if (DataSource == null)
                return;

            // The cell covers the whole day, from 00:00:00 to 23:59:59.
            DateTime begin = new DateTime(e.Day.Year, e.Day.Month, e.Day.Day, 0, 0, 0, DateTimeKind.Utc);
            DateTime end = new DateTime(e.Day.Year, e.Day.Month, e.Day.Day, 23, 59, 59, DateTimeKind.Utc);

            AppColor<Color> forecol = Platform.AppStyle.ListForeground;
            AppColor<Color> backcol = Platform.AppStyle.ListBackground;

            //if date is today
            if (begin.Date == DateTime.Today)
            {
                forecol = Platform.AppStyle.ListSelForeground;
                backcol = Platform.AppStyle.ListSelBackground;
            }

            IAppointmentDataSource ds = DataSource;
            // The loop only checks whether the day has at least one item. It stops at the first
            // one and marks the cell with an icon tinted in the text colour.
            foreach (object appointment in ds.GetRange(begin, end))
            {
                e.Image = BaseForm.ImageProvider.GetImage("Home", "incident", (int)forecol);
                e.ImageAlignment = Alignment.MiddleRight;
                e.ImageAutoTransparent = false;
                break;
            }
            // Inactive cells get a fixed light grey background; their text colour still follows
            // the rules above.
            if (e.Inactive)
            {

                e.BackColor = Color.FromArgb(0xCC, 0xCC, 0xCC);
            }
            else
            {
                e.BackColor = (Color)backcol;
            }
            e.ForeColor = (Color)forecol;

            e.TextAlignment = Alignment.BottomCenter;
        }

        private void monthCalendar_DateClicked(object sender, DateClickedEventArgs e)
        {
            // A day click raises AppointmentClick with a new args object that carries only the
            // date.
            EventHandler<AppointmentClickArgs> handler = AppointmentClick;
            if (handler != null)
                handler(this, new AppointmentClickArgs() { Date = e.Day });
        }


        private void Agenda_SetDate(DateTime date)
        {
            // The list is first cleared and then loaded with the half-open range from midnight to
            // the next midnight; without a data source it stays empty.
            m_agendaDate = date.Date;
            DateTime next = m_agendaDate.AddDays(1);
            alAgenda.DataSource = null;
            if (DataSource != null)
            {
                var range = DataSource.GetRange(m_agendaDate, next);
                alAgenda.DataSource = range;
            }
        }

        private void alAgenda_ValidateData(object sender, ValidateDataArgs e)
        {
        }

        private void alAgenda_ButtonClick(object sender, ListButtonEventArgs e)
        {
            // Only the row button named "More" opens the row's item.
            if (e.Name == "More")
            {
                object appointment = alAgenda.GetItemValue(e.Row);
                OnAppointmentClick(appointment);
            }
        }

        public void OnFilterChanged(object sender, FilterChangedEventArgs args)
        {
            FilterChanged?.Invoke(this, args);
        }

        public void SetAllowedRange(DateTime? start, DateTime? end)
        {
            m_minDate = start;
            m_maxDate = end;
        }

        /// <summary>
        /// Arguments are minutes after midnight; the end is limited to 1439 (23:59). For example,
        /// 510 and 1050 give working hours from 8:30 to 17:30. The start is not limited.
        /// </summary>
        public void SetBusinessHours(int startMinute, int endMinute)
        {
            if (endMinute >= 24 * 60)
                endMinute = 24 * 60 - 1;
            weekCalendar.WorkingHourStart = startMinute / 60;
            weekCalendar.WorkingMinuteStart = startMinute % 60;
            weekCalendar.WorkingHourEnd = endMinute / 60;
            weekCalendar.WorkingMinuteEnd = endMinute % 60;
            m_startHour = weekCalendar.WorkingHourStart;
        }

        public void SetBusinessDays(DayOfWeek start, int length)
        {
            // A length outside 1..7 means every day of the week.
            if (length < 1 || length > 7)
                length = 7;
            m_businessStart = start;
            m_businessLength = length;
            m_businessMask = 0;
            // Sets one bit for each day from the start, wrapping after Saturday. For example, a
            // Friday start with length 4 sets bits 5, 6, 0 and 1, which is 0x63.
            int day = (int)m_businessStart;
            for (int i = 0; i < length; i++)
            {
                m_businessMask |= 1 << day;
                day = (day + 1) % 7;
            }
        }

        /// <summary>
        /// Bit n of the mask marks DayOfWeek n as a business day.
        /// </summary>
        public void SetBusinessDays(int mask)
        {
            m_businessMask = mask;
            CalculateBusinessRange();
        }

        /// <summary>
        /// Scans the seven days starting at WeekStartDay and records the first and last business
        /// day. The length counts the days in between too. For example, with the week starting on
        /// Monday, a Monday–Friday mask gives Monday and 5, while a Sunday-and-Monday mask gives
        /// Monday and 7, because Sunday is the last day scanned.
        /// </summary>
        private void CalculateBusinessRange()
        {
            int start = (int)WeekStartDay;
            int end = -1, first = -1;
            for (int d = start; d < start + 7; d++)
            {
                int day = d % 7;
                if ((m_businessMask & (1 << day)) != 0)
                {
                    if (first < 0)
                        first = d;
                    end = d;
                }
            }
            m_businessLength = end - first + 1;
            m_businessStart = (DayOfWeek)(first % 7);
        }

        private DateTime GetBusinessWeekStart(DateTime start)
        {
            start = start.GetWeekStartDay(WeekStartDay);
            if (start.DayOfWeek == m_businessStart)
                return start;
            DayOfWeek day = start.DayOfWeek;
            // The shift is the signed difference of the two DayOfWeek values. For example, with
            // the week starting on Sunday and business days starting on Monday, the grid starts
            // one day later.
            var diff = m_businessStart - day;
            return start.AddDays(diff);
        }

        private int GetBusinessWeekLength()
        {
            return m_businessLength;
        }

        private DateTime AlignBusinessDay(bool next, DateTime dt)
        {
            // Moves at least one day and keeps going until a business day is reached. For example,
            // going forward from a Friday with a Monday–Friday mask skips Saturday and Sunday and
            // returns Monday.
            int step = next ? 1 : -1;
            do
            {
                dt = dt.AddDays(step);
            }
            while (!IsBusinessDay(dt));
            return dt;
        }

        private bool IsBusinessDay(DateTime dt)
        {
            return (((1 << (int)dt.DayOfWeek) & m_businessMask) != 0);
        }

        /// <summary>
        /// Bit i shows or hides toolbar item i. The toolbar is shown only when at least two modes
        /// remain, and the current Mode is not changed.
        /// </summary>
        public void SetAllowedViews(int mask)
        {
            m_modeMask = mask;
            for (int i = 0; i < 4; ++i)
            {
                viewsToolbar.Items[i].IsVisible = ((1 << i) & mask) != 0;
            }
            viewsToolbar.Visible = viewsToolbar.VisibleCount > 1;
        }

        public List<IListSearchButton> SearchButtons
        {
            get
            {
                return searchPanel.SearchButtons;
            }
            set
            {
                searchPanel.SearchButtons = value;
            }
        }

        public DayOfWeek WeekStartDay { get; set; }

        public CalendarWeekRule WeekRule { get; set; }

        public event EventHandler<SearchButtonClickEventArgs> SearchButtonClick;

        private void SearchPanel_SearchButtonClick(object sender, SearchButtonClickEventArgs e)
        {
            IListSearchButton button = e.Button;
            // Buttons with several commands open a choice dialog through Form, which must be
            // assigned; the chosen index is applied and the command run. Other buttons are passed
            // on through SearchButtonClick.
            if (button is IMultiCommand multiCommand)
            {
                Form.MessageBox((int index) =>
                {
                    multiCommand.Selection = index;
                    multiCommand.Execute();
                }, e.Button.AccessibleLabel, false, multiCommand.DefaultText, multiCommand.Labels);
            }
            else
            {
                SearchButtonClick?.Invoke(sender, e);
            }
        }
    }
}
