/*
 * Implements a vertically scrolling, row-recycling list view whose subclasses supply the row
 * count, row heights, row views and click handling. Touches pass from OnInterceptTouchEvent and
 * OnTouchEvent through a small state machine (Resting, Click, Scroll, Fling) into ScrollList.
 * ScrollList moves a target list top and calls LayoutRows, which recycles rows that left the clip
 * band, fills gaps with new or reused row views and repositions them. After a release, Draw runs
 * the Dynamics fling or overshoot spring-back one frame at a time through ScrollList, while
 * DispatchDraw paints separators and a fading scroll bar scheduled by the nested ScrollBar
 * runnable. VerticalVelocityTracker supplies the release speed, and in endless mode row indexes
 * run past the data range and are folded back with GetPosition and GetPeriod.
 */
using Android.Content;
using Android.Views;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using System;
using System.Collections.Generic;
using System.Drawing;
using Math=System.Math;
using ViewConfiguration=Android.Views.ViewConfiguration;
using Color=Android.Graphics.Color;

namespace Renvaren.UI.MonoDroid
{
	public abstract class BaseListView : ViewGroup
	{
		#region Init
		protected internal BaseListView(Context context): base(context)
		{
			Initialize();
		}

		/// <summary>
		/// Set at the start of Dispose and checked by ClearScrollingCache and by its posted action,
		/// so cache work queued before disposal does nothing afterwards.
		/// </summary>
		private bool IsDisposed
		{
			get;
			set;
		}
		
		/// <summary>
		/// Marks the view disposed before anything else. On a managed dispose it then cancels the
		/// pending scroll-bar fade runnable, releases the clip and paint objects, detaches all
		/// children and disposes both the visible and the recycled rows; the base dispose runs
		/// last.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			IsDisposed = true;
			if(disposing)
			{
				if(_scrollCache != null)
				{
					// The ScrollBar runnable may still be queued on this view through Fade, so it
					// is removed from the queue before it is disposed.
					RemoveCallbacks(_scrollCache);
					_scrollCache.Dispose();
					_scrollCache = null;
				}
				if (_clipTempRect != null)
				{
					_clipTempRect.Dispose();
					_clipTempRect = null;
				}
				if (_clipRoundRectPath != null)
				{
					_clipRoundRectPath.Dispose();
					_clipRoundRectPath = null;
				}
                if (_separatorPaint != null)
                {
                    _separatorPaint.Dispose();
                    _separatorPaint = null;
                }

                // Visible rows are children and also sit in _onScreenViews, while recycled rows
                // were detached when cached, so both lists are walked and disposed separately
                // after the children are removed.
                RemoveAllViews();
                foreach (View view in _onScreenViews)
                {
                    if (view != null)
                        view.Dispose();
                }

                foreach (View view in _cachedItemViews)
                {
                    if (view != null)
                        view.Dispose();
                }

                _onScreenViews.Clear();
                _cachedItemViews.Clear();
			}
			base.Dispose(disposing);
		}

		private void Initialize()
		{
			SetScrollContainer(true);
			// A ViewGroup skips its own drawing unless this is cleared, and Draw is where the
			// background, the rounded clip and each fling step happen.
			SetWillNotDraw(false);
			AlwaysDrawnWithCacheEnabled = false;

			ScrollingCacheEnabled = true;
			ScrollEnabled = true;

			// DispatchDraw clips against ClippingListTop and ClippingListBottom in place of the
			// base view, so base clipping is switched off while the local flag starts as true.
			base.SetClipToPadding(false);
			_clipToPadding = true;

			ViewConfiguration configuration = ViewConfiguration.Get(this.Context);
            // The platform touch slop becomes the vertical distance that turns a Click into a
            // Scroll. The minimum fling velocity becomes the speed below which a fling ends, and
            // 0.97 is the friction multiplier applied at each update.
            ScrollThreshold = configuration.ScaledTouchSlop;
			_maximumVelocity = configuration.ScaledMaximumFlingVelocity;
			_dynamics = new Dynamics(0.97f, configuration.ScaledMinimumFlingVelocity, _overshootCoeficient);
			_scrollCache = new ScrollBar(configuration);
			_delayedEnsureVisiblePosition = InvalidIndex;
			// Calls the base setter directly, because the override only records the color that
			// Draw paints inside the clip.
			base.SetBackgroundColor(Color.Transparent);
		}
		#endregion //Init

		#region Abstract
		/// <summary>
		/// Units for the velocity tracker. Event times are in milliseconds, so 1000 gives pixels
		/// per second, which matches Dynamics.Update dividing by 1000.
		/// </summary>
		private static int PixelsPerSecond = 1000;
        protected static int InvalidIndex = -1;
        protected static int InvalidPointerId = -1;

        protected internal abstract int RowCount
        {
            get;
        }
        /// <summary>
        /// Heights returned here are used as exact measure specs, and the vertical pitch between
        /// rows is this height plus SeparatorHeight.
        /// </summary>
        protected internal abstract int GetRowHeight(int position);
        /// <summary>
        /// reuseView is a recycled row popped from the cache, or null when none is left. position
        /// is already folded into the data range, and period tells which pass over the data an
        /// endless list is on, negative above the start.
        /// </summary>
        protected internal abstract View GetRowView(View reuseView, int position, int period);
        protected internal abstract int GetRowSolidColor(int position);
        /// <summary>
        /// Called with the list position and the row that was hit, with x and y relative to that
        /// row. When no row contains the point, position is InvalidIndex, item is null and x and y
        /// stay in list coordinates.
        /// </summary>
        protected internal abstract void OnItemClick(int position, View item, int x, int y);
        /// <summary>
        /// Returning true puts the list back to Resting, so the following finger-up is not also
        /// taken as a click.
        /// </summary>
        protected internal abstract bool OnItemLongPress(int position, View item, int x, int y);

        internal abstract void _EnsureVisible(Object item);
        internal abstract Object _SelectedItem
        {
            get;
            set;
        }
		internal abstract void _FinishEditing(bool moveToNext);
		#endregion //Abstract

		#region Properties
        protected enum TouchState
        {
            /// <summary>
            /// Neither touching nor scrolling.
            /// </summary>    
            Resting,
            /// <summary>
            /// Touch down on the screen.
            /// </summary>
            Click,
            /// <summary>
            /// Scrolling to get to the desired location.
            /// </summary>
            Scroll,
            /// <summary>
            /// Trying to stop the list. Allowed by tapping the screen while the list is scrolling.
            /// </summary>
            Fling,
        };

        protected TouchState ListState
        {
            get { return _touchState; }
        }

        protected int FirstItem
        {
            get { return _firstItemPosition; }
        }

        /// <summary>
        /// Top of the first visible row in view coordinates. It can be negative while that row is
        /// partly scrolled out, and it is 0 when there are no rows.
        /// </summary>
        protected int FirstItemY
        {
            get
            {
                if (_onScreenViews.Count <= 0)
                    return 0;
                return _onScreenViews[0].Top;
            }
        }

		protected bool CachingStarted
		{
			get { return _cachingStarted; }
		}

		protected int SeparatorHeight
		{
			get { return _separatorHeight; }
		}


        /// <summary>
        /// Returns the live list rather than a copy, so changes made through it affect layout.
        /// </summary>
        internal List<View> OnScreenViews {
			get
			{
				return _onScreenViews;
			}
		}

		/// <summary>
		/// Fraction of an overscroll that is shown, read from the Dynamics factor and clamped to
		/// 0..1. At 0, GetTop does no end clamping at all. At 1, it clamps the top without
		/// reporting overshoot, so LayoutRows returns false there and a fling stops hard.
		/// </summary>
		private float Overshoot
		{
			get
			{
				float dynamicOvershootCoeficient = _dynamics != null ? _dynamics.OvershootFactor : _overshootCoeficient;
				if(dynamicOvershootCoeficient < 0f)
					dynamicOvershootCoeficient = 0f;
				if(dynamicOvershootCoeficient > 1f)
					dynamicOvershootCoeficient = 1f;
				return dynamicOvershootCoeficient;
			}
		}

		/// <summary>
		/// Pointer whose motion drives scrolling. It is set on touch down, moved to another pointer
		/// when this one lifts, and reset by EndTouch.
		/// </summary>
		internal int _activePointerId = InvalidPointerId;
		/// <summary>
		/// Rows attached to the view in screen order: the first holds position _firstItemPosition
		/// and the last holds _lastItemPosition.
		/// </summary>
		private List<View> _onScreenViews = new List<View>();

        /// <summary>
        /// Detached rows waiting for reuse, used as a stack: AddViewToCache pushes and
        /// GetCachedView pops the last entry.
        /// </summary>
        private List<View> _cachedItemViews = new List<View>();
		private Color _backgroundColor = Color.Transparent;
		/// <summary>
		/// Starting overshoot fraction handed to Dynamics, which the Overshoot property then reads
		/// back.
		/// </summary>
		private float _overshootCoeficient = 0.33f;

		/// <summary>
		/// Only records the color. Draw paints it inside the clip path, so the area outside rounded
		/// corners is left undrawn.
		/// </summary>
		public override void SetBackgroundColor(Color color)
		{
			_backgroundColor = color;
		}

		/// <summary>
		/// Changes only the local flag that DispatchDraw honours; the base view's own clipping
		/// stays off.
		/// </summary>
		public override void SetClipToPadding(bool clipToPadding)
		{
			_clipToPadding = clipToPadding;
		}

        public int ScrollThreshold
        {
            get;
            set;
        }

		protected bool ClipToPadding
		{
			get
			{
				return _clipToPadding;
			}
			set
			{
				SetClipToPadding(value);
			}
		}

