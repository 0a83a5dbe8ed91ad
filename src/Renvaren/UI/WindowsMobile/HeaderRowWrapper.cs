/*
 * Wraps a row of header cells in a control that reports clicks on header labels, lets the user
 * drag a cell's right edge to resize columns, and shows a delayed tooltip for labels whose text
 * does not fit. Pressing within three pixels of a cell's right edge starts a drag. OnMouseDown
 * snapshots every cell's bounds into m_oldBounds, captures the mouse and marks the coming click to
 * be ignored. OnMouseMove then re-lays the cells out from that snapshot. A mouse-up, a lost
 * capture or a move without the left button ends the drag in EndSplitterDrag, which raises
 * SplitterChanged while OldBounds still holds the snapshot.
 */
using Renvaren.UI.WindowsMobile.UIElements;
using Renvaren.UIElements;
using Renvaren.UIElements.Controls;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	internal class HeaderRowWrapper : UIElementControl
	{
		/// <summary>
		/// Called with the cell's index in Children and the cell itself; it may be null, which
		/// turns header clicks into no-ops.
		/// </summary>
		HeaderCellClickHandler _clickHandler;

		public HeaderRowWrapper(UIRowTemplate template, HeaderCellClickHandler clickHandler)
			: base(template)
		{
			_clickHandler = clickHandler;
		}

		public new UIRowTemplate Control
		{
			get { return (UIRowTemplate)UIControl; }
			set { UIControl = value; }
		}

		/// <summary>
		/// Index that, together with the first Fill-aligned cell, brackets the edge being dragged;
		/// -1 means no drag is in progress, and every drag method tests for that.
		/// </summary>
		int m_splitCell = -1;
		/// <summary>
		/// Set by a mouse-down that starts a drag so the click raised on release does not count as
		/// a header click; only the next mouse-down that does not start a drag clears it.
		/// </summary>
		bool m_preventClick;

		protected override void OnPaint(PaintEventArgs e)
		{
			UIAdvancedList.UIStackListView.PushTemplateData(UIControl);
			base.OnPaint(e);
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);

			if (m_preventClick)
				return;

			IUICell c = Control.GetChildAtPoint(e.Location) as IUICell;
			// The ActionMask and NoSave bits are masked off before comparing, so a header label
			// carrying either flag still counts, while other cell kinds are ignored.
			if (c != null && (c.Kind & ~(ListCellKind.ActionMask | ListCellKind.NoSave)) == ListCellKind.HeaderLabel)
			{
				int cellIndex = Control.Children.IndexOf((Renvaren.UIElements.UIElement)c);
				if (_clickHandler != null)
					_clickHandler(cellIndex, c);
			}
		}

		int m_splitterStartX;
		/// <summary>
		/// Cell bounds taken at mouse-down; every move computes from this snapshot rather than from
		/// current bounds, so deltas from successive moves never pile up.
		/// </summary>
		Rectangle[] m_oldBounds;

		protected override void OnMouseDown(MouseEventArgs e)
		{
			int i = GetSplitterCell(e);
			if (i >= 0)
			{
				// A drag starts only if the row has a Fill-aligned cell; otherwise the press goes
				// to the base class as a normal press.
				int firstStarIndex = FindCellIndex(c => ((UIRectangle)c).Layout.HorizontalAlignment == HAlignment.Fill);
				if (firstStarIndex >= 0)
				{
					m_splitCell = i;
					m_splitterStartX = e.Location.X;
					m_oldBounds = (from Renvaren.UIElements.UIElement c in Control.Children
								   select ((UIRectangle)c).Bounds).ToArray();
					var h = ((UIRectangle)GetCell(i));
					h.BorderColor = Color.White;
					h.BorderThickness = 1;
					// Capture keeps move and up events arriving even when the pointer leaves the
					// control during the drag.
					this.Capture = true;
					m_preventClick = true;
					return;
				}
			}
			m_preventClick = false;
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (m_splitCell >= 0)
			{
				if ((e.Button & MouseButtons.Left) == 0)
				{
					// we have missed MouseUp event somehow
					EndSplitterDrag();
					return;
				}
				else
				{
					int deltaX = e.Location.X - m_splitterStartX;
					if (deltaX != 0)
					{
						// After the swap below, lastStarIndex holds the lower of the dragged index
						// and the first Fill cell, and firstStarIndex holds the higher. The edge
						// between them moves: the lower cell grows by deltaX, the cells between
						// shift by deltaX, and the higher cell shifts and shrinks. Each of the two
						// outer cells keeps at least 50 px. Example: with widths 120 and 80, a
						// delta of -100 is clamped to -70 (the lower cell becomes 50, the higher
						// 150), and +60 is clamped to +30.
						int firstStarIndex = m_splitCell;
						int lastStarIndex = FindCellIndex(c => ((UIRectangle)c).Layout.HorizontalAlignment == HAlignment.Fill);
						if (lastStarIndex > firstStarIndex)
						{
							int tmp = lastStarIndex;
							lastStarIndex = firstStarIndex;
							firstStarIndex = tmp;
						}

						int maxShrink = Math.Max(0, m_oldBounds[lastStarIndex].Width - 50);
						if (deltaX < -maxShrink)
							deltaX = -maxShrink;

						int maxExtend = Math.Max(0, m_oldBounds[firstStarIndex].Width - 50);
						if (deltaX > maxExtend)
							deltaX = maxExtend;

						ResizeCell(lastStarIndex, 0, deltaX);
						for (int j = lastStarIndex + 1; j < firstStarIndex; j++)
							ResizeCell(j, deltaX, 0);
						ResizeCell(firstStarIndex, deltaX, -deltaX);
					}
				}
			}

			// The split cursor shows throughout a drag, even away from an edge, as well as while
			// hovering an edge.
			if (m_splitCell >= 0 || GetSplitterCell(e) >= 0)
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.VSplit;
			else
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

			// Hover tracking runs only with no button pressed. Moving more than 3 px on either
			// axis from the last anchor drops any tip and restarts a one-second timer, while
			// smaller jitter leaves the running timer alone.
			if (e.Button == MouseButtons.None)
			{
				Point p = e.Location;
				if (Math.Abs(m_moveLocation.X - p.X) > 3 || Math.Abs(m_moveLocation.Y - p.Y) > 3)
				{
					ClearMoveTip();
					m_moveLocation = p;
					m_moveTimer = new System.Windows.Forms.Timer();
					m_moveTimer.Tick += moveTimer_Tick;
					m_moveTimer.Interval = 1000;
					m_moveTimer.Start();
				}
			}

			base.OnMouseMove(e);
		}

		/// <summary>
		/// x and w are offsets added to the press-time X and Width, not to the current ones.
		/// </summary>
		private void ResizeCell(int index, int x, int w)
		{
			Renvaren.UIElements.UIElement c = GetCell(index);
			Rectangle b = ((UIRectangle)c).Bounds;
			b.X = m_oldBounds[index].X + x;
			b.Width = m_oldBounds[index].Width + w;
			UpdateLayout(c, Control, b);
		}

		/// <summary>
		/// Rebuilds the layout with the same alignments but margins taken from b: right =
		/// template.Width - b.Right and bottom = template.Height - b.Bottom. Example: a 400-wide
		/// template and b at X 100, Width 120 give a right margin of 180.
		/// </summary>
		public static void UpdateLayout(Renvaren.UIElements.UIElement cell, UIRowTemplate template, Rectangle b)
		{
			ElementLayout layout = ((UIRectangle)cell).Layout;
			((UIRectangle)cell).Layout = new ElementLayout(layout.HorizontalAlignment, layout.VerticalAlignment,
				b.Left, b.Top, template.Width - b.Right, template.Height - b.Bottom, b.Width, b.Height);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (m_splitCell >= 0)
				EndSplitterDrag();
			else
				base.OnMouseUp(e);
		}

		protected override void OnMouseCaptureChanged(EventArgs e)
		{
			// EndSplitterDrag sets Capture to false itself, which can land here again; by then
			// m_splitCell is already -1, so the second call does nothing.
			if (!this.Capture)
				EndSplitterDrag();	// may have missed MouseUp event for some reason
			base.OnMouseCaptureChanged(e);
		}

		private void EndSplitterDrag()
		{
			if (m_splitCell >= 0)
			{
				var h = ((UIRectangle)GetCell(m_splitCell));
				// Reset before Capture is released so that a re-entrant EndSplitterDrag call is a
				// no-op.
				m_splitCell = -1;
				h.BorderColor = Color.Transparent;
				h.BorderThickness = 0;
				this.Capture = false;
				// Raised before m_oldBounds is cleared so handlers can still compare OldBounds
				// with the new layout.
				if (SplitterChanged != null)
					SplitterChanged(this, EventArgs.Empty);
				m_oldBounds = null;
			}
		}

		public event EventHandler SplitterChanged;

		public Rectangle[] OldBounds
		{
			get { return m_oldBounds; }
		}

		/// <summary>
		/// The hit zone is the band from Right-3 to Right of each cell. Before any Fill cell is
		/// seen, the cell's own index is returned. From the Fill cell onward, the index of the next
		/// cell is returned, or -1 for the last cell. Example: for cells [A, B(Fill), C], A's edge
		/// gives 0, B's edge gives 2 and C's edge gives -1.
		/// </summary>
		private int GetSplitterCell(MouseEventArgs e)
		{
			int ex = e.X;
			int i = 0;
			bool splitterSeen = false;
			foreach (object o in Control.Children)
			{
				UIRectangle h = (UIRectangle)(Renvaren.UIElements.UIElement)o;
				if (h.Layout.HorizontalAlignment == HAlignment.Fill)
					splitterSeen = true;
				Rectangle b = h.Bounds;
				if (ex >= b.Right - 3 && ex <= b.Right)
				{
					if (splitterSeen)
						i++;
					if (i < Control.Children.Count)
						return i;
				}
				i++;
			}
			return -1;
		}

		private int FindCellIndex(Predicate<Renvaren.UIElements.UIElement> match)
		{
			return Control.Children.OfType<Renvaren.UIElements.UIElement>().IndexOf(match);
		}

		private Renvaren.UIElements.UIElement GetCell(int index)
		{
			return Control.Children[index];
		}

		#region move tracking
		/// <summary>
		/// Pointer position at the last timer restart, used as the jitter anchor.
		/// </summary>
		private Point m_moveLocation;
		private System.Windows.Forms.Timer m_moveTimer;
		private System.Windows.Forms.ToolTip m_moveTip;

		private void moveTimer_Tick(object sender, EventArgs e)
		{
			// This disposes the timer as well, so each pause in movement shows at most one tip.
			ClearMoveTip();
			Point p = MousePosition;
			p = PointToClient(p);
			Renvaren.UI.WindowsMobile.UIElements.UILabelCell c = Control.GetChildAtPoint(p) as Renvaren.UI.WindowsMobile.UIElements.UILabelCell;
			if (c != null)
			{
				string t = c.DisplayText;
				if (!string.IsNullOrEmpty(t))
				{
					using (Graphics g = CreateGraphics())
					{
						Font f = c.DrawFont;
						Size s = Renvaren.Drawing.GraphicsEx.MeasureString(g, t, f, c.Width);
						// The text is measured wrapped to the cell width; no tip is shown if it
						// fits the width and is either a single line high or no taller than the
						// cell.
						if (s.Width <= c.Width && (s.Height <= f.Height || s.Height <= c.Height))
							return;
					}

					Point b = c.Location;
					m_moveTip = new System.Windows.Forms.ToolTip();
					// Placed at the cell's location and shown for ten seconds; the next restart or
					// tick disposes it.
					m_moveTip.Show(t, this, b, 10000);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Disposes any pending timer and any open tooltip along with the control.
			if (disposing)
				ClearMoveTip();
			base.Dispose(disposing);
		}

		private void ClearMoveTip()
		{
			if (m_moveTimer != null)
			{
				m_moveTimer.Dispose();
				m_moveTimer = null;
			}
			if (m_moveTip != null)
			{
				m_moveTip.Dispose();
				m_moveTip = null;
			}
		}
		#endregion
	}
}
