/*
 * A pop-up calendar lets the user pick a day by mouse or keyboard, with three zoom levels held in
 * Mode: 0 is a day grid for one month, 1 a 4x3 grid of months and 2 a 4x3 grid of twelve years.
 * m_initialDate fixes the page on view, Selected is the hovered or keyboard-chosen cell, and
 * m_date is the value passed in through Date. Popup shows the control, takes focus and mouse
 * capture, and stores the callback that SetDateAndClose invokes with the chosen day. Close runs
 * the one-shot m_closed action and hides the control. FindDate and SelectDate hit-test against the
 * layout that PaintGrid and DrawMonthHeader draw, so a layout change must be made on both sides.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Renvaren.Controls.DetailView;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Renvaren.UI.WindowsMobile
{
	public class DayPicker : UserControl
	{
		/// <summary>
		/// Receives the picked date, or null when the value is cleared; Popup sets it.
		/// </summary>
		internal Action<DateTime?> m_setDate;
		/// <summary>
		/// One-shot action run by Close.
		/// </summary>
		Action m_closed;
		/// <summary>
		/// Header button under the pointer: -1 none, 0 previous page, 1 next page, 2 today, 3 clear
		/// (nullable only), 4 the title, which zooms out.
		/// </summary>
		int m_button;

		/// <summary>
		/// First day of the page's month; month and year modes take the year, or the 12-year block,
		/// from it.
		/// </summary>
		DateTime m_initialDate;
		/// <summary>
		/// SetDateAndClose keeps the time of day and Kind of this value.
		/// </summary>
		DateTime m_date;
		/// <summary>
		/// Space and the header title raise it, and choosing a cell in the month or year grid
		/// lowers it.
		/// </summary>
		int Mode;
		Brush ActiveBackground = new SolidBrush(Color.FromArgb(255, 240, 240, 240));

		public void Popup(Item item, Rectangle rc)
		{
			// The inner Popup resets m_closed to null, so the item's close action has to be
			// assigned after this call.
			this.Popup((d) => { item.Value = d; }, rc);
			this.m_closed = delegate()
			{
				DetailView parent = item.Parent;
				if (item.Parent != null)
				{
					parent.Invalidate();
					parent.Focus();
				}
			};
		}

        public void Popup(Action<DateTime?> setDate, Rectangle rc)
		{
			TimePicker.UpdatePosition(this, rc);

			this.m_setDate = setDate;
			this.m_closed = null;
			BringToFront();
			Show();
			Focus();
			// With capture, clicks outside the control still come here, and OnMouseDown closes the
			// picker when the point lies outside its bounds.
			Capture = true;
		}

		protected override void OnLostFocus(EventArgs e)
		{
			// Losing focus ends the pick without calling m_setDate.
			Close();
			base.OnLostFocus(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (Visible && !this.IsDisposed)
			{
				// Capture is requested again once the mouse-up has been processed, so that later
				// clicks outside keep reaching this control.
				this.BeginInvoke(new Action(delegate()
				{
					Capture = true;
				}));
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			Keys key = keyData;
			int v = 0;
			// Keyboard moves start from the highlighted cell, else from the current value if one
			// was set, else from the first day of the page.
			DateTime selected = m_initialDate;
			var selDate = Selected;
			if (selDate != null)
				selected = selDate.Value;
			else if (m_date != new DateTime())
				selected = m_date;

			switch (key)
			{
				case Keys.Left: v = -1; break;
				case Keys.Right: v = +1; break;
				// Month and year grids have four columns, so up and down move a row of 4 months or
				// years, while the day grid moves a week.
				case Keys.Down: v = Mode == 0 ? +7 : +4; break;
				case Keys.Up: v = Mode == 0 ? -7 : -4; break;
				// Page keys jump 28 days in day mode, or 12 months or years in the other modes.
				case Keys.Next:
				case Keys.Prior:
					if (Mode == 0)
						v = key == Keys.Prior ? -28 : +28;
					else
						v = key == Keys.Prior ? -12 : +12;
					break;
				// Space zooms out one level and stops at the year grid.
				case Keys.Space:
					if (Mode < 2)
					{
						Mode++;
						Invalidate();
						Focus();
					}
					return true;
				case Keys.Back:
				case Keys.Delete:
					// Clearing works only on nullable pickers, but the key is consumed either way.
					if (this.IsNullable)
					{
						Selected = null;
						SetDateAndClose(null);
					}
					return true;
				case Keys.Enter:
					// Enter reuses the click path, so day mode commits the day and the other modes
					// zoom into the chosen month or year; e is null, and the part of OnMouseDown
					// that reads e is not reached because Selected was just assigned.
					this.Selected = selected;
					this.OnMouseDown(null);
					return true;
				case Keys.Escape:
				// Escape and Tab, with or without Shift, close without setting a value.
				case Keys.Tab:
				case Keys.Shift | Keys.Tab:
					Close();
					return true;
			}
			if (v != 0)
			{
                //let's calculate where is the current start day if it is off a screen
                DateTime minDt;
                DateTime maxDt;
                // minDt up to maxDt is the span of dates visible on the current page, built the
                // same way as in PaintGrid and FindDate.
                if( Mode == 0 ) //Day mode
                {
                    //let's calculate from which day, 1st row is started in the month
                    DateTime fd = m_initialDate;
                    // The offset is 1 to 7, so the first row always begins with at least one day
                    // of the previous month.
                    int offset = GetStartingDayOffset(fd);
                    minDt = fd.AddDays(-offset);
                    maxDt = fd.AddMonths(1);
                    int days = (int)(maxDt - minDt).TotalDays;
                    // Rows round up to whole weeks: a 31-day month whose first day starts the week
                    // gets offset 7, then 38 days, (38+6)/7 = 6 rows and 42 cells.
                    int rows = (days + 6) / 7;
                    days = rows * 7;
                    maxDt = minDt.AddDays(days);
                }
                else if (Mode == 1)//month mode
                {
                    minDt = new DateTime(m_initialDate.Year, 1, 1);
                    maxDt = minDt.AddMonths(12);
                }
                else //year mode
                {
                    // The year page spans twelve years from YearModeStartDate.
                    DateTime dt = YearModeStartDate;
                    minDt = new DateTime(dt.Year, 1, 1);
                    maxDt = minDt.AddYears(12);
                }

				// Selected moves by v in the unit of the mode (days, months or years); if it then
				// falls outside minDt to maxDt, MoveDate turns one page toward it.
				switch (Mode)
				{
					case 0: Selected = selected.AddDays(v); break;
					case 1: Selected = selected.AddMonths(v); break;
					case 2: Selected = selected.AddYears(v); break;
				}
                //see if new date is off and we need to update out view
                if (Selected < minDt)
                    MoveDate(-1);
                else if (Selected >= maxDt)
                    MoveDate(+1);

                Invalidate();
                return true;
			}
			// Keys not handled above keep their default processing.
			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// When true, Close disposes the control, so it cannot be popped up again afterwards.
		/// </summary>
		public bool DisposeOnClose
		{
			get;
			set;
		}

		public void Close()
		{
			Capture = false;
			// The action is taken and cleared before it runs, so it fires once even if its focus
			// change makes OnLostFocus call Close again.
			var closed = m_closed;
			m_closed = null;
			if (closed != null)
				closed();
			Visible = false;

			if (this.DisposeOnClose)
				this.Dispose();
		}

		/// <summary>
		/// The constructor scales the two heights but not the font sizes.
		/// </summary>
		int MonthHeaderHeight = 32;
		int MonthHeaderFontSize = 14;
		int DayHeaderHeight = 24;
        int DayNameHeaderFontSize = 12;

		public DayPicker()
		{
			Width = BaseForm.ScaleCoord(317);
			Height = BaseForm.ScaleCoord(300);
            MonthHeaderHeight = BaseForm.ScaleCoord(MonthHeaderHeight);
            DayHeaderHeight = BaseForm.ScaleCoord(DayHeaderHeight);
			ResizeRedraw = true;
			TabStop = true;
		}

		/// <summary>
		/// Enables the clear button in the header and the Back and Delete keys; a clear passes null
		/// to m_setDate.
		/// </summary>
		public bool IsNullable
		{
			get;
			set;
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			SelectDate(-1, -1);
			base.OnMouseLeave(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			SelectDate(e.X, e.Y);
			base.OnMouseMove(e);
		}

		/// <summary>
		/// Hover tracking: (-1, -1) from OnMouseLeave clears both the highlighted cell and the
		/// header button.
		/// </summary>
		void SelectDate(int x, int y)
		{
			int button = -1;
			DateTime? selected = FindDate(x, y);
			if (this.Selected != selected)
			{
				Selected = selected;
                Invalidate();
			}
			else
			{
				// Header squares are tested only when the hovered cell did not change, so moving
				// onto a new cell resets m_button to -1; each square is MonthHeaderHeight wide,
				// and the rest of the header row counts as the title.
				int outerSize = MonthHeaderHeight;
				int w = this.Width;
				if (y >= 0 && y < outerSize)
				{
					int innerSize = outerSize * 2;
					if (x >= 0 && x < outerSize)
						button = 0;
					else if (x >= outerSize && x < innerSize)
						button = 2;
					else if (x >= w - outerSize && x < w)
						button = 1;
					else if (x >= w - innerSize && x < w - outerSize && IsNullable)
						button = 3;
                    else if (x >= 0 && x < w)
                        button = 4;

				}
			}
			if (m_button != button)
			{
				m_button = button;
				Invalidate();
			}
		}

		/// <summary>
		/// A highlighted cell wins over header buttons; a click that hits neither closes the picker
		/// only when the point lies outside the control, and a click on empty space inside does
		/// nothing.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (Selected != null)
			{
				if (Mode != 0)
				{
					m_initialDate = new DateTime(Selected.Value.Year, Selected.Value.Month, 1);
					Mode--;
					Invalidate();
				}
				else
					SetDateAndClose(Selected);
			}
			else if (m_button >= 0)
			{
				if (m_button == 0)
					MoveDate(-1);
				else if (m_button == 1)
					MoveDate(+1);
				else if (m_button == 2)
					this.SetDateAndClose(DateTime.Today);
				else if (m_button == 3)
					this.SetDateAndClose(null);
                else if (m_button == 4)
                {
                    if (Mode < 2)
                        Mode++;
                }

				Invalidate();
				Focus();
			}
			else if (e.X < 0 || e.Y < 0 || e.X > this.Width || e.Y > this.Height)
				this.Close();
		}

		void SetDateAndClose(DateTime? value)
		{
			if (value == null)
				this.m_setDate(null);
			else
			{
				DateTime d = value.Value;
				// Only the calendar day of the pick is used: if m_date is at 14:30 and a new day
				// is chosen, the result is that day at 14:30.
				d = new DateTime(d.Year, d.Month, d.Day, m_date.Hour, m_date.Minute, m_date.Second, m_date.Kind);
				this.m_setDate(d);
			}
			Close();
		}

		/// <summary>
		/// Turns delta pages: a month in the day grid, a year in the month grid, twelve years in
		/// the year grid.
		/// </summary>
		void MoveDate(int delta)
		{
			if (Mode == 0)
				m_initialDate = m_initialDate.AddMonths(delta);
			else if (Mode == 1)
				m_initialDate = m_initialDate.AddYears(delta);
			else
				m_initialDate = m_initialDate.AddYears(delta * 12);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// One wheel notch of +120 gives -1, an earlier page; a delta below 120 in size gives 0
			// and does not move.
			int delta = -e.Delta / 120;
			MoveDate(delta);
			Invalidate();
			base.OnMouseWheel(e);
		}

        /// <summary>
        /// Rounds the page year down to a multiple of 12, so each year grid is a fixed block: a
        /// year with remainder 7 starts its block 7 years earlier.
        /// </summary>
        DateTime YearModeStartDate
        {
            get
            {
                int delta = this.m_initialDate.Year % 12;
                return this.m_initialDate.AddYears(-delta);
            }
        }

		/// <summary>
		/// Maps a client point to the date of the cell under it, or null outside the grid; the grid
		/// starts below the header, below the day-name row in day mode, and below a 1-pixel border.
		/// </summary>
		DateTime? FindDate(int x, int y)
		{
			int dayHeight = this.Mode == 0 ? DayHeaderHeight : 0;
			int yOffset = MonthHeaderHeight + dayHeight + 1;
			int h = this.Height - 1 - yOffset;
			int w = this.Width - 2;
			y -= yOffset;
			x--;
			if (y < 0 || x < 0 || x > w || y > h)
				return null;

			if (this.Mode != 0)
			{
				int cw = w / 4;
				int ch = h / 3;
				// Column and row are clamped so that the leftover pixels at the right and bottom,
				// which DrawMonthOrYear gives to the last column and row, still hit those cells.
				int index = Math.Min(3, x / cw) + (4 * Math.Min(2, y / ch));
				if (this.Mode == 1)
				{
					// Adding index + 1 minus the current month lands on month index + 1 of the
					// page year.
					return this.m_initialDate.AddMonths(index + 1 - m_initialDate.Month);
				}
				else
				{
					return YearModeStartDate.AddYears(index);
				}
			}


			// Same page layout as PaintGrid; column width and cell height round up.
			DateTime dt = this.m_initialDate;
			int fdow = GetStartingDayOffset(dt);
			DateTime d = dt.AddDays(-fdow);
			DateTime d1 = dt.AddMonths(1);
			int days = (int)(d1 - d).TotalDays;
			int rows = (days + 6) / 7;
			days = rows * 7;
			d1 = d.AddDays(days);

			int columns = (w + 6) / 7;
			int cellHeight = (h + rows - 1) / rows;
			y /= cellHeight;
			x /= columns;

			DateTime r = d.AddDays(x + (y * 7));
			if (r < d || r > d1)
				return null;

			return r;
		}

		DateTime? Selected
		{
			get;
			set;
		}

		/// <summary>
		/// A new value is also highlighted and moves the page to its month, while an equal value
		/// changes nothing.
		/// </summary>
		public DateTime Date
		{
			get
			{
				return this.m_date;
			}
			set
			{
				if (m_date != value)
				{
					m_date = value;
					this.Selected = value;
					m_initialDate = new DateTime(m_date.Year, m_date.Month, 1);
					Invalidate();
				}
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Everything is drawn into a bitmap and copied in one call, and OnPaintBackground is
			// left empty, so the screen is updated in a single copy.
			using (Bitmap bmp = new Bitmap(Width, Height))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					PaintGrid(g, 1, 1, Width - 2, Height - 2);


					// The frame is one pixel smaller because DrawRectangle covers width + 1
					// pixels.
					Rectangle r = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
					using (Pen pen = new Pen(Platform.AppStyle.FormBackground))
						g.DrawRectangle(pen, r);
				}
				e.Graphics.DrawImageUnscaled(bmp, new Point(0, 0));
			}

		}

		/// <summary>
		/// The header is drawn in every mode; after it, month and year modes hand the rest to
		/// DrawMonthOrYear, while day mode adds the day-name row and a grid of rows x 7 days
		/// starting at d.
		/// </summary>
		void PaintGrid(Graphics g, int x, int y, int width, int height)
		{
			DateTime initialDate = m_initialDate;
			int fdow = GetStartingDayOffset(initialDate);
		
			DateTime d = initialDate.AddDays(-fdow);
			DateTime d1 = initialDate.AddMonths(1);
			int days = (int)(d1 - d).TotalDays;
			int rows = (days + 6) / 7;
			days = rows * 7;

			int headerHeight = MonthHeaderHeight;
			DrawMonthHeader(g, initialDate, x, y, width, headerHeight);
			y += headerHeight;
			height -= headerHeight;
			if (Mode != 0)
			{
				DrawMonthOrYear(g, x, y, width, height);
				return;
			}
			int dayHeaderHeight = DayHeaderHeight;
			DrawDayNames(g, x, y, width, dayHeaderHeight);
			y += dayHeaderHeight;
			height -= dayHeaderHeight;

			DateTime today = DateTime.Today;
			int columns = (width + 6) / 7;
			int cellHeight = (height + rows - 1) / rows;
            for (int i = 0; i < days; i++)
            {
                DateTime r = d.AddDays(i);
                bool sameMonth = r.Month == initialDate.Month;

                int column = i % 7;
                int row = i / 7;
                // Cell origins use column * width / 7 to spread rounding across the row, while
                // each cell is drawn with the rounded-up column width.
                Rectangle rect = new Rectangle(x + column * width / 7, y + row * height / rows, columns, cellHeight);

                AppColor<Color> bg = sameMonth ? Platform.AppStyle.FormItemBackground : Platform.AppStyle.FormItemBackground;
                // Days outside the page month, Saturdays and Sundays use the disabled color.
                AppColor<Color> fg = !sameMonth || r.DayOfWeek == 0 || r.DayOfWeek == DayOfWeek.Saturday ? Platform.AppStyle.FormItemDisabled : Platform.AppStyle.FormItemForeground;

                bool isSelected = Selected != null && Selected.Value.Date == r.Date;
                bool isToday = r.Date == today;
                bool isCurrent = m_date.Date == r.Date;

                DrawCell(g, rect, r.Day.ToString(), isToday, isSelected, isCurrent, fg, bg);
            }
		}

		/// <summary>
		/// Draws twelve cells, 4 columns by 3 rows: month names in mode 1, or years from
		/// YearModeStartDate in mode 2.
		/// </summary>
		void DrawMonthOrYear(Graphics g, int x, int y, int width, int height)
		{
            int xDim = width / 4;
            int yDim = height / 3;
            DateTime now = DateTime.Now;
			DateTime yearModeStartDate = YearModeStartDate;
            for (int i = 0; i < 12; i++)
            {
                bool isSelected = false;
                bool isCurrent = false;
                bool isToday = false;

                Rectangle rect = new Rectangle(x + (i % 4) * xDim, y + (i / 4) * yDim, xDim, yDim);
                string text;
                if (Mode == 1)
                {
                    // Month names come from the UI culture, with cell i showing month i + 1.
                    text = CultureInfo.CurrentUICulture.DateTimeFormat.AbbreviatedMonthNames[i];
                    isToday = m_initialDate.Year == now.Year && i + 1 == now.Month;
                    isSelected = Selected != null && Selected.Value.Month == i + 1;
                    isCurrent = m_date.Year == m_initialDate.Year && m_date.Month == (i + 1);
                }
                else
                {
                    int year = yearModeStartDate.Year + i;
                    text = (year).ToString();
                    isToday = year == now.Year;
                    isSelected = Selected != null && Selected.Value.Year == year;
                    isCurrent = m_date.Year == year;
                }
                // The last row and last column stretch to the edge, so integer division leaves no
                // gap.
                if (i >= 8) rect.Height = y + height - rect.Y;
                if (i % 4 == 3) rect.Width = x + width - rect.X;
                DrawCell(g, rect, text, isToday, isSelected, isCurrent, Platform.AppStyle.FormItemForeground, Platform.AppStyle.FormItemBackground);
            }
		}

		/// <summary>
		/// Today is drawn inverted, with fore and back swapped; a frame marks the current value in
		/// the label color or, if the cell is not current, the selected cell in the link color.
		/// </summary>
		void DrawCell(Graphics g, Rectangle rect, string text, bool isToday, bool isSelected, bool isCurrent, Color fore, Color back)
		{
			if (isToday)
			{
				back = fore;
				fore = Platform.AppStyle.FormItemBackground;
			}
			using (SolidBrush b = new SolidBrush(back))
				g.FillRectangle(b, rect);


			using (SolidBrush solidFont = new SolidBrush(fore))
				DrawCenterText(g, text, solidFont, 15, rect.X, rect.Y, rect.Width, rect.Height);

			if (isCurrent || isSelected)
			{
				using (Pen pen = new Pen(isCurrent ? Platform.AppStyle.FormItemLabelForeground : Platform.AppStyle.FormItemLink))
				{
					Rectangle r = rect;
					// Shrinking by one keeps the frame inside rect, and Inflate(-1, -1) then
					// leaves a one-pixel gap from its edge.
					r.Width--;
					r.Height--;
					r.Inflate(-1, -1);
					g.DrawRectangle(pen, r);
				}
			}
		}

		/// <summary>
		/// The header is a row of squares, each as wide as the header is high: previous and today
		/// on the left, clear (if nullable) and next on the right, with the title centered in what
		/// remains between two squares on each side.
		/// </summary>
		void DrawMonthHeader(Graphics g, DateTime initialDate, int x, int y, int width, int height)
		{
			string format = "{0:MMMM} {0:yyyy}";
			// Outside day mode the title shows only the page year.
			if (Mode != 0)
				format = "{0:yyyy}";
			string text = string.Format(format, initialDate);

			using (Brush solidBack = new SolidBrush(Platform.AppStyle.FormItemBackground))
				g.FillRectangle(ActiveBackground, new Rectangle(x, y, width, height));

			int inset = height;
			Rectangle rc = new Rectangle(x + inset * 2, y, width - 4 * inset, height);
			using (Brush solidFont = new SolidBrush(Platform.AppStyle.FormItemLabelForeground))
			    DrawCenterText(g, text, solidFont, MonthHeaderFontSize, rc.X, rc.Y, rc.Width, rc.Height);

			if (m_button == 4)
                DrawMark(g, rc);

			Bitmap b = BaseForm.ImageProvider.GetImage("Cmd.Back.png", (int)Platform.AppStyle.FormItemLabelForeground);
			if (b != null)
			{
                DrawBitmapWithMark(g, new Rectangle(x, y, inset, inset), b, m_button == 0);
                // The next-page arrow is the back icon turned 180 degrees, and the copy is
                // disposed after drawing.
                using (Bitmap rb = (Bitmap)b.Clone())
				{
					rb.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    DrawBitmapWithMark(g, new Rectangle(x + width - inset, y, inset, inset), rb, m_button == 1);
				}
			}
			b = BaseForm.ImageProvider.GetImage("Buttons.Picker-Today.png", (int)Platform.AppStyle.FormItemLabelForeground);
            DrawBitmapWithMark(g, new Rectangle(x + inset, y, inset, inset), b, m_button == 2);
			if (this.IsNullable)
			{
				b = BaseForm.ImageProvider.GetImage("Buttons.Picker-None.png", (int)Platform.AppStyle.FormItemLabelForeground);
                DrawBitmapWithMark(g, new Rectangle(x + width - 2 * inset, y, inset, inset), b, m_button == 3);
			}
		}

		internal static void DrawBitmapWithMark(Graphics g, Rectangle r, Bitmap bmp, bool mark)
		{
			DrawBitmapCenter(g, r, bmp);
			if (mark)
				DrawMark(g, r);
		}

		/// <summary>
		/// Frames r 2 pixels inside its edge; it marks the hovered header button or title.
		/// </summary>
		private static void DrawMark(Graphics g, Rectangle r)
		{
			r.Width--;
			r.Height--;
			r.Inflate(-2, -2);
			using (Pen pen = new Pen(Platform.AppStyle.FormItemLabelForeground))
				g.DrawRectangle(pen, r);
		}
        
        void DrawDayNames(Graphics g, int x, int y, int width, int height)
		{
			g.FillRectangle(ActiveBackground, new Rectangle(x, y, width, height));
			
			DateTimeFormatInfo dtfi = CultureInfo.CurrentCulture.DateTimeFormat;
			// Column i shows day (i + FirstDayOfWeek) % 7, so with Monday (1) first, column 6
			// shows index 0, Sunday; this matches GetStartingDayOffset.
			int fdow = (int)dtfi.FirstDayOfWeek;
            int columns = width / 7;
            using (SolidBrush stringBrush = new SolidBrush(Platform.AppStyle.FormItemLabelForeground))
			{
				for (int i = 0; i < 7; i++)
				{
					int j = (i + fdow) % 7;
					string text = dtfi.AbbreviatedDayNames[j];
					DrawCenterText(g, text, stringBrush, DayNameHeaderFontSize, x + i * width / 7, y, columns, height);
				}
			}
		}

		/// <summary>
		/// Creates and disposes a font on each call.
		/// </summary>
		internal static void DrawCenterText(Graphics g, string text, Brush b, int fontSize, int x, int y, int width, int height)
		{	
			using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
			{
                using (Font fontDraw = BaseForm.CreateFont2(fontSize, FontStyle.Regular))
                    g.DrawString(text, fontDraw, b, new Rectangle(x, y, width, height), sf);
			}
		}

		internal static void DrawBitmapCenter(Graphics graphics, Rectangle rr, Bitmap bmp)
		{
			// The bitmap is drawn at its own size, centered in rr; a bitmap larger than rr gets
			// negative offsets and spills over.
			int bx = (rr.Width - bmp.Width) / 2;
			int by = (rr.Height - bmp.Height) / 2;
			using (ImageAttributes image = new ImageAttributes())
			{
				Rectangle rd = new Rectangle(rr.X + bx, rr.Y + by, bmp.Width, bmp.Height);
				graphics.DrawImage(bmp, rd, 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, image);
			}
		}

		/// <summary>
		/// Returns the days between the start of the week and dt, from 1 to 7, with 0 becoming 7:
		/// with Sunday first, a month starting on Monday gives 1, and one starting on Sunday gives
		/// 7, a whole week of the previous month.
		/// </summary>
		private static int GetStartingDayOffset(DateTime dt)
		{
			int firstDay = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
			int firstDayOfMonth = (int)dt.DayOfWeek - firstDay;
			if (firstDayOfMonth < 0)
				firstDayOfMonth += 7;
			if (firstDayOfMonth == 0)
				firstDayOfMonth = 7;
			return firstDayOfMonth;
		}


		/// <summary>
		/// Left empty because OnPaint covers the whole control.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
	}
}