		public bool ScrollingCacheEnabled
		{
			get
			{
				return _scrollingCacheEnabled;
			}

			set
			{
				// Turning caching off while it was on posts ClearScrollingCache, so children stop
				// drawing from their caches.
				if(_scrollingCacheEnabled && !value)
				{
					ClearScrollingCache();
				}
				_scrollingCacheEnabled = value;
			}
		}

		public float CornerRadius
		{
			get
			{
				return _cornerRadius;
			}
			set
			{
				_cornerRadius = value;
				// Only a positive radius builds the path. With zero, Draw skips the path, so an
				// old path is left unused.
				if(_cornerRadius > 0f)
				{
					CreateClippingPath();
				}
				Invalidate();
			}
		}


		public virtual int ScrollIndicatorWidth
		{
			get
			{
				return _scrollCache.ScrollBarSize;
			}
			set
			{
				// Negative widths become 0, and DrawScrollBar skips the bar when the thickness is
				// not positive.
				_scrollCache.ScrollBarSize = value > 0 ? value : 0;
			}
		}

		/// <summary>
		/// The new drawable takes its corner radius from the current ScrollIndicatorWidth, so set
		/// the width first.
		/// </summary>
		public virtual void SetScrollIndicatorColor(int color)
		{
			Drawable drawable = GetScrollBarDrawer(color);
			_scrollCache.ScrollBarDrawer = drawable;
		}

		public bool ScrollEnabled { get; set; }

        #endregion //Properties

		#region DispatchEvents

		public override void OnWindowFocusChanged(bool hasWindowFocus)
		{
			base.OnWindowFocusChanged(hasWindowFocus);
			// Losing window focus drops the touch state, so a gesture that never got its finger-up
			// does not leave the list in Click or Scroll.
			if(!hasWindowFocus)
			{
				_touchState = TouchState.Resting;
			}
		}

		/// <summary>
		/// Looks only at events inside the clip band. With scrolling disabled, moves are ignored
		/// while down and up still track clicks. Returning true takes the gesture away from the
		/// touched row.
		/// </summary>
		public override bool OnInterceptTouchEvent(MotionEvent e)
		{
			if(ScrollEnabled || (e.Action & MotionEventActions.Mask) != MotionEventActions.Move)
			{
				int  top = ClippingListTop;
				RectangleF listArea = new RectangleF(0, top, (float)Width, (float)(ClippingListBottom - top));
				if(listArea.Contains(e.GetX(), e.GetY()))
				{
					MotionEventActions action = e.Action & MotionEventActions.Mask;
					switch(action)
					{
						case MotionEventActions.Down:
							// StartTouch turns a running Fling into Scroll, so the check below
							// sees a tap on a moving list; otherwise any leftover drawing cache is
							// cleared.
							StartTouch(e);
							// if we're currently scrolling, take this touch event as scroll and intercept it
							if (_touchState == TouchState.Scroll)
							{
								_dynamics.Stop();
								RequestDisallowInterceptTouchEvent(true);
								return true;
							}
							ClearScrollingCache();
							break;
						case MotionEventActions.Move:
							if (_touchState == TouchState.Click)
							{
								// Once the finger passes the slop vertically, the move is
								// intercepted and the row under it receives a cancel.
								return StartScrollIfNeeded(e);
							}
							break;
						case MotionEventActions.Up:
							if (_touchState == TouchState.Click)
							{
								// The row handles its own finger-up, so the list only resets its
								// touch state and cancels the pending long press.
								EndTouch(0);
							}
							break;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Consumes every event once rows exist, even when disabled. The velocity tracker is taken
		/// from the pool on the first event of a gesture and returned by EndTouch.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
			if(_onScreenViews.Count == 0)
			{
				return false;
			}

			if(Enabled)
			{
				if (_velocityTracker == null)
				{
					_velocityTracker = VerticalVelocityTracker.Obtain();
				}
				_velocityTracker.AddMovement(e);

				MotionEventActions action = e.Action & MotionEventActions.Mask;
				switch(action)
				{
					case MotionEventActions.Move:
						if (_touchState == TouchState.Click)
						{
							StartScrollIfNeeded(e);
						}
						if(ScrollEnabled && _touchState == TouchState.Scroll)
						{
							int pointerIndex = e.FindPointerIndex(_activePointerId);
							int currentY = (int)e.GetY(pointerIndex);
							// The distance is measured from the anchored touch start and
							// ScrollList adds it to _listTopStart, so each move sets an absolute
							// position rather than adding a step.
							ScrollList(currentY - _touchStartY);
						}
						break;
					case MotionEventActions.Up:
						{
							float veloctity = 0;
							if(_touchState == TouchState.Click)
							{
								int pointerIndex = e.FindPointerIndex(_activePointerId);
								// A finger-up that never left the slop is a tap on the row under
								// the active pointer.
								ClickChildAt((int)e.GetX(pointerIndex), (int)e.GetY(pointerIndex), false);
							}
							else
							{
								if(ScrollEnabled && _touchState == TouchState.Scroll)
								{
									_velocityTracker.ComputeCurrentVelocity(PixelsPerSecond, _maximumVelocity);
									// Only a drag produces a speed. A tap, or a touch that a
									// handled long press turned to Resting, ends with 0 and no
									// fling.
									veloctity = _velocityTracker.GetYVelocity(_activePointerId);
								}
							}
							EndTouch(veloctity);
						}
						break;
					case MotionEventActions.Cancel:
						EndTouch(0);
						ClearScrollingCache();
						break;
				    case MotionEventActions.PointerUp:
				        // After the active pointer changes, the list top and touch start are
				        // re-anchored to the current positions. The next move then continues from
				        // where the rows are, instead of jumping by the distance between the two
				        // fingers.
				        OnSecondaryPointerUp(e);
						_listTopStart = _onScreenViews.Count > 0 ? _onScreenViews[0].Top : 0;
						_listTopOffset = 0;
						int activeIndex = e.FindPointerIndex(_activePointerId);
						if (activeIndex >= 0)
						{
							_touchStartY = (int)e.GetY(activeIndex);
						}
						break;
				}
			}
			return true;
		}

		/// <summary>
		/// Anchors the gesture by recording the active pointer and start point. It also takes the
		/// first row's top plus any hidden overshoot as the base to which ScrollList adds
		/// distances.
		/// </summary>
		private void StartTouch(MotionEvent e)
		{
			if(_overshootOffset != 0)
			{
				//has been scrolling into the overshoot => stop this scroll gracefully
				ScrollList(-_overshootOffset);
			}
			
			_activePointerId = e.GetPointerId(0);
			_touchStartX = (int)e.GetX();
			_touchStartY = (int)e.GetY();

			_listTopStart = _onScreenViews.Count > 0 ? _onScreenViews[0].Top + _overshootOffset : 0;
			_listTopOffset = 0;
			
			// A touch on a flinging list becomes a drag at once and never a click; any other touch
			// arms the long-press timer.
			if (_touchState == TouchState.Fling)
			{
				_touchState = TouchState.Scroll;
			}
			else
			{
				StartLongPressCheck();
				_touchState = TouchState.Click;
			}
		}

		/// <summary>
		/// Returns the tracker to the pool and cancels a pending long press. A drag that ends with
		/// speed, or inside the overshoot, starts Dynamics; with no speed, the overshoot itself is
		/// passed as the start value. OvershootDistance is set after Start because Start zeroes it.
		/// </summary>
		private void EndTouch(float velocity)
		{
			if (_velocityTracker != null)
			{
				_velocityTracker.Recycle();
				_velocityTracker = null;
			}
			RemoveCallbacksOrNothing(_longPressAction);
			if(_touchState == TouchState.Scroll && _dynamics != null)
			{
				if(velocity != 0 || _overshootOffset != 0)
				{
					_dynamics.Start(velocity != 0 ? velocity : _overshootOffset);
					_dynamics.OvershootDistance = -_overshootOffset;
					_touchState = TouchState.Fling;
					Invalidate();
				}
				else
				{
					_touchState = TouchState.Resting;
				}
			}
			else
			{
				_touchState = TouchState.Resting;
			}

			_activePointerId = InvalidPointerId;
		}

		/// <summary>
		/// When the lifting pointer is the active one, tracking moves to pointer index 0, or to
		/// index 1 if index 0 is lifting. The touch start is rebased to that pointer's position.
		/// </summary>
		private void OnSecondaryPointerUp(MotionEvent e)
		{
			int pointerIndex = e.ActionIndex;
			if (e.GetPointerId(pointerIndex) == _activePointerId)
			{
				int newPointerIndex = pointerIndex == 0 ? 1 : 0;
				_touchStartX = (int)e.GetX(newPointerIndex);
				_touchStartY = (int)e.GetY(newPointerIndex);
				_activePointerId = e.GetPointerId(newPointerIndex);
				if (_velocityTracker != null)
				{
					_velocityTracker.Clear();
				}
			}
		}

		#endregion //DispatchEvents

		#region Layout
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			MeasureSpecMode heightMode = (MeasureSpecMode)MeasureSpec.GetMode(heightMeasureSpec);
			int w = MeasureSpec.GetSize(widthMeasureSpec);
			int h = MeasureSpec.GetSize(heightMeasureSpec);
			int count = RowCount;
			int separatorHeight = SeparatorHeight;

			// Int32.MinValue is the AtMost mode, whose value has only the top bit set. In that
			// mode the height shrinks to the rows that fit: with rows of 50, separator 1 and a
			// limit of 120, the loop sums 50, 101, 152 and stops, keeping 120; with only two rows
			// it keeps 101.
			if((int)heightMode == Int32.MinValue && count > 0)
			{
				int i = 0;
				int bottom = 0;
				while (bottom < h && i < count)
				{
					bottom += GetRowHeight(i) + (i > 0 ? separatorHeight : 0);
					i++;
				}
				h = Math.Min(bottom, h);
			}
			SetMeasuredDimension(w, h);
		}

		/// <summary>
		/// Every layout pass relays the rows from the list state, and the given bounds are not
		/// used.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			LayoutRows();
		}

        /// <summary>
        /// On the first non-zero width, the rows are built from scratch. After later size changes,
        /// each visible row is remeasured for the new width. If the last row now ends above the new
        /// height, the list is relaid with _fixPositionAfterResize set, so GetTop's clamped top is
        /// taken without overshoot. The clip path is rebuilt, and a position deferred by
        /// EnsureVisible is applied last.
        /// </summary>
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            if (oldw == 0 && w > 0)
            {
                LayoutRows();
            }
            else
            {
                int topIndex = _firstItemPosition;

                int widthMeasureSpec = MeasureSpec.MakeMeasureSpec(w - ContentIndentLeft - ContentIndentRight, MeasureSpecMode.Exactly);
                foreach (View child in _onScreenViews)
                {
                    int height = GetRowHeight(GetPosition(topIndex, RowCount));
                    child.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
                    topIndex++;
                }
                
                int childCount = _onScreenViews.Count;
                if(childCount > 0)
                {
                    if(_onScreenViews[childCount - 1].Bottom < Height)
                    {
                        _fixPositionAfterResize = true;
                        LayoutRows();
                    }
                }
            }

            CreateClippingPath();


            if (_delayedEnsureVisiblePosition != InvalidIndex)
            {
                EnsureVisible(_delayedEnsureVisiblePosition);
            }
        }

