// Stand-in for the Renvaren.Controls.OutlookControls toolkit library: the day/week planner and the month
// calendar with their appointment and day-cell events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Alignment = Renvaren.Controls.AdvancedList.Alignment;

namespace Renvaren.Controls.OutlookControls
{
    public enum FillDirection { LeftToRight, TopToBottom }

    public class GradientColor
    {
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }
        public FillDirection FillDirection { get; set; }
        public void Fill(Graphics g, Rectangle r)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            var mode = FillDirection == FillDirection.LeftToRight ? LinearGradientMode.Horizontal : LinearGradientMode.Vertical;
            using (var b = new LinearGradientBrush(r, StartColor, EndColor, mode)) g.FillRectangle(b, r);
        }
    }

    public class CustomAppointment
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Title { get; set; }
        public string CardHeader { get; set; }
        public string CardBody { get; set; }
        public string CardFooter { get; set; }
        public Color Color { get; set; } = Color.White;
        public GradientColor GradientBackColor { get; set; }
        public int[] IconIndexes { get; set; }
        public object Tag { get; set; }
    }

    public class ResolveAppointmentsEventArgs : EventArgs
    {
        public ResolveAppointmentsEventArgs(DateTime start, DateTime end) { StartDate = start; EndDate = end; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }
        public List<CustomAppointment> Appointments { get; } = new List<CustomAppointment>();
    }
    public delegate void ResolveAppointmentsEventHandler(object sender, ResolveAppointmentsEventArgs args);

    public class DrawDayHeaderEventArgs : EventArgs
    {
        public DrawDayHeaderEventArgs(DateTime day) { Day = day; }
        public DateTime Day { get; }
        public string HeaderText { get; set; }
    }
    public delegate void DrawDayHeaderEventHandler(object sender, DrawDayHeaderEventArgs args);

    /// <summary>A planner showing DaysToShow days as columns of half-hour rows with the appointments of each day.</summary>
    public class OutlookWeekCalendar : Control
    {
        public enum HourFormatMode { Format12Hour, Format24Hour }

        private readonly VScrollBar m_scroll = new VScrollBar { Dock = DockStyle.Right };
        private List<CustomAppointment> m_appointments = new List<CustomAppointment>();
        private readonly Dictionary<CustomAppointment, Rectangle> m_rects = new Dictionary<CustomAppointment, Rectangle>();
        private DateTime m_startDate = DateTime.Today;
        private int m_daysToShow = 7;

        public OutlookWeekCalendar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            m_scroll.ValueChanged += (s, e) => Invalidate();
            Controls.Add(m_scroll);
        }

        public event ResolveAppointmentsEventHandler ResolveAppointments;
        public event DrawDayHeaderEventHandler DrawDayHeader;

        public DateTime StartDate { get { return m_startDate; } set { m_startDate = value.Date; RefreshData(); } }
        public int DaysToShow { get { return m_daysToShow; } set { m_daysToShow = Math.Max(1, value); RefreshData(); } }
        public HourFormatMode HourFormat { get; set; } = HourFormatMode.Format24Hour;
        public Font FontHeader { get; set; } = DefaultFont;
        public Font FontHour { get; set; } = DefaultFont;
        public int StartHour { get { return m_scroll.Value / Math.Max(1, 2 * HalfHourHeight); } set { UpdateScroll(); m_scroll.Value = Math.Min(m_scroll.Maximum, Math.Max(0, value * 2 * HalfHourHeight)); } }
        public int HeaderHeight { get; set; } = 20;
        public int HalfHourHeight { get; set; } = 18;
        public int ScrollbarWidth { get { return m_scroll.Width; } set { m_scroll.Width = value; } }
        public bool UseGradient { get; set; }
        public ImageList Icons { get; set; }
        public Color SundayBackColor { get; set; } = Color.White;
        public Color SaturdayBackColor { get; set; } = Color.White;
        public Color HourLabelBGColor { get; set; } = Color.White;
        public Color HourSeperatorColor { get; set; } = Color.LightGray;
        public Color HalfHourSeperatorColor { get; set; } = Color.Gainsboro;
        public Color WorkingHourColor { get; set; } = Color.White;
        public Color HeaderForeColor { get; set; } = Color.Black;
        public Color HourLabelColor { get; set; } = Color.Black;
        public Color HourLabelSelectedColor { get; set; } = Color.White;
        public Color HourLabelSelectedBGColor { get; set; } = SystemColors.Highlight;
        public Color SelectionColor { get; set; } = SystemColors.Highlight;
        public Color TimeLineColor { get; set; } = Color.Red;
        public int WorkingHourStart { get; set; } = 8;
        public int WorkingMinuteStart { get; set; }
        public int WorkingHourEnd { get; set; } = 18;
        public int WorkingMinuteEnd { get; set; }
        /// <summary>Start of the selected half hour, or MinValue when nothing is selected.</summary>
        public DateTime SelectionStart { get; private set; } = DateTime.MinValue;
        public CustomAppointment SelectedAppointment { get; private set; }

        private int HourColumnWidth => TextRenderer.MeasureText("00:00", FontHour).Width + 6;
        private int DayWidth => Math.Max(1, (ClientSize.Width - ScrollbarWidth - HourColumnWidth) / m_daysToShow);

        private void UpdateScroll()
        {
            int content = 48 * HalfHourHeight;
            int page = Math.Max(1, ClientSize.Height - HeaderHeight);
            m_scroll.Maximum = Math.Max(0, content - 1);
            m_scroll.LargeChange = page;
            m_scroll.SmallChange = HalfHourHeight;
        }

        /// <summary>Asks the owner for the appointments of the shown days and redraws.</summary>
        public void RefreshData()
        {
            var args = new ResolveAppointmentsEventArgs(m_startDate, m_startDate.AddDays(m_daysToShow));
            ResolveAppointments?.Invoke(this, args);
            m_appointments = args.Appointments;
            if (SelectedAppointment != null && !m_appointments.Exists(a => a.Tag == SelectedAppointment.Tag)) SelectedAppointment = null;
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        public CustomAppointment GetAppointmentAt(int x, int y)
        {
            foreach (var kv in m_rects) if (kv.Value.Contains(x, y)) return kv.Key;
            return null;
        }

        private int YOf(DateTime t) => HeaderHeight - m_scroll.Value + (int)(t.TimeOfDay.TotalMinutes * HalfHourHeight / 30);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int hw = HourColumnWidth, dw = DayWidth;
            m_rects.Clear();
            var clip = g.Clip;
            g.SetClip(new Rectangle(0, HeaderHeight, ClientSize.Width, ClientSize.Height - HeaderHeight));
            for (int h = 0; h < 48; h++)
            {
                int y = HeaderHeight - m_scroll.Value + h * HalfHourHeight;
                using (var pen = new Pen(h % 2 == 0 ? HourSeperatorColor : HalfHourSeperatorColor)) g.DrawLine(pen, hw, y, ClientSize.Width, y);
                if (h % 2 == 0)
                {
                    int hour = h / 2;
                    string label = HourFormat == HourFormatMode.Format24Hour ? hour.ToString("00", CultureInfo.InvariantCulture) + ":00" : ((hour + 11) % 12 + 1).ToString(CultureInfo.InvariantCulture) + (hour < 12 ? "am" : "pm");
                    using (var bg = new SolidBrush(HourLabelBGColor)) g.FillRectangle(bg, 0, y, hw, 2 * HalfHourHeight);
                    TextRenderer.DrawText(g, label, FontHour, new Rectangle(0, y, hw, HalfHourHeight), HourLabelColor, TextFormatFlags.Right);
                }
            }
            for (int d = 0; d < m_daysToShow; d++)
            {
                DateTime day = m_startDate.AddDays(d);
                int x = hw + d * dw;
                using (var pen = new Pen(HourSeperatorColor)) g.DrawLine(pen, x, HeaderHeight, x, ClientSize.Height);
                foreach (CustomAppointment a in m_appointments)
                {
                    if (a.End <= day || a.Start >= day.AddDays(1)) continue;
                    DateTime s = a.Start < day ? day : a.Start, en = a.End > day.AddDays(1) ? day.AddDays(1).AddTicks(-1) : a.End;
                    var r = new Rectangle(x + 2, YOf(s), dw - 4, Math.Max(HalfHourHeight, YOf(en) - YOf(s)));
                    m_rects[a] = r;
                    if (a.GradientBackColor != null && UseGradient) a.GradientBackColor.Fill(g, r);
                    else using (var b = new SolidBrush(a.GradientBackColor?.EndColor ?? a.Color)) g.FillRectangle(b, r);
                    using (var pen = new Pen(a == SelectedAppointment ? SelectionColor : HourSeperatorColor, a == SelectedAppointment ? 2 : 1)) g.DrawRectangle(pen, r);
                    int tx = r.X + 2;
                    if (Icons != null && a.IconIndexes != null)
                        foreach (int i in a.IconIndexes) if (i >= 0 && i < Icons.Images.Count) { g.DrawImage(Icons.Images[i], tx, r.Y + 2); tx += Icons.ImageSize.Width + 2; }
                    string text = string.Join("\n", new[] { a.CardHeader, a.Title, a.CardBody, a.CardFooter }.Where(t => !string.IsNullOrEmpty(t)));
                    TextRenderer.DrawText(g, text, Font, new Rectangle(tx, r.Y + 2, r.Right - tx - 2, r.Height - 4), Color.Black, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                }
                if (day == DateTime.Today)
                    using (var pen = new Pen(TimeLineColor, 2)) g.DrawLine(pen, x, YOf(DateTime.Now), x + dw, YOf(DateTime.Now));
            }
            if (SelectionStart != DateTime.MinValue && SelectedAppointment == null)
            {
                int d = (SelectionStart.Date - m_startDate).Days;
                if (d >= 0 && d < m_daysToShow)
                    using (var b = new SolidBrush(Color.FromArgb(60, SelectionColor))) g.FillRectangle(b, hw + d * dw, YOf(SelectionStart), dw, HalfHourHeight);
            }
            g.Clip = clip;
            for (int d = 0; d < m_daysToShow; d++)
            {
                DateTime day = m_startDate.AddDays(d);
                var args = new DrawDayHeaderEventArgs(day) { HeaderText = day.ToString("ddd d", CultureInfo.CurrentCulture) };
                DrawDayHeader?.Invoke(this, args);
                Color back = day.DayOfWeek == DayOfWeek.Sunday ? SundayBackColor : day.DayOfWeek == DayOfWeek.Saturday ? SaturdayBackColor : BackColor;
                var r = new Rectangle(hw + d * dw, 0, dw, HeaderHeight);
                using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
                TextRenderer.DrawText(g, args.HeaderText, FontHeader, r, HeaderForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The selection is updated after the handlers ran, so they can read the previous one.
            base.OnMouseDown(e);
            Focus();
            SelectedAppointment = GetAppointmentAt(e.X, e.Y);
            int d = (e.X - HourColumnWidth) / DayWidth;
            if (e.Y > HeaderHeight && d >= 0 && d < m_daysToShow)
            {
                int half = (e.Y - HeaderHeight + m_scroll.Value) / Math.Max(1, HalfHourHeight);
                SelectionStart = m_startDate.AddDays(d).AddMinutes(30 * half);
            }
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            m_scroll.Value = Math.Max(0, Math.Min(m_scroll.Maximum - m_scroll.LargeChange + 1, m_scroll.Value - e.Delta / 120 * HalfHourHeight * 2));
        }
    }

    public class DayCellEventArgs : EventArgs
    {
        public DayCellEventArgs(DateTime day, bool inactive) { Day = day; Inactive = inactive; }
        public DateTime Day { get; }
        /// <summary>True for days outside the shown month.</summary>
        public bool Inactive { get; }
        public Image Image { get; set; }
        public Alignment ImageAlignment { get; set; } = Alignment.MiddleRight;
        public bool ImageAutoTransparent { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public Alignment TextAlignment { get; set; } = Alignment.MiddleCenter;
    }
    public delegate void CustomizeDayCellHandler(object sender, DayCellEventArgs e);

    public class DateClickedEventArgs : EventArgs
    {
        public DateClickedEventArgs(DateTime day) { Day = day; }
        public DateTime Day { get; }
    }
    public delegate void DateClickedHandler(object sender, DateClickedEventArgs e);

    /// <summary>A month grid of days (six weeks) whose cells the owner can colour and decorate.</summary>
    public class OutlookMonthCalendar : Control
    {
        private DateTime m_value = DateTime.Today;

        public OutlookMonthCalendar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public event CustomizeDayCellHandler CustomizeDayCell;
        public event DateClickedHandler DateClicked;

        public DateTime Value { get { return m_value; } set { m_value = value.Date; Invalidate(); } }
        public DateTime MinDate { get; set; } = DateTime.MinValue;
        public DateTime MaxDate { get; set; } = DateTime.MaxValue;
        public bool DaysGrid { get; set; } = true;
        public Color DaysGridColor { get; set; } = Color.Gray;
        public Font FontWeekLetters { get; set; } = DefaultFont;
        public bool ShowTitle { get; set; } = true;
        public bool ShowToday { get; set; } = true;
        public bool ShowWeekNumbers { get; set; }
        public Color TrailingForeColor { get; set; } = Color.Gray;
        public Color WeekendSaturdayForeColor { get; set; } = Color.Blue;
        public Color WeekendSundayForeColor { get; set; } = Color.Red;
        public Color WeekLettersBackColor { get; set; } = Color.White;
        public Color WeekLettersForeColor { get; set; } = Color.Black;
        public Color SelectedCellBackColor { get; set; } = SystemColors.Highlight;
        public Color SelectedCellForeColor { get; set; } = SystemColors.HighlightText;

        private DateTime FirstShown
        {
            get
            {
                var first = new DateTime(m_value.Year, m_value.Month, 1);
                int diff = ((int)first.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
                return first.AddDays(-diff);
            }
        }
        private int TitleHeight => ShowTitle ? Font.Height + 6 : 0;
        private int LettersHeight => FontWeekLetters.Height + 4;
        private int WeekNumberWidth => ShowWeekNumbers ? TextRenderer.MeasureText("00", FontWeekLetters).Width + 4 : 0;
        private Rectangle CellRect(int i)
        {
            int top = TitleHeight + LettersHeight;
            int w = (ClientSize.Width - WeekNumberWidth) / 7, h = Math.Max(1, (ClientSize.Height - top) / 6);
            return new Rectangle(WeekNumberWidth + (i % 7) * w, top + (i / 7) * h, w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (ShowTitle) TextRenderer.DrawText(g, m_value.ToString("Y", CultureInfo.CurrentCulture), Font, new Rectangle(0, 0, ClientSize.Width, TitleHeight), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            var dtf = CultureInfo.CurrentCulture.DateTimeFormat;
            using (var b = new SolidBrush(WeekLettersBackColor)) g.FillRectangle(b, 0, TitleHeight, ClientSize.Width, LettersHeight);
            DateTime first = FirstShown;
            for (int c = 0; c < 7; c++)
            {
                Rectangle r = CellRect(c); r.Y = TitleHeight; r.Height = LettersHeight;
                TextRenderer.DrawText(g, dtf.GetShortestDayName(first.AddDays(c).DayOfWeek), FontWeekLetters, r, WeekLettersForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            for (int i = 0; i < 42; i++)
            {
                DateTime day = first.AddDays(i);
                Rectangle r = CellRect(i);
                bool inactive = day.Month != m_value.Month;
                Color fore = inactive ? TrailingForeColor : day.DayOfWeek == DayOfWeek.Sunday ? WeekendSundayForeColor : day.DayOfWeek == DayOfWeek.Saturday ? WeekendSaturdayForeColor : ForeColor;
                var args = new DayCellEventArgs(day, inactive) { BackColor = BackColor, ForeColor = fore };
                CustomizeDayCell?.Invoke(this, args);
                bool sel = day == m_value;
                using (var b = new SolidBrush(sel ? SelectedCellBackColor : args.BackColor)) g.FillRectangle(b, r);
                if (args.Image != null)
                {
                    Rectangle ir = Renvaren.Controls.AdvancedList.AdvancedList.AlignRect(args.Image.Size, Rectangle.Inflate(r, -2, -2), args.ImageAlignment);
                    g.DrawImage(args.Image, ir);
                }
                using (var sf = Renvaren.Controls.AdvancedList.AdvancedList.CreateStringFormat(args.TextAlignment))
                using (var b = new SolidBrush(sel ? SelectedCellForeColor : args.ForeColor))
                    g.DrawString(day.Day.ToString(CultureInfo.CurrentCulture), Font, b, r, sf);
                if (DaysGrid) using (var pen = new Pen(DaysGridColor)) g.DrawRectangle(pen, r);
                if (ShowWeekNumbers && i % 7 == 0)
                {
                    int wk = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(day, dtf.CalendarWeekRule, dtf.FirstDayOfWeek);
                    TextRenderer.DrawText(g, wk.ToString(CultureInfo.CurrentCulture), FontWeekLetters, new Rectangle(0, r.Y, WeekNumberWidth, r.Height), TrailingForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            base.OnPaint(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            for (int i = 0; i < 42; i++)
                if (CellRect(i).Contains(e.Location))
                {
                    DateTime day = FirstShown.AddDays(i);
                    if (day < MinDate || day > MaxDate) return;
                    Value = day;
                    DateClicked?.Invoke(this, new DateClickedEventArgs(day));
                    return;
                }
        }
    }
}
