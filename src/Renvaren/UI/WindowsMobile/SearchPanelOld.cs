/*
 * Builds an older search bar from a WinForms TextBox placed inside a UserControl that paints the
 * field background and the clear icon itself. Text changes are debounced through a 300 ms timer
 * before FilterChanged is raised, and Enter raises it at once. Clicks on the panel beside the text
 * box either clear the text or focus the box. SearchTextBox draws its placeholder by handling
 * WM_PAINT while it is empty and unfocused, and repaints on focus changes so the placeholder
 * appears and disappears.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using Renvaren.Core.Drawing;


namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Search bar with a clear button that raises filter change events.
	/// </summary>
	public class SearchPanelOld : UserControl
	{
		/// <summary>
		/// The child control that holds the typed text; the panel around it draws the rounded field
		/// and the clear icon.
		/// </summary>
		SearchTextBox searchBox = new SearchTextBox();
		/// <summary>
		/// Space reserved beside the text box for the clear icon, scaled for the display.
		/// </summary>
		readonly int ClearButtonWidth = BaseForm.ScaleCoord(18);
		Timer m_textChangeTimer;

		/// <summary>
		/// Initializes the control
		/// Properties Border set to None, Font set to bold 11f, colors taken from the application style, Size set to 240,40
		/// </summary>
		public SearchPanelOld()
		{

			this.SuspendLayout();
			searchBox.BorderStyle = BorderStyle.None;
			searchBox.Font = BaseForm.CreateFont2(11f, FontStyle.Bold);
			searchBox.ForeColor = Platform.AppStyle.SearchSelForeground;
			searchBox.BackColor = Platform.AppStyle.SearchBackground;
			searchBox.Bounds = new Rectangle(19,15,200,25);
            searchBox.TabIndex = 0;
			// These alignments replace the SearchTextBox defaults; both follow the right-to-left
			// setting.
			searchBox.PlaceHolderTextAlign = Platform.IsRightToLeft ? StringAlignment.Far : StringAlignment.Near;
			searchBox.TextAlign = Platform.IsRightToLeft ? HorizontalAlignment.Right : HorizontalAlignment.Left;
			searchBox.PlaceHolderText = "Search";
            searchBox.TextChanged += new EventHandler(searchBox_TextChanged);
			searchBox.GotFocus += delegate { EnableInputControl(true); };
			searchBox.LostFocus += delegate { EnableInputControl(false); };
            searchBox.KeyPress += delegate(object o, KeyPressEventArgs e)
					{
						if (e.KeyChar == '\r')
						{
							OnFilterChanged(FilterChangeKind.ChangedSearch); 
							e.Handled = true;
						};
					};
			this.Size = new System.Drawing.Size(240, 40);
			this.AutoScaleMode = AutoScaleMode.Inherit;
            this.BackColor = SystemColors.Window;
			this.Controls.Add(searchBox);
			BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.ResumeLayout(false);
			// Margin insets the drawn field from the control edges and is applied by
			// AdjustMarginRectangle.
			Margin = new Rectangle(3, 0, 3, 0);
			this.DoubleBuffered = true;
			this.SetStyle(ControlStyles.ResizeRedraw, true);
		}
		/// <summary>
		/// Sets the Margin property
		/// </summary>
		public Rectangle Margin { get; set; }
		/// <summary>
		/// The filter group associated with the control
		/// </summary>
		public FilterGroup FilterGroup { get; set; }
		protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
		{
			// Scales Margin together with the control so the field keeps its inset after automatic
			// scaling.
			Margin = new Rectangle((int)(Margin.X * factor.Width), (int)(Margin.Y * factor.Height), (int)(Margin.Width * factor.Height), (int)(Margin.Height * factor.Height));
			base.ScaleControl(factor, specified);
		}
		/// <summary>
		/// OnResize
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			Rectangle r = ClientRectangle;
			// Lays out the text box inside the margins, leaving room for the clear icon and
			// insetting by half the control height on the sides and 11 scaled pixels above and
			// below.
			r = AdjustMarginRectangle(r);
			int width = r.Width - ClearButtonWidth;
			int height = r.Height;
			int inflSize = BaseForm.ScaleCoord(11);
			int border = this.Height / 2;
			// Example, assuming ScaleCoord leaves values unchanged: a 240x40 client with margins
			// 3,0,3,0 gives r = 3,0,234,40, width 216, border 20, so the box is at 20,11 with size
			// 176x18.
			Rectangle br = new Rectangle( border, inflSize + r.Top, width - 2 * border, height - inflSize * 2);
			if (Platform.IsRightToLeft)
				br.X += ClearButtonWidth;
			searchBox.Bounds = br;
		}
		/// <summary>
		/// Shows or hides the input keyboard
		/// </summary>
		private void EnableInputControl(bool bEnable)
		{
			BaseForm f = BaseForm.GetForm(this);
			if (f != null)
			{
				if (bEnable)
					f.KeyboardLayout = BaseForm.KeyboardLayoutType.Text;
				f.SetKeyboardVisible(bEnable);
			}
		}
		/// <summary>
		/// This handler is used together with FilterGroup
		/// </summary>
		public event EventHandler<FilterChangedEventArgs> FilterChanged;
        /// <summary>
        /// Same flow as the element version: repaint, skip while muted, and either notify at once
        /// or restart the 300 ms timer while OR-ing the change kind into its Tag.
        /// </summary>
        void OnSearchTextChanged(bool immediate, FilterChangeKind changeKind)
		{
			Invalidate();
			if (m_bDisabledEvents)
				return;
			if (immediate)
				OnFilterChanged(changeKind);
			else
			{
				if (m_textChangeTimer == null)
				{
					m_textChangeTimer = new Timer();
					m_textChangeTimer.Interval = 300;
					m_textChangeTimer.Tick += TextChangeTimer_Tick;
				}

				int timerVlue = m_textChangeTimer.Tag as int? ?? 0;
				m_textChangeTimer.Tag = timerVlue|(int)changeKind;	// let others know what change has been made since last tick

				m_textChangeTimer.Stop();
				m_textChangeTimer.Start();
			}
		}
		void TextChangeTimer_Tick(object sender, EventArgs e)
		{
			FilterChangeKind chkind = (FilterChangeKind)((sender as Timer).Tag as int?).GetValueOrDefault();
			OnFilterChanged(chkind);
		}
		void ResetTextChangeTimer()
		{
			if (m_textChangeTimer != null)
			{
				m_textChangeTimer.Stop();
				m_textChangeTimer = null;
			}
		}
		/// <summary>
		/// The timer is dropped only when there are subscribers, and a hidden control raises
		/// nothing.
		/// </summary>
		void OnFilterChanged(FilterChangeKind kind)
		{
			if (FilterChanged != null)
			{
				ResetTextChangeTimer();
				if (Visible)
				FilterChanged(this, new FilterChangedEventArgs(kind));
			}
		}		
		void searchBox_TextChanged(object sender, EventArgs e)
		{
				OnSearchTextChanged(false, FilterChangeKind.ChangedText);
		}
		/// <summary>
		/// Set or get a text to the search control
		/// </summary>
		public override string Text
		{
			get
			{
				return searchBox.Text;
			}
			set
			{
				ResetTextChangeTimer();
				searchBox.Text = value;
			}
		}
		/// <summary>
		/// Sets or gets text shown as Placeholder
		/// </summary>
		public string PlaceHolderText
		{
			get { return searchBox.PlaceHolderText; }
			set { searchBox.PlaceHolderText = value; }
		}
        /// <summary>
        /// Sets a text to the search control
        /// </summary>
        /// <param name="text">The text </param>
        /// <param name="raiseChangeEvent">Generates a change event if true </param>
        public void SetText(string text, bool raiseChangeEvent)
        {
            m_bDisabledEvents = true;
            Text = text ?? string.Empty;
			// Moving focus to the parent hides the keyboard through LostFocus.
			if (searchBox.Focused)
				Parent.Focus();
            m_bDisabledEvents = false;
            if (raiseChangeEvent)
                OnSearchTextChanged(true, FilterChangeKind.ChangedList);
        }

		/// <summary>
		/// Draws the background of the control
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			Rectangle clientRect = ClientRectangle;
			// The whole client area gets the list background first; the field is then drawn inside
			// the margins.
			using (SolidBrush sb = new SolidBrush((Color)Platform.AppStyle.ListBackground))
				g.FillRectangle(sb, clientRect);
			
			clientRect = AdjustMarginRectangle(clientRect);
			if (!FormFactory.UseRoundedCorners)
			{
				// Without rounded corners the field is a filled rounded rectangle inset 4 pixels.
				clientRect.Inflate(-4, -4);
				using (SolidBrush sb = new SolidBrush((Color)Platform.AppStyle.SearchBackground))
					ExtendDraw.FillRoundedRectangle(g, sb, clientRect, 3, 65535);
			} else {
				// The rounded style draws left and right cap images and fills the middle one row
				// at a time, taking each row's colour from the first pixel column of the right
				// cap.
				Bitmap bmp = BaseForm.ImageProvider.GetImage("Search", "background_left", 0);
				ExtendDraw.DrawImageN(g, bmp, clientRect.Left, clientRect.Top);
				bmp = BaseForm.ImageProvider.GetImage("Search", "background_right", 0);
				ExtendDraw.DrawImageN(g, bmp, clientRect.Right - bmp.Width, clientRect.Top);
				
				Rectangle r = new Rectangle(clientRect.Left + bmp.Width, clientRect.Top, clientRect.Right - bmp.Width * 2, clientRect.Height);
				using (Pen p = new Pen(bmp.GetPixel(0, 0)))
					for (int i = 0; i < bmp.Height - 1; i++)
					{
						g.DrawLine(p, r.X, r.Y, r.Right, r.Y);
						p.Color = bmp.GetPixel(0, i + 1);
						r.Y++;
					}
			}
			// The clear icon is drawn last so it sits on top of the field.
			PaintButton(g, clientRect);
		}

		/// <summary>
		/// Shrinks a rectangle by Margin: X and Y are the left and top insets, Width and Height the
		/// right and bottom ones.
		/// </summary>
		Rectangle AdjustMarginRectangle(Rectangle r)
		{
			r.X += Margin.X;
			r.Y += Margin.Y;
			r.Width -= Margin.X + Margin.Width;
			r.Height -= Margin.Y + Margin.Height;
			return r;
		}

		void PaintButton(Graphics g, Rectangle clientRect)
		{
			// The clear icon is drawn only while there is text to clear.
			if (string.IsNullOrEmpty(Text))
				return;
			
			Bitmap bmp = BaseForm.ImageProvider.GetImage("Buttons", "Delete", (int)Platform.AppStyle.SearchSelForeground);
			int halfButtonWidth = BaseForm.ScaleCoord(ClearButtonWidth / 2);
			// The icon is centered vertically; horizontally it sits half an icon width in from the
			// right edge, or from the left edge in right-to-left layouts.
			Point pt = new Point(clientRect.Right - ClearButtonWidth - halfButtonWidth, (Height - ClearButtonWidth) / 2);
			if (Platform.IsRightToLeft)
				pt.X = clientRect.X + halfButtonWidth;
			g.DrawImage(bmp, pt);
		}

		private bool m_bFilterPopupVisible;
		private bool m_bMouseWasDown;

		protected void OnButtonClick()
		{
			if (!string.IsNullOrEmpty(Text))
				SetText(string.Empty, true);
		}

		private void OnFilterClose(bool bModified)
		{
			m_bFilterPopupVisible = false;
			Invalidate();
			if (bModified)
				OnSearchTextChanged(true, FilterChangeKind.ChangedFilter);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// A press is remembered only while no filter popup is shown, so the release that
			// closes a popup is ignored.
			m_bMouseWasDown = !m_bFilterPopupVisible;
			base.OnMouseDown(e);
		}
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (!m_bMouseWasDown)
				return;
			m_bMouseWasDown = false;

			Rectangle rect = ClientRectangle;
			bool rightToLeft = Platform.IsRightToLeft;
			rect = AdjustMarginRectangle(rect);
			// A release past the text box's right edge, or left edge in right-to-left layouts,
			// lands on the clear icon; any other release focuses the text box.
			if (!rightToLeft && e.X > searchBox.Right || rightToLeft && e.X < searchBox.Left)
				OnButtonClick();
			else
				searchBox.Focus();
		}

		private bool m_bDisabledEvents;
	}

	#region SearchTextBox
	/// <summary>
	/// Keeps the designer from opening this class as a visual component.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	public class SearchTextBox : TextBox
	{
		private string m_placeHolderText;

		public SearchTextBox()
		{
			// Defaults only; SearchPanelOld sets both properties again.
			this.PlaceHolderText = "Type to Search";
			this.PlaceHolderTextAlign = StringAlignment.Far;
		}

		protected override void WndProc(ref Message m)
		{
			const Int32 WM_PAINT = 0xF;
			// Paint messages are intercepted so the placeholder can be drawn instead of the empty
			// text box; the message is still passed to the base handler afterwards.
			if (m.Msg == WM_PAINT)
			{
				if (PaintBackground())
				{
					m.Result = (IntPtr)1;
				}
			}

			base.WndProc(ref m);
		}

		public StringAlignment PlaceHolderTextAlign { get; set; }

		public string PlaceHolderText
		{
			get
			{
				return m_placeHolderText;
			}
			set
			{
				// Repaints only when the value actually changes.
				if ((m_placeHolderText != value))
				{
					m_placeHolderText = value;
					Invalidate();
				}
			}
		}

		private void PaintPlaceHolderText(Graphics g)
		{
			// Clears the client area with the back colour before drawing the placeholder in a 10
			// point italic font, vertically centered and inset 2 pixels at each side.
			using (Brush brush = new SolidBrush(BackColor))
				g.FillRectangle(brush, ClientRectangle);
			using (SolidBrush sb = new SolidBrush(
				FormFactory.UseRoundedCorners ? Color.FromArgb(unchecked((int)0xFF6699CC)) : (Color)Platform.AppStyle.SearchForeground))
			{
				using (Font font = BaseForm.CreateFont2(10, FontStyle.Italic))
				{
					StringFormat stringFormat = new StringFormat()
					{
						LineAlignment = StringAlignment.Center,
						Alignment = this.PlaceHolderTextAlign
					};
					Rectangle r = this.ClientRectangle;
					r.X += 2;
					r.Width -= 4;
					g.DrawString(this.PlaceHolderText, font, sb, r, stringFormat);
				}
			}

		}

		private bool PaintBackground()
		{
			// The placeholder is painted only when the box is empty, unfocused and has placeholder
			// text; otherwise normal painting is left to the base class.
			if ((string.IsNullOrEmpty(Text) && !Focused && !string.IsNullOrEmpty(this.PlaceHolderText)))
			{
				Win32.PAINTSTRUCT p = new Win32.PAINTSTRUCT();

				// BeginPaint and EndPaint bracket the drawing as Win32 requires, and EndPaint
				// follows even though the Graphics is disposed first.
				using (Graphics baseGraphics = Graphics.FromHdc(Win32.BeginPaint(Handle, ref p)))
				{
					this.PaintPlaceHolderText(baseGraphics);
				}

				Win32.EndPaint(Handle, ref p);
				return true;
			}
			return false;
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			// Focus changes switch between showing and hiding the placeholder, so the box must be
			// repainted.
			Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Invalidate();
		}
	}
	#endregion
}