        /// <summary>
        /// Builds the draw clip from the full-width band above ClippingListTop plus a rounded
        /// rectangle from there to the bottom, so only the list area gets rounded corners.
        /// _oldClippingTop lets Draw notice when the band moves.
        /// </summary>
        private void CreateClippingPath()
        {
            float r = _cornerRadius;
            if (r > 0f)
            {
                if (_clipTempRect == null)
                    _clipTempRect = new RectF();
                if (_clipRoundRectPath == null)
                    _clipRoundRectPath = new Path();
                
                int clippingListTop = ClippingListTop;
                int w = Width;

                _clipRoundRectPath.Reset();
                _clipRoundRectPath.AddRect(0f, 0f, (float)w, (float)clippingListTop, Path.Direction.Cw);

                _clipTempRect.Set(0f, clippingListTop, (float)w, Height);
                _clipRoundRectPath.AddRoundRect(_clipTempRect, new float[] {r, r, r, r, r, r, r, r}, Path.Direction.Cw);
                _oldClippingTop = clippingListTop;
            }
        }

        /// <summary>
        /// Acts only in Resting or Click. When resting, a move that ends inside the overshoot
        /// starts a zero-speed fling so the list springs back.
        /// </summary>
        public override void ScrollBy(int x, int y)
        {
            if (_onScreenViews.Count > 0)
            {
                if(_touchState == TouchState.Resting)
				{
                    _listTopStart = _onScreenViews[0].Top + _overshootOffset;
					_listTopOffset = 0;
					ScrollList(y);
					if(_dynamics != null)
					{
						if(_overshootOffset != 0)
						{
							_dynamics.Start(0);
							_dynamics.OvershootDistance = _overshootOffset == 0 ? 0 : -_overshootOffset;
							_touchState = TouchState.Fling;
							Invalidate();
						}
					}
				}
				else if(_touchState == TouchState.Click)// accessibility invoke action
				{
					ScrollList(y);
				}
            }
        }

        /// <summary>
        /// Does nothing; rows are moved only by layout.
        /// </summary>
        public override void ScrollTo(int x, int y)
        { }

        /// <summary>
        /// Scroll units count each row as one band height. Extent is the visible row count times
        /// the band height, less the hidden fraction of a partly clipped first and last row, or
        /// less any empty gap above or below them in pixels. Example: four rows of 100 exactly
        /// filling a 400 band give 1600.
        /// </summary>
        protected override int ComputeVerticalScrollExtent()
        {
            int count = _onScreenViews.Count;
            if (count > 0)
            {
                int clippingListTop = ClippingListTop;
                int clippingListBottom = ClippingListBottom;
                int bottom = clippingListBottom - clippingListTop;
                //whole list has to fit to viewport
                int extent = count * bottom;
                View child = _onScreenViews[0];
                int childTop = child.Top;
                int childHeight = child.Height;
                if (childTop < clippingListTop && childHeight > 0)
                {
                    extent -= (clippingListTop - childTop) * bottom / childHeight;
                }
                else
                {
                    extent -= childTop - clippingListTop;
                }

                child = _onScreenViews[count-1];
                int childBottom = child.Bottom;
                childHeight = child.Height;
                if (childBottom > clippingListBottom && childHeight > 0)
                {
                    extent -= (childBottom - clippingListBottom) * bottom / childHeight;
                }
                else
                {
                    extent -= clippingListBottom - childBottom;
                }
                // When every row is on screen and they span less than the band, extent 0 hides the
                // bar. Otherwise extent is kept at least 1, so DrawScrollBar, which needs a
                // positive extent, still draws.
                if (count == RowCount && (childBottom - childTop) < bottom)
                {
                    extent = 0;
                }
                else if (extent < 1)
                {
                    extent = 1;
                }
                
                return extent;
            }

            return 0;
        }

        /// <summary>
        /// Offset in the same row-per-band units: first index times band height, plus the
        /// scrolled-off fraction of the first row, plus any gap below the last row, never below 0.
        /// With a 400 band and row 5 exactly at the top, it is 2000.
        /// </summary>
        protected override int ComputeVerticalScrollOffset()
        {
            int topIndex = _firstItemPosition;

            int count = _onScreenViews.Count;
            if(topIndex >= 0 && count > 0)
            {
                int clippingListTop = ClippingListTop;
                int clippingListBottom = ClippingListBottom;
                int bottom = clippingListBottom - clippingListTop;

                int extraTop = 0;
                int viewBottom = _onScreenViews[count-1].Bottom;
                if (viewBottom < clippingListBottom)
                {
                    extraTop = clippingListBottom - viewBottom;
                }
                View child = _onScreenViews[0];
                int childTop = child.Top;
                int childHeight = child.Height;
                if (childHeight > 0)
                {
                    return Math.Max(topIndex * bottom - childTop * bottom / childHeight + extraTop, 0);
                }
            }

            return 0;
        }

        /// <summary>
        /// With 20 rows and a 400 band, the range is 8000.
        /// </summary>
        protected override int ComputeVerticalScrollRange()
        {
            return RowCount * (ClippingListBottom - ClippingListTop);
        }

        // Handle scrollbars notifications from the view parent.
        // This also allows users to configure the scroll bars visibility and fading
        protected override bool AwakenScrollBars()
        {
            return AwakenScrollBars(_scrollCache.ScrollBarDefaultDelayBeforeFade, true);
        }

        // See SystemView.awakenScrollBars(long)
        protected override bool AwakenScrollBars(int startDelay)
        {
            return AwakenScrollBars(startDelay, true);
        }

        // Defines whether scroll bars should be drawn and updated.
        protected override bool AwakenScrollBars(int startDelay, Boolean invalidate)
        {
            // Returns false without scheduling anything when fading is off. Otherwise it creates
            // the drawer on first use, sets the state to On and posts the ScrollBar runnable to
            // start fading after the delay.
            if (!_scrollCache.FadeScrollBars)
            {
                return false;
            }

            if (_scrollCache.ScrollBarDrawer == null)
            {
                Drawable drawer = GetScrollBarDrawer(Int32.MinValue);
                _scrollCache.ScrollBarDrawer = drawer;
            }

            if (invalidate)
            {
                Invalidate();
            }

            if (_scrollCache.State == ScrollBar.ScrollBarState.Off)
            {
                // A bar that was hidden stays visible for at least 750 ms.
                startDelay = Math.Max(750, startDelay);
            }

            long fadeStartTime = Android.Views.Animations.AnimationUtils.CurrentAnimationTimeMillis() + startDelay;
            _scrollCache.FadeStartTime = fadeStartTime;
            _scrollCache.State = ScrollBar.ScrollBarState.On;
            _scrollCache.Fade(this, startDelay);

            return true;
        }

        /// <summary>
        /// The corner radius is half the bar thickness, computed with integer division, so a
        /// thickness of 5 gives 2.
        /// </summary>
        private Drawable GetScrollBarDrawer(int color)
        {
            float r = _scrollCache.ScrollBarSize / 2;
            var shape = new RoundRectShape( new float[] {r,r,r,r,r,r,r,r}, null, null);
            var drawer = new ShapeDrawable(shape);
            drawer.Paint.Color = new Android.Graphics.Color(color);
            return drawer;
        }

		/// <summary>
		/// Sets the target list top to the gesture base plus the distance, relays the rows and
		/// discards any deferred EnsureVisible. It passes on the LayoutRows result, which Draw uses
		/// to stop a fling when false, and wakes the scroll bars only on success.
		/// </summary>
		private bool ScrollList(int scrolledDistance)
		{
			_delayedEnsureVisiblePosition = InvalidIndex;
			_listTop = _listTopStart + scrolledDistance;
			if(LayoutRows())
			{
				AwakenScrollBars();
				return true;
			}
			return false;
		}

