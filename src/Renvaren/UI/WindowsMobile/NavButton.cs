/*
 * Draws a button as a two-stroke chevron on the search background, pointing left or right by
 * IsRight and shifted one pixel while the mouse holds capture.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Renvaren.UI.WindowsMobile
{
	public class NavButton : Button
	{
		public NavButton()
		{
			Width = 40;
			ResizeRedraw = true;
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
		}

		public bool IsRight
		{
			get;
			set;
		}

		protected override void OnMouseCaptureChanged(EventArgs e)
		{
			base.OnMouseCaptureChanged(e);
			// Capture is held while the button is pressed, so it serves as the pushed state.
			m_isPushed = Capture;
			Invalidate();
		}

		bool m_isPushed;
		protected override void OnPaint(PaintEventArgs pevent)
		{
			Rectangle rc = ClientRectangle;
			Graphics g = pevent.Graphics;
			
			using (SolidBrush b = new SolidBrush(Platform.AppStyle.SearchBackground))
				g.FillRectangle(b, rc);

			rc.Inflate(-5, -5);
			using (Pen pen = new Pen(Platform.AppStyle.SearchForeground, 3.0f))
			{
				SmoothingMode mode = g.SmoothingMode;
				pen.EndCap = LineCap.Square;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				int x2 = rc.Left + rc.Width / 4;
				int y1 = rc.Top;
				if (m_isPushed)
				{
					x2++;
					y1++;
				}
				// Without IsRight, the tip x2 sits a quarter of the way in and the open end half
				// the width further right, giving a left-pointing chevron; swapping x1 and x2
				// flips it.
				int x1 = x2 + rc.Width / 2;
                int y3 = y1 + rc.Height / 2;
				int y2 = y1 + rc.Height;
				if (IsRight)
				{
					int tmp = x1;
					x1 = x2;
					x2 = tmp;
				}
				g.DrawLine(pen, x1, y1, x2, y3);
				g.DrawLine(pen, x1, y2, x2, y3);

				g.SmoothingMode = mode;
			}
		}
	}


}
