/*
 * Lets the user resize the cells of a header or footer row template by long-pressing near the
 * boundary between two cells and dragging it. A GestureDetector feeds OnDown and OnLongPress, and
 * it exists only while SplitterChanged has subscribers. The long press records every cell's frame
 * in _oldBounds and marks the dragged cell in _splitCell. On each move, OnTouchEvent resizes cells
 * against those saved frames and raises DrawSplitter, and Draw paints two arrows at the splitter.
 * Up or Cancel ends the drag, raises SplitterChanged and clears the saved frames.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Graphics;
using RectangleF = System.Drawing.RectangleF;

namespace Renvaren.UI.MonoDroid.UltimateList
{
	public class HeaderFooterRowView : TemplateRowView, GestureDetector.IOnGestureListener
	{
		/// <summary>
		/// Carries the splitter position in the parent's coordinates, since RaiseDrawSplitter adds
		/// this view's Left.
		/// </summary>
		public class DrawSplitterEventArgs : EventArgs
		{
			public float X;
		}

		/// <summary>
		/// Index of the cell being dragged, or -1 when no drag is active; every drag branch tests
		/// it.
		/// </summary>
		int _splitCell = -1;
		/// <summary>
		/// Touch X where the long press began, and the current splitter X in view coordinates, read
		/// by the Move handler and by Draw.
		/// </summary>
		float _splitterStartX, _currSplitterX;
		/// <summary>
		/// Cell frames captured at drag start; each move recomputes from these rather than from the
		/// current frames.
		/// </summary>
		RectangleF[] _oldBounds;
		/// <summary>
		/// Minimum width a cell may keep while a drag shrinks it.
		/// </summary>
		int _edge;
		int _touchSlop;
		GestureDetector _gestureDetector;
		Paint _paint;
		Path _arrow;

		public HeaderFooterRowView(Context context)
			: base(context)
		{
			_edge = Platform.Scale(50);
			ViewConfiguration vc = ViewConfiguration.Get(context);
			// Four times the system touch slop; Draw uses it as the gap between the splitter and
			// each arrow.
			_touchSlop = vc.ScaledTouchSlop * 4;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this._gestureDetector != null)
				{
					this._gestureDetector.Dispose();
					this._gestureDetector = null;
				}
				if (this._paint != null)
				{
					this._paint.Dispose();
					this._paint = null;
				}
				if (this._arrow != null)
				{
					this._arrow.Dispose();
					this._arrow = null;
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Pre-drag cell frames; non-null only during a drag, including while SplitterChanged
		/// handlers run.
		/// </summary>
		public RectangleF[] OldBounds
		{
			get { return _oldBounds; }
		}

		#region Events

		/// <summary>
		/// Hides the base event; the gesture detector exists only while there are subscribers, so
		/// with none no long press can start a drag.
		/// </summary>
		public new event EventHandler SplitterChanged
		{
			add
			{
				if (_gestureDetector == null)
				{
					this._gestureDetector = new GestureDetector(this);
				}
				this._splitterChanged += value;
			}
			remove
			{
				this._splitterChanged -= value;

				if (this._splitterChanged == null && this._gestureDetector != null)
				{
					this._gestureDetector.Dispose();
					this._gestureDetector = null;
				}
			}
		}
		private event EventHandler _splitterChanged;

		public event EventHandler<DrawSplitterEventArgs> DrawSplitter;

		#endregion

		/// <summary>
		/// Returning the detector's result lets a down near a splitter take the touch away from
		/// child views.
		/// </summary>
		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			bool result = false;
			if (this._gestureDetector != null)
			{
				result = this._gestureDetector.OnTouchEvent(ev);
			}
			return base.OnInterceptTouchEvent(ev) || result;
		}

		public override bool OnTouchEvent(MotionEvent ev)
		{
			if (this._gestureDetector != null)
			{
				this._gestureDetector.OnTouchEvent(ev);
			}

			// During a drag every event is consumed here and the base class sees none.
			if (_splitCell >= 0)
			{
				switch (ev.ActionMasked)
				{
					case MotionEventActions.Move:
						{
							// Total offset since the long press, not since the previous move.
							float dx = ev.GetX() - _splitterStartX;
							if (dx != 0)
							{
								int first = _splitCell;
								// The stretching cell (anchored both left and right) absorbs the
								// width change; the swap orders the indices so last is the lower
								// index and first the higher.
								int last = FindCellIndex(c => (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == (AnchorStyles.Left | AnchorStyles.Right));
								if (last > first)
								{
									int temp = first;
									first = last;
									last = temp;
								}
								// Clamps dx so neither end cell drops below _edge. Example: lower
								// cell 200 wide, higher cell 120, _edge 50: dx is kept within -150
								// to 70.
								float max = Math.Max(0, _oldBounds[last].Width - _edge);
								if (dx < -max)
								{
									dx = -max;
								}
								max = Math.Max(0, _oldBounds[first].Width - _edge);
								if (dx > max)
								{
									dx = max;
								}
								// The lower cell keeps its X and changes width by dx, cells
								// between shift by dx, and the higher cell shifts by dx and
								// shrinks by dx, so the row's total width stays the same.
								ResizeCell(last, 0, dx);
								for (int i = last + 1; i < first; i++)
								{
									ResizeCell(i, dx, 0);
								}
								ResizeCell(first, dx, -dx);

								Invalidate();
								// DrawSplitter and Draw follow the dragged cell's original left
								// edge plus the clamped offset.
								_currSplitterX = _oldBounds[_splitCell].Left + dx;
								RaiseDrawSplitter(_currSplitterX);
							}
						}
						break;
					case MotionEventActions.Up:
					case MotionEventActions.Cancel:
						// Release or cancel ends the drag and raises SplitterChanged.
						EndSplitterDrag();
						break;
				}
				return true;
			}
			return base.OnTouchEvent(ev);
		}

		/// <summary>
		/// While dragging, draws a right-pointing arrow _touchSlop to the right of the splitter and
		/// a left-pointing one _touchSlop to its left, each filled white and outlined black,
		/// spanning Height/4 to 3*Height/4.
		/// </summary>
		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);

			if (_splitCell >= 0)
			{
				if (this._paint == null)
				{
					this._paint = new Paint();
				}

				if (this._arrow == null)
				{
					CreateArrow();
				}

				this._paint.Color = Color.White;
				this._paint.SetStyle(Paint.Style.Fill);
				int cy = Height / 4;
				int saveCount = canvas.Save();
				canvas.Translate(_currSplitterX + _touchSlop, cy);
				canvas.DrawPath(_arrow, this._paint);

				int saveCount2 = canvas.Save();
				// After the 180° rotation, translating by (2*_touchSlop, -2*cy) moves the origin
				// left by 2*_touchSlop and down by 2*cy on screen, so the mirrored arrow sits left
				// of the splitter at the same height as the first.
				canvas.Rotate(180);
				canvas.Translate(_touchSlop * 2, cy * -2);
				canvas.DrawPath(_arrow, this._paint);

				this._paint.Color = Color.Black;
				this._paint.SetStyle(Paint.Style.Stroke);
				canvas.DrawPath(_arrow, this._paint);
				canvas.RestoreToCount(saveCount2);

				// The paint is still a black stroke here, so this outlines the first,
				// right-pointing arrow.
				canvas.DrawPath(_arrow, this._paint);
				canvas.RestoreToCount(saveCount);
			}
		}

		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);
			// The arrow's size comes from Height, so the arrow is rebuilt whenever the view is
			// resized.
			CreateArrow();
		}

		#region IOnGestureListener Members

		/// <summary>
		/// Claims the gesture only when the touch is near a cell boundary and the template has a
		/// stretching cell; OnLongPress checks the same two conditions.
		/// </summary>
		bool GestureDetector.IOnGestureListener.OnDown(MotionEvent e)
		{
			if (GetSplitterCell(e) >= 0)
			{
				return FindCellIndex(c => (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == (AnchorStyles.Left | AnchorStyles.Right)) >= 0;
			}
			return false;
		}

		bool GestureDetector.IOnGestureListener.OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
			return false;
		}

		void GestureDetector.IOnGestureListener.OnLongPress(MotionEvent e)
		{
			int splitterCell = GetSplitterCell(e);
			if (splitterCell >= 0)
			{
				int index = FindCellIndex(c => (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == (AnchorStyles.Left | AnchorStyles.Right));
				if (index >= 0)
				{
					RowTemplate template = Template;
					int width = ContentView.Width;
					int height = ContentView.Height;
					this._splitCell = splitterCell;
					_splitterStartX = e.GetX();
					_oldBounds = template.Cells.Select(c => template.GetCellFrame(c, width, height)).ToArray();
					Cell cell = template.Cells[splitterCell];
					// Outlines the dragged cell in white on all sides; EndSplitterDrag clears
					// this.
					cell.Style.BorderColor = Color.White.ToArgb();
					cell.Style.Border = ListCellBorder.Bottom | ListCellBorder.Left | ListCellBorder.Right | ListCellBorder.Top;
					_currSplitterX = _oldBounds[_splitCell].Left;
					RaiseDrawSplitter(_currSplitterX);
					Invalidate();
					// Keeps ancestor views from taking the touch stream while the drag runs.
					RequestDisallowInterceptTouchEvent(true);

					// Passes the event to the base handler as Cancel so any press the base had
					// started is ended, then restores the original action.
					MotionEventActions savedAction = e.Action;
					e.Action = MotionEventActions.Cancel;
					base.OnTouchEvent(e);
					e.Action = savedAction;
				}
			}
		}

		bool GestureDetector.IOnGestureListener.OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			return false;
		}

		void GestureDetector.IOnGestureListener.OnShowPress(MotionEvent e)
		{
		}

		bool GestureDetector.IOnGestureListener.OnSingleTapUp(MotionEvent e)
		{
			return false;
		}

		#endregion

		void EndSplitterDrag()
		{
			if (_splitCell >= 0)
			{
				Cell cell = Template.Cells[_splitCell];
				// Cleared before the event is raised so handlers see no active drag, while
				// _oldBounds stays readable until they return.
				_splitCell = -1;
				cell.Style.BorderColor = 0;
				cell.Style.Border = 0;

				EventHandler handler = this._splitterChanged;
				if (handler != null)
				{
					handler(this, EventArgs.Empty);
				}
				_oldBounds = null;
				Invalidate();
			}
		}

		/// <summary>
		/// Takes Y and height from the current frame, and X and width from the saved frame plus the
		/// given offsets.
		/// </summary>
		void ResizeCell(int index, float x, float w)
		{
			int width = ContentView.Width;
			int height = ContentView.Height;
			RowTemplate template = Template;
			Cell cell = template.Cells[index];
			RectangleF rect = template.GetCellFrame(cell, width, height);
			rect.X = _oldBounds[index].X + x;
			rect.Width = _oldBounds[index].Width + w;
			template.SetCellFrame(cell, rect, width, height);
		}

		/// <summary>
		/// Returns the cell to drag for a touch near a boundary, or -1 when the touch is not near
		/// one, there is no template, or there are fewer than two cells. Near means the right half
		/// of a non-last cell or the left half of a non-first cell, and the result is the cell on
		/// the far side of the boundary from the stretching cell. Example with three cells: if cell
		/// 0 stretches, a touch in the right half of cell 0 or the left half of cell 1 gives 1; if
		/// cell 2 stretches, the same touches give 0.
		/// </summary>
		int GetSplitterCell(MotionEvent e)
		{
			float x = e.GetX();
			int cellIndex = 0;
			bool hasRightEdge = false;
			RowTemplate template = Template;
			if (template != null)
			{
				int width = ContentView.Width;
				int height = ContentView.Height;
				int cellCount = template.Cells.Count;
				if (cellCount > 1)
				{
					foreach (Cell cell in template.Cells)
					{
						// Becomes true at the stretching cell and stays true for every cell after
						// it.
						if ((cell.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == (AnchorStyles.Left | AnchorStyles.Right))
						{
							hasRightEdge = true;
						}
						RectangleF frame = template.GetCellFrame(cell, width, height);
						float half = frame.Width / 2;
						if (cellIndex < cellCount - 1 && x >= frame.Right - half ||
							cellIndex == 0 && x >= frame.Left)
						{
							if (x <= frame.Right)
							{
								return cellIndex + (hasRightEdge ? 1 : 0);
							}
						}
						if (cellIndex > 0 && x <= frame.Left + half ||
							cellIndex == cellCount - 1 && x <= frame.Right)
						{
							if (x >= frame.Left)
							{
								return cellIndex - (hasRightEdge ? 0 : 1);
							}
						}
						cellIndex++;
					}
				}
			}
			return -1;
		}

		int FindCellIndex(Predicate<Cell> match)
		{
			RowTemplate template = Template;
			if (template != null)
			{
				return template.Cells.FindIndex(match);
			}
			return -1;
		}

		void RaiseDrawSplitter(float x)
		{
			EventHandler<DrawSplitterEventArgs> handler = DrawSplitter;
			if (handler != null)
			{
				// Converts the X into the parent's coordinate space by adding this view's Left.
				handler(this, new DrawSplitterEventArgs { X = x + this.Left });
			}
		}

		/// <summary>
		/// Builds a right-pointing block arrow in a size-by-size box, where size is half the
		/// height. Example: Height 80 gives size 40, a shaft from y 10 to 30 over x 0 to 20, and a
		/// head from x 20 to the tip at (40, 20).
		/// </summary>
		void CreateArrow()
		{
			if (this._arrow != null)
			{
				this._arrow.Dispose();
			}

			int size = this.Height / 2;
			int size2 = size / 2;
			int size4 = size / 4;
			this._arrow = new Path();
			this._arrow.MoveTo(0, size4);
			this._arrow.LineTo(size2, size4);
			this._arrow.LineTo(size2, 0);
			this._arrow.LineTo(size, size2);
			this._arrow.LineTo(size2, size);
			this._arrow.LineTo(size2, size - size4);
			this._arrow.LineTo(0, size - size4);
			this._arrow.Close();
		}
	}
}