        /// <summary>
        /// Ignores positions outside the data range and defers the call while the view has no
        /// height. A row above the first visible one is rebuilt at the top, and a row below the
        /// last visible one is rebuilt bottom-aligned. A visible row shorter than the band is
        /// scrolled just enough to show it whole, and a taller one is left as it is.
        /// </summary>
        public void EnsureVisible(int position)
        {
			if(position < 0 || position >= RowCount)
            {
                return;
            }

			//nothing is layed out, wait with scrolling until the list arrives 
			if(Height == 0)
			{
				_delayedEnsureVisiblePosition = position;
				return;
			}

			_delayedEnsureVisiblePosition = InvalidIndex;
            
            if (position < _firstItemPosition)
            {
                //scroll up to top
				_listTopStart = 0;
				_listTop = ClippingListTop;
				_listTopOffset = 0;

				ClearOnScreenViews(null);
                _firstItemPosition = position;
				_lastItemPosition = _firstItemPosition - 1;
				
				FillListDown(_listTop, 0);
				PositionItems(_listTop);
				LayoutRows();
                return;
            }

			// Trace with band bottom 400, row pitch 101 and position 10: FillListUp adds rows 10,
			// 9, 8 and 7 with tops 299, 198, 97 and -4. That leaves _listTopOffset at -4, which
			// becomes _listTop, so row 10 ends at 399.
			if(position > 0 && position > _lastItemPosition)			//if scrolling to last position 0 but it is still not layed out, do normal scrolling insted of this bottom option
			{
				//scroll down to bottom
				_listTopStart = 0;
				_listTop = 0;
				_listTopOffset = ClippingListBottom;

				ClearOnScreenViews(null);
				_lastItemPosition = position;
				_firstItemPosition = _lastItemPosition + 1;
				
				FillListUp(_listTopOffset, 0);

				//all views dont fit inside the list. One of them is positioned mistakenly => reposition the whole list
				if(_firstItemPosition == 0 && _listTopOffset > ClippingListTop)
				{
					_listTop = ClippingListTop;
					_lastItemPosition = -1;
					ClearOnScreenViews(null);
					FillListDown(_listTop, 0);
				}
				else
				{	
					_listTop = _listTopOffset;
				}
				_listTopOffset = 0;
				PositionItems(_listTop);
				LayoutRows();
				return;
			}

			int listDistance = position - _firstItemPosition;
			if(listDistance >= 0 && listDistance < _onScreenViews.Count)
			{
				//position should be visible on screen => check if its displayed totally
				var child = _onScreenViews[position - _firstItemPosition];
				if(child.Height < ClippingListBottom - ClippingListTop)
				{
					//child doesn't fit inside, alligh its closes inner border
					if(child.Top < ClippingListTop)
					{
						// ScrollBy acts only in Resting or Click, so during a drag or fling this
						// adjustment does nothing.
						ScrollBy(0, ClippingListTop - child.Top);	
					}
					else if(child.Bottom > ClippingListBottom)
					{
						ScrollBy(0, ClippingListBottom - child.Bottom);
					}
				}
			}
        }
		
		/// <summary>
		/// The action is created once and reposted for each touch. If it fires while the touch is
		/// still a Click, it long-presses the row under the starting point.
		/// </summary>
		private void StartLongPressCheck()
		{
			if (_longPressAction == null)
			{
				_longPressAction = () => 
				{
					if(_touchState == TouchState.Click)
					{
						ClickChildAt(_touchStartX, _touchStartY, true);
					}
				};
			}
			PostDelayed(_longPressAction, ViewConfiguration.LongPressTimeout);
		}

		/// <summary>
		/// Starts a drag only when the active pointer has moved beyond ScrollThreshold vertically,
		/// and further vertically than horizontally. With threshold 8 and start y 100, y 109 with x
		/// moved 3 starts scrolling, while y 105 does not. The start point is re-anchored to the
		/// current position so the rows do not jump by the slop.
		/// </summary>
		private bool StartScrollIfNeeded(MotionEvent e)
		{
			int pointerIndex = e.FindPointerIndex(_activePointerId);
			int y = (int)e.GetY(pointerIndex);
			int x = (int)e.GetX(pointerIndex);
			int threshold = ScrollThreshold;
			if(y < _touchStartY - threshold || y > _touchStartY + threshold)
			{
				if(Math.Abs(y - _touchStartY) > Math.Abs(x - _touchStartX))
				{
					_touchStartX = (int)e.GetX(pointerIndex);
					_touchStartY = y;

					RemoveCallbacksOrNothing(_longPressAction);
					if(ScrollEnabled)
					{
						CreateScrollingCache();
					}

					_touchState = TouchState.Scroll;
					RequestDisallowInterceptTouchEvent(true);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Hit-tests the visible rows in view coordinates. The index counts the rows checked and
		/// adds _firstItemPosition, so in endless mode it can lie outside the data range. With no
		/// hit, the result is null and the index is InvalidIndex.
		/// </summary>
		protected View GetContainingChild(int x, int y, out int index)
		{
			index = 0;
			foreach(View child in _onScreenViews)
			{
				if(x >= child.Left && x < child.Right && y >= child.Top && y < child.Bottom)
				{
					index = index + _firstItemPosition;
					return child;
				}
				index++;
			}
			index = InvalidIndex;
			return null;
		}

		/// <summary>
		/// Converts the point to row-local coordinates only when a row was hit.
		/// </summary>
		private void ClickChildAt(int x, int y, bool longPressed)
		{
			int index;
            View child = GetContainingChild(x, y, out index);
            
			if(child != null)
			{
				x = x - child.Left;
				y = y - child.Top;
			}
			
			if(longPressed)
			{
                if (OnItemLongPress(index, child, x, y))
				{
					_touchState = TouchState.Resting;
				}
			}
			else
			{
                OnItemClick(index, child, x, y);
			}
		}
		#endregion //Layout

		#region Draw
		/// <summary>
		/// With a corner radius, the background and children are drawn inside the rounded clip
		/// path, which is rebuilt first if ClippingListTop changed. During Fling, each frame then
		/// rebases the gesture on the current top, moves the rows by one Dynamics step and
		/// invalidates again until Dynamics stops.
		/// </summary>
		public override void Draw(Canvas canvas)
		{
			if(_cornerRadius > 0f)
			{
				if(_oldClippingTop != ClippingListTop)
				{
					CreateClippingPath();
				}
				int saveState = canvas.Save();
				canvas.ClipPath(_clipRoundRectPath);
				canvas.DrawColor(_backgroundColor);
				base.Draw(canvas);
				canvas.RestoreToCount(saveState);
			}
			else
			{
				canvas.DrawColor(_backgroundColor);
				base.Draw(canvas);
			}

			if(_touchState == TouchState.Fling && _onScreenViews.Count > 0 && _dynamics != null && _dynamics.CanScroll)
			{
				_listTopStart = _onScreenViews[0].Top + _overshootOffset;
				_listTopOffset = 0;
				int distance = _dynamics.Update();
				// A false result, from an empty list or from a top that GetTop moved without
				// reporting overshoot, stops Dynamics.
				if (!ScrollList(distance))
				{
					_dynamics.Stop();
				}
				// Feeding back the remaining hidden overshoot makes later updates pull the list
				// toward its end.
				_dynamics.OvershootDistance = _overshootOffset == 0 ? 0 : - _overshootOffset;
				if(_dynamics.CanScroll)
				{
					Invalidate();
				}
				else
				{
					// When motion ends, the list rests, row drawing caches are switched off again,
					// and a generation-0 collection is requested.
					_touchState = TouchState.Resting;
                    foreach (View child in _onScreenViews)
					{
						child.DrawingCacheEnabled = false;
					}
                    foreach (View child in _cachedItemViews)
					{
						child.DrawingCacheEnabled = false;
					}
					System.GC.Collect(0);
				}
			}
		}


		/// <summary>
		/// With ClipToPadding set, rows, separators and the scroll bar are clipped to the band
		/// between ClippingListTop and ClippingListBottom; separators are clipped to that band in
		/// either case.
		/// </summary>
		protected override void DispatchDraw(Canvas canvas)
		{
			int saveCount = 0;
			bool clipToPadding = _clipToPadding;
			if (clipToPadding)
			{
				saveCount = canvas.Save();
                canvas.ClipRect(0, ClippingListTop, Width, ClippingListBottom);
			}

			//draw separators
			if(_separatorHeight > 0 && _onScreenViews.Count > 0)
			{
				if(_separatorPaint == null)
					_separatorPaint = new Paint();

                int saveState = canvas.Save();
                canvas.ClipRect(0, ClippingListTop, Width, ClippingListBottom);

				//separator at the top
				float y = _onScreenViews[0].Top - _separatorHeight + 0.5f;
				DrawSeparator(canvas, y);

				//separators between children and one at the bottom (most children dont draw them largest of them is to draw this one)
				foreach(var child in _onScreenViews)
				{
					// Row pitch is height plus _separatorHeight, so the line under each row falls
					// in the gap before the next row.
					y = child.Bottom + 0.5f;
					DrawSeparator(canvas, y);
				}

				canvas.RestoreToCount(saveState);
			}

			base.DispatchDraw(canvas);
			DrawScrollBar(canvas);

			if (clipToPadding)
			{
				canvas.RestoreToCount(saveCount);
			}
		}

		/// <summary>
		/// Draws one line in the top color, and for a two-pixel separator a second line one pixel
		/// lower in the bottom color.
		/// </summary>
		private void DrawSeparator(Canvas canvas, float y)
		{
			_separatorPaint.Color = new Android.Graphics.Color(_separatorColorTop);
			canvas.DrawLine(0f, y, (float)Width, y, _separatorPaint);
			if(_separatorHeight == 2)
			{
				_separatorPaint.Color = new Android.Graphics.Color(_separatorColorBottom);
				canvas.DrawLine(0f, y + 1f, (float)Width, y + 1f, _separatorPaint);
			}
		}

		/// <summary>
		/// While Fading, the interpolator keyed by ScrollBar.Run gives the current alpha, and the
		/// bar area is invalidated each frame until the interpolator reports FreezeEnd, which turns
		/// the bar Off. While On, the bar is fully opaque.
		/// </summary>
		protected virtual void DrawScrollBar(Canvas canvas)
		{
			ScrollBar.ScrollBarState state = _scrollCache.State;
			if (state != ScrollBar.ScrollBarState.Off)
			{
				bool invalidate = false;
				
				if (state == ScrollBar.ScrollBarState.Fading)
				{
					if(_scrollCache.InterpolatorValues == null)
						_scrollCache.InterpolatorValues = new float[1];

					float[] values = _scrollCache.InterpolatorValues;
					if (_scrollCache.ScrollBarInterpolator.TimeToValues(values) == Interpolator.Result.FreezeEnd)
					{
						_scrollCache.State = ScrollBar.ScrollBarState.Off;
					}
					else
					{
						_scrollCache.ScrollBarDrawer.SetAlpha((int)Math.Round(values[0]));
					}

					invalidate = true;
				}
				else
				{
					_scrollCache.ScrollBarDrawer.SetAlpha(255);
				}

				// Draw the scroll bar
				int extent = ComputeVerticalScrollExtent();
				int range = ComputeVerticalScrollRange();
				int thickness = _scrollCache.ScrollBarSize;

				if (extent > 0 && range > extent && thickness > 0)
				{						
					int clippingTop = ClippingListTop;
					int clippingHeight = ClippingListBottom - clippingTop;
					
					// Thumb length is the band height scaled by extent over range, and its offset
					// is the free space scaled by offset over range minus extent. Example: band
					// 400, range 8000 and extent 1600 give a thumb of 80; at offset 2000 it sits
					// at 320 * 2000 / 6400 = 100.
					int thumbHeight = (int)Math.Round((float)clippingHeight * extent / range, MidpointRounding.ToEven);
					int thumbOffset = (int)Math.Round((float)(clippingHeight - thumbHeight) * ComputeVerticalScrollOffset() / (range - extent), MidpointRounding.ToEven);
					// The thumb is never shorter than twice the thickness, and it is pulled up if
					// that pushes it past the band's bottom.
					int minThumbHeight = thickness * 2;
					
					if (thumbHeight < minThumbHeight)
					{
						thumbHeight = minThumbHeight;
					}
					if (thumbOffset + thumbHeight > clippingHeight)
					{
						thumbOffset = clippingHeight - thumbHeight;
					} 

					// The bar hugs the right edge and is thickness pixels wide.
					int right = Width - 1;
					int left = right - thickness;
					int top = clippingTop + thumbOffset;
					int down = top + thumbHeight;
					
					_scrollCache.ScrollBarDrawer.SetBounds(left, top, right, down);
					_scrollCache.ScrollBarDrawer.Draw(canvas);

					// Invalidate to get animation going
					if (invalidate)
					{
						Invalidate(left, top, right, down);
					}
				}
			}
		}
		#endregion // Draw
		#region Rows

		#region TOP
		/// <summary>
		/// Subclasses override these to reserve space above and below the scrolling band; the base
		/// band is the whole height.
		/// </summary>
		protected virtual int ClippingListTop
		{
			get
			{
				return 0;
			}
		}

		protected virtual int ClippingListBottom
		{
			get
			{
                return Height;
			}
		}

		/// <summary>
		/// The left and right indents narrow each row. The top and bottom indents move where rows
		/// start at rest and where GetTop clamps the ends.
		/// </summary>
		protected virtual int ContentIndentLeft
		{
			get
			{
				return 0;
			}
		}
		protected virtual int ContentIndentTop
		{
			get
			{
				return 0;
			}
		}
		protected virtual int ContentIndentRight
		{
			get
			{
				return 0;
			}
		}
		protected virtual int ContentIndentBottom
		{
			get
			{
				return 0;
			}
		}
		#endregion //TOP

        /// <summary>
        /// Equal colors give a one-pixel separator, or none when the color value is 0; different
        /// colors give a two-pixel separator drawn in both. Visible rows are then rebuilt so the
        /// new pitch applies.
        /// </summary>
        protected void SetupSeparators(int top, int bottom)
        {
			_separatorColorTop = top;
			_separatorColorBottom = bottom;
			if(top == bottom)
			{
				_separatorHeight = top == 0 ? 0 : 1;
			}
			else
			{
				_separatorHeight = 2;
			}
            DataSetChanged(false);
        }

        /// <summary>
        /// Maps a visible row view to its list position, or -1 when the view is not on screen.
        /// </summary>
        internal int RowViewPosition(View rowView)
        {
			int position = _onScreenViews.IndexOf(rowView);
			if(position != -1)
            {
                position += _firstItemPosition;
            }
            return position;
        }

        /// <summary>
        /// Returns the on-screen view for a list position, or null when that position is not shown.
        /// </summary>
        internal View RowViewAtPosition(int position)
        {
            position = position - _firstItemPosition;
            if(position >= 0 && position < _onScreenViews.Count)
            {
                return _onScreenViews[position];
            }
			return null;
        }

        /// <summary>
        /// A null action, such as a long-press action that was never created, returns false without
        /// touching the queue.
        /// </summary>
        internal bool RemoveCallbacksOrNothing(Action action)
        {
            return action != null && RemoveCallbacks(action);
        }

		/// <summary>
		/// Brings the rows to the target list top. With no rows yet, it starts from position 0 at
		/// the band top plus ContentIndentTop. Otherwise GetTop clamps the target and reports
		/// overshoot, rows pushed out of the band are recycled, gaps are filled, and rows are
		/// placed at _listTop plus _listTopOffset. It returns false for an empty list, or when the
		/// top used differs from _listTop; in that case the touch start is shifted so the next move
		/// does not jump.
		/// </summary>
		protected virtual bool LayoutRows()
        {
            
			if(RowCount <= 0 )
                return false;

			int listTop = ClippingListTop;
			int overshoot = 0;
			bool moveListTop = true;
			if(_onScreenViews.Count == 0)
			{
				listTop = listTop + ContentIndentTop;
				_firstItemPosition = 0;
				_lastItemPosition = -1;
				_listTop = listTop;
				_listTopOffset = 0;
				_overshootOffset = 0;

				FillListDown(_listTop, 0);
			}
			else
			{
				listTop = GetTop(out overshoot);
				if(_fixPositionAfterResize)
				{
					_fixPositionAfterResize = false;
					_listTop = listTop;
					overshoot = 0;
				}
				
				// Only this fraction of the overshoot is shown. With factor 0.33 and 60 pixels
				// pulled past the top, 19 are shown while touching and 41 stay in
				// _overshootOffset.
				int fillOvershoot = (int)((float)overshoot * Overshoot);
				// Example with many rows of 50, separators of 1, the first row at 0 and a drag of
				// -70: offset is -70, and row 0 (bottom 50 - 70 = -20) is recycled, making
				// _listTopOffset 51. The rows are then placed from -70 + 51 = -19, which is where
				// row 1 lands after moving 70 up.
				int offset = listTop + _listTopOffset - _onScreenViews[0].Top + fillOvershoot;
				
				int count = RowCount;
				int firstPeriod = GetPeriod(_firstItemPosition, count);
				int lastPeriod = GetPeriod(_lastItemPosition, count);

				RemoveNonVisibleViews(offset);
				FillList(offset);

				// In endless mode, positions shift by one whole data count when the first row's
				// period increased, or the last row's period decreased, during this layout. The
				// rows themselves stay as they are.
				if (_endless)
				{
					if (firstPeriod < GetPeriod(_firstItemPosition, count))
					{
						_firstItemPosition -= count;
						_lastItemPosition -= count;
					}
					else if (lastPeriod > GetPeriod(_lastItemPosition, count))
					{
						_firstItemPosition += count;
						_lastItemPosition += count;
					}
				}

				if(listTop + overshoot != _listTop)
				{
					//sometimes listTop is calculated differently during one layout. In that case we have to alligh touch start to prevent jumping effect
					_touchStartY = _touchStartY + (_listTop - (listTop));
                    moveListTop = false;
				}
				
				listTop = listTop + _listTopOffset;
                
                // The shown part of the overshoot applies only while touching or flinging; at rest
                // it is dropped and _overshootOffset is cleared.
                if(_touchState != TouchState.Resting)
                {
					listTop = listTop + fillOvershoot;
					_overshootOffset = overshoot - fillOvershoot;
				}
				else
				{
					_overshootOffset = 0;
				}
			}
			
			PositionItems(listTop);
			Invalidate();

			return moveListTop;
        }

        /// <summary>
        /// Recycles rows that, after moving by offset, would lie wholly above the band top or below
        /// its bottom, always keeping at least one row. Rows leave from the top only when the last
        /// data row is not shown, and from the bottom only when row 0 is not shown; endless mode
        /// lifts both limits. Each row removed from the top adds its pitch to _listTopOffset, so
        /// the remaining rows keep their target place.
        /// </summary>
        private void RemoveNonVisibleViews(int offset)
        {
			int count = _onScreenViews.Count;
            int rowCount = RowCount;

            if ((_endless || _lastItemPosition != rowCount - 1) && count > 1)
			{
				View checkedView = _onScreenViews[0];
				int clippingListTop = ClippingListTop;
				while (checkedView != null && checkedView.Bottom + offset < clippingListTop)
				{
					_onScreenViews.RemoveAt(0);
					count--;
					AddViewToCache(checkedView);

					_firstItemPosition++;
					_listTopOffset += checkedView.Height + SeparatorHeight;
					if(count > 1)
					{
						checkedView = _onScreenViews[0];
					}
					else
					{
						checkedView = null;
					}
				}
			}

            if ((_endless || _firstItemPosition != 0) && count > 1)
            {
                View checkedView = _onScreenViews[count - 1];
				int clippingListBottom = ClippingListBottom;
				while (checkedView != null && checkedView.Top + offset > clippingListBottom)
                {
                    count--;
					_onScreenViews.RemoveAt(count);
					AddViewToCache(checkedView);
					
					_lastItemPosition--;
                    if(count > 1)
					{
                        checkedView = _onScreenViews[count - 1];
                    }
					else
					{
                        checkedView = null;
                    }
                }
            }

        }

		/// <summary>
		/// Extends rows below the last one, then above the first one, with edges measured after the
		/// pending offset.
		/// </summary>
		private void FillList(int offset)
		{
			int downPos = _onScreenViews[_onScreenViews.Count - 1].Bottom;
			FillListDown(downPos, offset);

			int upPos = _onScreenViews[0].Top;
			FillListUp(upPos, offset);
		}

		/// <summary>
		/// Appends rows until the shifted bottom edge reaches the band bottom or, unless endless,
		/// the data runs out. Unbounded positions are folded with GetPosition, and their period is
		/// passed to GetRowView.
		/// </summary>
		private void FillListDown(int bottomEdge, int offset)
        {
			int clippingListBottom = ClippingListBottom;
			bottomEdge = bottomEdge + offset;
            while (bottomEdge < clippingListBottom && (_endless || _lastItemPosition < RowCount - 1))
            {
                _lastItemPosition++;

                int count = RowCount;
                int listPosition = GetPosition(_lastItemPosition, count);
                View child = GetRowView(GetCachedView(), listPosition, GetPeriod(_lastItemPosition, count));
                bottomEdge = bottomEdge + AddAndMeasureChild(child, listPosition, false);
            }
        }

		/// <summary>
		/// Prepends rows while the shifted top edge is below the band top. Each added pitch is
		/// taken off _listTopOffset, so the row that was first keeps its place.
		/// </summary>
		private void FillListUp(int topEdge, int offset)
        {
            int count = RowCount;
			int clippingListTop = ClippingListTop;
			topEdge = topEdge + offset;
			while (topEdge > clippingListTop && (_endless || _firstItemPosition > 0))
            {
                _firstItemPosition--;
                int listPosition = GetPosition(_firstItemPosition, count);
                View child = GetRowView(GetCachedView(), listPosition, GetPeriod(_firstItemPosition, count));
                int width = AddAndMeasureChild(child, listPosition, true);
                topEdge = topEdge - width;
                _listTopOffset = _listTopOffset - width;
            }
        }

		/// <summary>
		/// Attaches a row that is not already a child, clearing focus inside it before attaching
		/// and requesting it again after. It then records the row first or last in _onScreenViews
		/// and measures it exactly to the width inside the left and right indents and to its row
		/// height. A row that already has a size is relaid at its old bounds. Returns the pitch the
		/// row takes: height plus separator.
		/// </summary>
		private int AddAndMeasureChild(View child, int position, bool asFirst)
        {
			child.DrawingCacheBackgroundColor = new Color(GetRowSolidColor(position));
            
			ViewGroup.LayoutParams lp = child.LayoutParameters;
			if (lp == null)
			{
				lp = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
			}

			int insertPos = asFirst ? 0 : _onScreenViews.Count;
			if(child.Parent != this)
			{
				View focused = child.FindFocus();
				if(focused != null)
				{
					focused.ClearFocus();
				}
               	AddViewInLayout(child, insertPos, lp, true);
				if(focused != null)
				{
					focused.RequestFocus();
				}
			}
			_onScreenViews.Insert(insertPos, child);
			
			int itemWidth = Width - ContentIndentLeft - ContentIndentRight;
            int itemHeight = GetRowHeight(position);
            child.Measure(MeasureSpec.MakeMeasureSpec(itemWidth, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(itemHeight, MeasureSpecMode.Exactly));
			
			if(child.Width > 0)
			{
				child.Layout(child.Left, child.Top, child.Right, child.Bottom);
			}

			child.Invalidate();

			return itemHeight + _separatorHeight;
        }

        /// <summary>
        /// Maps an unbounded index to a row in [0, count); C# % keeps the sign of the dividend, so
        /// negatives are shifted up. Example with count 5: index 7 gives 2, index -3 gives -3 + 5 =
        /// 2, index -5 gives 0. count must be non-zero.
        /// </summary>
        private int GetPosition(int index, int count)
        {
            int myMod = index % count;
            if(index >= 0)
            {
                return myMod;
            }
            return myMod == 0 ? 0 : myMod + count;
        }

        /// <summary>
        /// Which pass over the data an unbounded index falls in: with count 5, index 7 gives 1 and
        /// index -3 gives -1.
        /// </summary>
        private int GetPeriod(int index, int count)
        {
            int period = index / count;
            if(index >= 0)
            {
                return period;
            }
            return period - 1;
        }

        /// <summary>
        /// Stacks the rows downward from top, one pitch apart at the left indent, and turns on
        /// drawing caches while caching is active. A row that was never laid out, or whose size
        /// changed, gets a full layout; any other row is only offset by the difference.
        /// </summary>
        private void PositionItems(int top)
        {
			int left = ContentIndentLeft;
            foreach(View child in _onScreenViews)
            {
                if(_cachingStarted && !child.DrawingCacheEnabled)
                {
                    child.DrawingCacheEnabled = true;
                }
                
				int itemWidth = child.MeasuredWidth;
                int itemHeight = child.MeasuredHeight;

				if(child.Width == 0 || child.Width != itemWidth || child.Height != itemHeight)
                {
                    child.Layout(left, top, left + itemWidth, top + itemHeight);
                }
                else
                {
					int shift = top - child.Top;
					child.OffsetTopAndBottom(shift);
                }
				top = top + itemHeight + _separatorHeight;
            }
        }

        /// <summary>
        /// Recycles every visible row except doNotRemove, which stays attached but leaves the list.
        /// </summary>
        private void ClearOnScreenViews(View doNotRemove)
        {
            foreach(View child in _onScreenViews)
            {
                if (child != doNotRemove)
                {
                    AddViewToCache(child);
                }
            }
            _onScreenViews.Clear();
        }

        /// <summary>
        /// Detaches the row and pushes it on the reuse stack.
        /// </summary>
        protected internal virtual void AddViewToCache(View child)
        {
            RemoveViewInLayout(child);
            _cachedItemViews.Add(child);
        }

		/// <summary>
		/// Pops the most recently recycled row, or returns null so that GetRowView must create one.
		/// </summary>
		private View GetCachedView()
        {
            if (_cachedItemViews.Count > 0)
            {
                int lastIndex = _cachedItemViews.Count - 1;
                View reusedView = _cachedItemViews[lastIndex];
                _cachedItemViews.RemoveAt(lastIndex);
                return reusedView;
            }
            return null;
        }

		/// <summary>
		/// Clamps the target top at the ends of a non-endless list when overshoot is enabled. If
		/// the list is pulled down past row 0, the excess above the band top is taken off. If it is
		/// pushed up so a gap would open under the last data row, the negative gap is taken off.
		/// With a coefficient below 1, that amount is also returned as overshoot. When all rows
		/// fit, the bottom limit becomes the content bottom, so the list rests at the top.
		/// </summary>
		private int GetTop(out int overshoot)
		{
			int top = _listTop;
			overshoot = 0;
			float dynamicOvershootCoeficient = Overshoot;
			if(!_endless && dynamicOvershootCoeficient > 0)
			{
				int clippingListTop = ClippingListTop + ContentIndentTop;
                int clippingListBottom = ClippingListBottom - ContentIndentBottom;

                int lastRow = RowCount - 1;
				int firstItemTop = _onScreenViews[0].Top;
				int lastItemBottom = _onScreenViews[_onScreenViews.Count - 1].Bottom;
				
				int listOffset = _listTopOffset + lastItemBottom - firstItemTop;
				//content is smaller than viewport
				if(listOffset <= (clippingListBottom - clippingListTop) && _firstItemPosition == 0 && _lastItemPosition == lastRow)
				{
					clippingListBottom = clippingListTop + listOffset;
				}

				int gap = top + _listTopOffset - firstItemTop;
				int bottomOvershoot = 0;

                if (top > clippingListTop)
                {
                    int realTop = firstItemTop + gap;
                    if (realTop > clippingListTop && _firstItemPosition == 0)
                    {
                        bottomOvershoot = realTop - clippingListTop;
                    }
                }
                else
                {
                    // Adds row heights until the projected bottom reaches the band bottom; if the
                    // last data row is reached first, the remaining gap becomes a negative
                    // overshoot.
                    int realBottom = lastItemBottom + gap;
                    int pos = _lastItemPosition;
                    while (realBottom < clippingListBottom)
                    {
                        if (pos == lastRow)
                        {
                            bottomOvershoot = realBottom - clippingListBottom;
                            break;
                        }
                        int height = GetRowHeight(pos);
                        realBottom = realBottom + height;
                        pos++;
                    }
                }
				top = top - bottomOvershoot;
				if(dynamicOvershootCoeficient < 1)
				{
					overshoot = bottomOvershoot;
				}
			}

			return top;
		}
        #endregion //Rows

		#region DataAdapter
        /// <summary>
        /// With reset, or with no rows on screen, all rows are recycled and the final LayoutRows
        /// rebuilds the list from position 0. Otherwise the rows are rebuilt from the current first
        /// row's top. If doNotRemove is on screen, it stays attached and becomes the anchor from
        /// which rows are filled above and below.
        /// </summary>
        protected internal void DataSetChanged(bool reset, View doNotRemove = null)
        {
            if(reset || _onScreenViews.Count == 0)
            {
				_touchState = TouchState.Resting;
                ClearOnScreenViews(null);
                _firstItemPosition = 0;
                _lastItemPosition = -1;
                Invalidate();
            }
            else
            {
                //recheck and update items on screen
                int count = _onScreenViews.Count;
                //recheck from selected row
				_listTopStart = _onScreenViews[0].Top;
				_listTop = _listTopStart;
				_listTopOffset = 0;
                
                int indexOfSelectedRow = _onScreenViews.IndexOf(doNotRemove);
                if (indexOfSelectedRow > -1)
                {
                    _listTopOffset = _onScreenViews[indexOfSelectedRow].Top;
                }
                ClearOnScreenViews(doNotRemove);

                if (indexOfSelectedRow > -1)
                {
                    _firstItemPosition = _firstItemPosition + indexOfSelectedRow;
                    _lastItemPosition = _firstItemPosition;
                    // The kept view is still a child, so it is not attached again, and
                    // _firstItemPosition was advanced to its position.
                    AddAndMeasureChild(doNotRemove, GetPosition(_firstItemPosition, RowCount), true);
                    FillList(0);
                }
                else
                {
					_lastItemPosition = _firstItemPosition - 1;
					FillListDown(_listTop, 0);
                }
                PositionItems(_listTop);
				if(_onScreenViews.Count == 0 && count > 0)
				{
					Invalidate();
				}
            }
            LayoutRows();
        }
		#endregion //DataAdapter

		#region ScrollCache
		/// <summary>
		/// Holds the scroll-bar settings and fade state, and is itself the runnable posted to the
		/// host view to begin fading.
		/// </summary>
		private class ScrollBar : Java.Lang.Object, Java.Lang.IRunnable
		{
            public bool FadeScrollBars
            {
                get; 
                set;
            }
            public int ScrollBarDefaultDelayBeforeFade
            {
                get;
                set;
            }
            public int ScrollBarFadeDuration
            {
                get;
                set;
            }
            public int ScrollBarSize
            {
                get;
                set;
            }

            public Drawable ScrollBarDrawer
            {
				get;
				set;
            }
			public float[] InterpolatorValues
			{
				get;
				set;
			}
			public Interpolator ScrollBarInterpolator
			{
				get;
				set;
			}
			public long FadeStartTime
			{
				get;
				set;
			}
			public ScrollBarState State
			{
				get;
				set;
			}

			public ScrollBar(ViewConfiguration configuration)
			{
				ScrollBarInterpolator = new Interpolator(1, 2);//one value & segment number
				State = ScrollBarState.Off;
				FadeScrollBars = true;
				ScrollBarSize = configuration.ScaledScrollBarSize;
				ScrollBarDefaultDelayBeforeFade = ViewConfiguration.ScrollDefaultDelay;
                ScrollBarFadeDuration = ViewConfiguration.ScrollBarFadeDuration;
			}

			protected override void Dispose(bool disposing)
			{
				_hostView = null;
				base.Dispose(disposing);
			}

			public ScrollBar(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
                : base(handle, transfer)
			{ }

			/// <summary>
			/// Reposts this runnable on inView after the delay. It first removes any pending copy
			/// from the previous host and from inView, then makes inView the host that Run
			/// invalidates.
			/// </summary>
			public void Fade(View inView, long delay)
			{
				if(_hostView != null)
                {
					_hostView.RemoveCallbacks(this);
                }
				if(inView != null)
				{
					inView.RemoveCallbacks(this);
					inView.PostDelayed(this, delay);
				}
				_hostView = inView;
			}

			private View _hostView;

			private float[] _opaque = new float[] { 255f };
			private float[] _transparent = new float[] { 0f };

			/// <summary>
			/// If it runs before FadeStartTime, it reposts itself for the remaining time. Otherwise
			/// it sets two key frames, opaque now and transparent after ScrollBarFadeDuration, and
			/// switches to Fading so DrawScrollBar animates the alpha.
			/// </summary>
			public void Run()
			{
				if(_hostView != null)
				{
					long now = Android.Views.Animations.AnimationUtils.CurrentAnimationTimeMillis();
					if(now >= FadeStartTime)
					{
						int startTime = (int)now;

						int keyFrame = 0;
						Interpolator interpolator = ScrollBarInterpolator;
						if(interpolator != null)
						{
							interpolator.SetKeyFrame(keyFrame++, startTime, _opaque);
							startTime += ScrollBarFadeDuration;
							interpolator.SetKeyFrame(keyFrame, startTime, _transparent);
						}

						State = ScrollBarState.Fading;
						_hostView.Invalidate();
					}
					else
					{
						_hostView.PostDelayed(this, FadeStartTime - now);
					}
				}
			}

			public enum ScrollBarState
			{
				/// <summary>
				/// The scroll bar is for sure completely not visible
				/// </summary>
				Off,
				/// <summary>
				/// The scroll bar is fully drawn and visible
				/// </summary>
				On,
				/// <summary>
				/// Scroll bar is in process to fadeout phase
				/// </summary>
				Fading
			}
		}

        /// <summary>
        /// Time-based fling physics: each Update returns the pixels to move since the previous
        /// call, and while an overshoot is set it pulls the list back toward its end.
        /// </summary>
        private class Dynamics
        {
            private float _velocity;
            private float _velocityTolerance;
            private bool _scrolling;
            private long _time;
            private float _frictionFactor;

            public float OvershootFactor
            {
                get;
                set;
            }

            public int OvershootDistance
            {
                private get;
                set;
            }

            public Dynamics(float frictionFactor, float velocityTolerance, float overshootFactor)
            {
                _frictionFactor = frictionFactor;
                _velocityTolerance = velocityTolerance;
                OvershootFactor = overshootFactor;
                _scrolling = false;
            }

            /// <summary>
            /// Resets OvershootDistance, so callers set it afterwards.
            /// </summary>
            public void Start(float velocity)
            {
                OvershootDistance = 0;
                _velocity = velocity;
                _scrolling = true;
                _time = Android.Views.Animations.AnimationUtils.CurrentAnimationTimeMillis();
            }

            public void Stop()
            {
                _scrolling = false;
            }

			public bool CanScroll
			{
				get
				{
					return _scrolling;
				}
			}

			/// <summary>
			/// Otherwise the distance is speed in pixels per second times elapsed milliseconds over
			/// 1000: at 2000 and 16 ms it moves 32, and the speed plus the overshoot pull is then
			/// multiplied by friction, giving 1940 with no overshoot. Speed smaller than the
			/// overshoot is zeroed, so the next update takes the spring-back path. Scrolling
			/// continues while an overshoot remains or the speed exceeds the tolerance.
			/// </summary>
			public int Update()
            {
                int overshootDistance = OvershootDistance;
                if (overshootDistance != 0 && _velocity == 0)
                {
                    // With no speed left, each frame returns a fraction of the overshoot: -41 with
                    // factor 0.33 steps -13. Once the fraction rounds to 0, the whole remainder is
                    // returned.
                    int overshootStep = (int)((float)overshootDistance * OvershootFactor);
					if(overshootStep != 0)
						return overshootStep;
					return overshootDistance;
                }

                long time = Android.Views.Animations.AnimationUtils.CurrentAnimationTimeMillis();
                int timeDelta = (int)(time - _time);

                float v = _velocity;
                int distance = (int)Math.Round((v * timeDelta / 1000f));
                if (Math.Abs(v) < Math.Abs(overshootDistance))
                {
                    _velocity = 0;
                }
                else
                {
                    v = v + overshootDistance;
                    v *= _frictionFactor;
                    _velocity = v;
                }
                
                _time = time;
                

                _scrolling = OvershootDistance != 0 || Math.Abs(v) > _velocityTolerance;

                return distance;
            }
        }

		/// <summary>
		/// Pooled ring-buffer tracker for the Y axis, keeping ten samples per pointer for pointer
		/// ids below ten.
		/// </summary>
		private class VerticalVelocityTracker
		{
            private struct Past
            {
                public float Y
                {
                    get;
                    set;
                }
                public long Time
                {
                    get;
                    set;
                }
                public void Clear()
                {
                    // long.MinValue marks an empty sample. ComputeCurrentVelocity stops walking
                    // back at such a sample because it is older than any cutoff.
                    Time = long.MinValue;
                }
            }
            /// <summary>
            /// Pool shared by all instances: Obtain pops the last recycled tracker or creates one,
            /// and Recycle pushes it back.
            /// </summary>
            private static List<VerticalVelocityTracker> _cache = new List<VerticalVelocityTracker>();
            private static int NUM_PAST = 10;
            private static int LONGEST_PAST_TIME = 200;
            private static int BASE_AVAIL_POINTERS = 10;
            
            private int _lastTouch;
            private Past[][] _past = new Past[BASE_AVAIL_POINTERS][]; //mPast
            private float[] _values = new float[BASE_AVAIL_POINTERS];

			public VerticalVelocityTracker()
			{
                for (int i = 0; i < BASE_AVAIL_POINTERS; i++)
				{
                    _past[i] = new Past[NUM_PAST];
                }
				Clear();
			}

			public static VerticalVelocityTracker Obtain()
			{
				int cacheCount = _cache.Count;
				if (cacheCount > 0)
				{
                    VerticalVelocityTracker instance = _cache[cacheCount - 1];
                    _cache.RemoveAt(cacheCount - 1);
					return instance;
				}
				return new VerticalVelocityTracker();
			}

			public void Recycle()
			{
				_cache.Add(this);//push
			}

			public void Clear()
			{
                foreach (Past[] p1 in _past)
                {
                    foreach (Past p2 in p1)
                    {
                        p2.Clear();
                    }
                }
			}

			/// <summary>
			/// Writes each historical sample, then the current one, into consecutive ring slots.
			/// Each slot is cleared for every pointer first, so a pointer absent from the event
			/// leaves an empty sample there.
			/// </summary>
			public void AddMovement(MotionEvent ev)
			{
				int historySize = ev.HistorySize;
                int pointerCount = ev.PointerCount;
                int lastTouch = (_lastTouch + 1) % NUM_PAST;
				//take part of the touch history that is older then time of this event (current one)
				for (int h = 0; h < historySize; h++)
				{
                    foreach (Past[] p in _past)
                    {
                        p[lastTouch].Clear();
                    }
                    
                    for (int p = 0; p < pointerCount; p++)
					{
						int id = ev.GetPointerId(p);
                        if (id < BASE_AVAIL_POINTERS)
                        {
                            _past[id][lastTouch].Y = ev.GetHistoricalY(p, h);
                            _past[id][lastTouch].Time = ev.GetHistoricalEventTime(h);
                        }
					}
                    lastTouch = (lastTouch + 1) % NUM_PAST;
				}

				//current event
                foreach (Past[] p in _past)
                {
                    p[lastTouch].Clear();
                }
                
				long time = ev.EventTime;
                
				for (int p = 0; p < pointerCount; p++)
				{
					int id = ev.GetPointerId(p);
                    if (id < BASE_AVAIL_POINTERS)
                    {
						_past[id][lastTouch].Y = ev.GetY(p);
                        _past[id][lastTouch].Time = time;
                    }
				}
				_lastTouch = lastTouch;
			}

			public void ComputeCurrentVelocity(int units)
			{
				ComputeCurrentVelocity(units, float.MaxValue);
			}

			/// <summary>
			/// For each pointer, walks back from the newest sample while samples lie within 200 ms
			/// of it. It then averages the speeds from that oldest sample to each later one,
			/// halving the running value at each step so later samples weigh more; with more than
			/// two later samples, the newest is left out. Example: samples at 0, 10 and 20 ms with
			/// y 100, 90 and 70 and units 1000 give -1000 and -1500, averaged to -1250. The result
			/// is clamped to plus or minus maxVelocity.
			/// </summary>
			public void ComputeCurrentVelocity(int units, float maxVelocity)
			{
				for (int p = 0; p < BASE_AVAIL_POINTERS; p++)
				{
                    Past[] pastTimes = _past[p];
					int lastTouch = _lastTouch;
					int old = lastTouch;
					if (pastTimes[lastTouch].Time != long.MinValue)
					{
						float cutOffTime = pastTimes[lastTouch].Time - LONGEST_PAST_TIME;
                        int i = (NUM_PAST + old - 1) % NUM_PAST;
                        while (pastTimes[i].Time >= cutOffTime && i != lastTouch)
                        {
                            old = i;
							i = (NUM_PAST + old - 1) % NUM_PAST;
						}
					}
					float oldY = pastTimes[old].Y;
					long oldTime = pastTimes[old].Time;
					float y=0;
					int N = (lastTouch - old + NUM_PAST) % NUM_PAST + 1;
					if(N > 3) N--;
					for (int i = 1; i < N; i++)
					{
						int index = (old + i) % NUM_PAST;
						int timeDiff = (int)(pastTimes[index].Time - oldTime);
						// Samples sharing a timestamp are skipped, since dividing by a zero time
						// difference would give an infinite speed.
						if (timeDiff == 0)
							continue;
						float currentSpeed = (pastTimes[index].Y - oldY) / timeDiff * units;	// pixels/frame.
						y = y == 0 ? currentSpeed : (y + currentSpeed) * .5f;
					}

					_values[p] = y < 0 ? Math.Max(y, -maxVelocity) : Math.Min(y, maxVelocity);
				}
			}

			public float GetYVelocity()
			{
				return _values[0];
			}

			/// <summary>
			/// Pointer ids of ten or more have no samples and report 0.
			/// </summary>
			public float GetYVelocity(int id)
			{
				if (id < BASE_AVAIL_POINTERS)
				{
					return _values[id];
				}
				return 0;
			}
		}
		#endregion //ScrollCache

		#region GeneralFields
        /// <summary>
        /// The part of a pull past a list end that is not shown on screen; StartTouch, EndTouch and
        /// Draw feed it back into Dynamics as the distance to spring back.
        /// </summary>
        private int _overshootOffset = 0;

		private TouchState _touchState;
		private int _touchStartX = 0;
		private int _touchStartY = 0;

		/// <summary>
		/// Gesture base: the first row's top when a touch, pointer change or fling step began.
		/// ScrollList adds the travelled distance to it to get _listTop.
		/// </summary>
		private int _listTopStart;
		/// <summary>
		/// Target top for the rows, as if no row had been added or removed since the base was
		/// taken.
		/// </summary>
		private int _listTop = 0;
        /// <summary>
        /// Correction for rows added above or removed from the top since the base was taken: plus
        /// the pitch of each removed row, minus the pitch of each added one. _listTop plus this
        /// value is where the first row goes.
        /// </summary>
        private int _listTopOffset = 0;

		/// <summary>
		/// Positions of the first and last on-screen rows; last is first minus 1 when there are
		/// none. In endless mode they may lie outside the data range and are folded with
		/// GetPosition.
		/// </summary>
		private int _firstItemPosition = 0;
        private int _lastItemPosition = 0;

		private VerticalVelocityTracker _velocityTracker = null;
		private float _maximumVelocity = 0;

        private Dynamics _dynamics = null;

		private bool _clipToPadding;
		private RectF _clipTempRect;
		private Path _clipRoundRectPath;
		private float _cornerRadius;
		private int _oldClippingTop = 0;
		/// <summary>
		/// Set by OnSizeChanged so the next LayoutRows adopts GetTop's clamped top as _listTop and
		/// ignores overshoot.
		/// </summary>
		private bool _fixPositionAfterResize;
		#endregion //GeneralFields

		#region OnLongPress
		private Action _longPressAction;
		#endregion //OnLongPress

		#region ScrollCache

		private bool _cachingStarted;

		private bool _scrollingCacheEnabled;
		private Action _clearScrollingCache;

		/// <summary>
		/// Scroll-bar state and fade runnable, created in Initialize.
		/// </summary>
		private ScrollBar _scrollCache;

		/// <summary>
		/// Turns child drawing caches on once per scroll, and only when the scrolling cache is
		/// enabled.
		/// </summary>
		private void CreateScrollingCache()
		{
			if(_scrollingCacheEnabled && !_cachingStarted)
			{
				ChildrenDrawnWithCacheEnabled = true;
				SetChildrenDrawingCacheEnabled(true);
				_cachingStarted = true;
			}
		}

		/// <summary>
		/// The action is created once and posted rather than run, and it checks for disposal again
		/// when it runs. Children keep their caches when PersistentDrawingCache includes
		/// ScrollingCache.
		/// </summary>
		private void ClearScrollingCache()
		{
			if(_clearScrollingCache == null)
			{
				_clearScrollingCache = () =>
				{
					if(_cachingStarted && !IsDisposed)
					{
						_cachingStarted = false;
						ChildrenDrawnWithCacheEnabled = false;
						if((PersistentDrawingCache & Android.Views.PersistentDrawingCache.ScrollingCache) == 0)
						{
							SetChildrenDrawingCacheEnabled(false);
						}
						if(!AlwaysDrawnWithCacheEnabled)
						{
							Invalidate();
						}
					}
				};
			}
			if(!IsDisposed)
			{
				Post(_clearScrollingCache);
			}
		}

		#endregion //ScrollCache
		#region LineSeparators

		private int _separatorColorTop;
		private int _separatorColorBottom;
		private int _separatorHeight;

		#endregion //LineSeparators
		#region EndlessScroll
        
		private bool _endless;
		/// <summary>
		/// Position waiting for the view to get a height; OnSizeChanged applies it and ScrollList
		/// discards it.
		/// </summary>
		internal int _delayedEnsureVisiblePosition;
		
        /// <summary>
        /// Setting this rebuilds the rows from the current first row's top, so at least one row
        /// must already be on screen. Turning endless off folds the first position into the data
        /// range and moves the start back if the rows up to the end leave space. With a 400 band,
        /// five rows of 100 and the first folded to 3, rows 3 and 4 leave 200, so the start moves
        /// back to row 1 and the rows fill the band. Negative leftover space becomes the start top,
        /// so the last row ends at the bottom.
        /// </summary>
        protected bool Endless
        {
			get
			{
				return _endless;
			}
			set
			{
				_endless = value;
				//scrolling to top
				_listTopStart = _onScreenViews[0].Top;
				_listTop = _listTopStart;
				_listTopOffset = 0;
				
				ClearOnScreenViews(null);
				int count = RowCount;

				//if setting to non-endless, check if all items will be on screen
				if(!_endless)
				{
					_firstItemPosition = GetPosition(_firstItemPosition, count);

					int viewsHeight = ClippingListBottom - ClippingListTop;
					count = count - 1;
					_lastItemPosition = _firstItemPosition - 1;
					while(viewsHeight > 0 && _lastItemPosition < count)
					{
						_lastItemPosition++;
						int height = GetRowHeight(_lastItemPosition);
						viewsHeight -= height;
					}

                    if (_lastItemPosition == count)
                    {
						for(; _firstItemPosition > 0 && viewsHeight > 0; viewsHeight -= GetRowHeight(_firstItemPosition)){
							_firstItemPosition--;
						}
                    }

                    _listTopStart = viewsHeight < 0 ? viewsHeight : 0 ;
                    _listTop = _listTopStart;
				}

				_lastItemPosition = _firstItemPosition - 1;
				FillListDown(_listTopStart, 0);
				PositionItems(_listTop);
				LayoutRows();
			}
        }
		#endregion //EndlessScroll
		#region Separators
        /// <summary>
        /// Created on the first separator draw in DispatchDraw and released in Dispose.
        /// </summary>
        private Paint _separatorPaint;

        #endregion
    }
}
