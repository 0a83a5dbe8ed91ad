/*
 * Implements a swipeable list row: a RowContentView child renders the template and data, while
 * this view handles touches to press button cells, report cell and row clicks, and slide the row
 * left to reveal action buttons. OnInterceptTouchEvent takes Down, and OnTouchEvent handles Move,
 * Up and Cancel; they share _touchedCell, Tracking, Dragging, Slided, the velocity tracker and the
 * last X. Sliding scrolls this whole view so a ButtonsView laid out past the right edge comes into
 * sight; Up hands the remaining motion to a Scroller, and ComputeScroll advances it and drops the
 * buttons once the row is closed. With more than three buttons, the left slot opens a dropdown of
 * the extras.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Java.Interop;
using System;
using System.ComponentModel;
using System.Drawing;
using Java.Lang.Reflect;
using Color = Android.Graphics.Color;
using PointF = System.Drawing.PointF;

namespace Renvaren.UI.MonoDroid.UltimateList
{
    /// <summary>
    /// Cell click arguments extended with the value the touched cell reports for the exact touch
    /// point.
    /// </summary>
    public class CellClickEventArgsEx : CellClickEventArgs
    {
        public object CellData { get; set; }
    }
    
    public class TemplateRowView : RowView
	{		
		public TemplateRowView (Context context) : base (context)
		{
            // ViewGroups skip their own drawing by default; this is needed for Draw to paint the
            // border.
            this.SetWillNotDraw(false);
			// MoreButton is static, so every new row rewrites the same shared title.
			MoreButton.Title = Platform.GetLocalizedString ("Buttons.More");
            ViewConfiguration configuration = ViewConfiguration.Get(context);
            _touchSlop = configuration.ScaledTouchSlop;
            // The touch slop sets how far a finger must move before a swipe counts; the scroller
            // animates the slide after release.
            _scroller = new Scroller(context, new DecelerateInterpolator(2.5f));		
			this._contentView = new RowContentView (context);
			this._contentView.DataPropertyChanged += new EventHandler (OnDataPropertyChanged);
			// The content view fills the row (-1 means match parent) and is added without
			// requesting a new layout pass.
			this.AddViewInLayout (this._contentView, -1, new ViewGroup.LayoutParams (-1, -1));
		}

		protected TemplateRowView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{	
		}

		/// <summary>
		/// Tears down the buttons, the More dropdown, the tracker and the scroller before the
		/// content view, whose handler is detached first so it no longer calls back into this row.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (disposing) {
                this._touchedCell = null;
                this.RemoveButtons();
                this.RemoveMoreButtons();
                this.RecycleVelocityTracker();
                if (this._scroller != null) {
                    this._scroller.Dispose();
                    this._scroller = null;
                }
				if (this._contentView != null) {
					this._contentView.DataPropertyChanged -= new EventHandler (OnDataPropertyChanged);
					this.RemoveViewInLayout (this._contentView);
					this._contentView.Dispose ();
					this._contentView = null;
				}				
			}
			base.Dispose (disposing);
		}

		public static TemplateRowView Create (Context context)
		{
			return new TemplateRowView (context);
		}

        public ScrollOrientation ScrollOrientation { get; set; }

		/// <summary>
		/// Reading gives null without a content view.
		/// </summary>
		public RowTemplate Template {
			get { return this._contentView != null ? this._contentView.Template : null; }
			set {
                // Rows are reused for other items, so a new template snaps the row closed, stops
                // any running slide animation and drops the revealed buttons and touched cell.
                this.Slided = false;
                if (this._scroller != null)
                    this._scroller.ForceFinished(true);
                this.ScrollTo(0, 0);
                this.RemoveButtons();
                if (this._touchedCell != null) {
                    this._touchedCell = null;
                }
				if (this._contentView != null)
					this._contentView.Template = value;
				if (value != null)
					this.SetBackgroundColor (value.BackgroundColor);
			}
		}

		public IList<ListViewCell> DynamicCellStyles {
			get { return this._contentView != null ? this._contentView.DynamicCellStyles : null; }
			set {
				if (this._contentView != null)
					this._contentView.DynamicCellStyles =  value;
			}
		}

		public DataSourceItem Data {
			get { return this._contentView != null ? this._contentView.Data : null; }
			set {
				if (this._contentView != null)
					this._contentView.Data = value;
			}
		}

		public RowBorder Border { get; set; }

		public bool Tracking { get; private set; }
		public bool Dragging { get; private set; }

		public event EventHandler RowClick;
		public event EventHandler<ListButtonEventArgs> ButtonClick;
		public event EventHandler<CellClickEventArgs> CellClick;
        public event EventHandler<TemplateRowView.SlideStartingEventArgs> SlideStarting;
		public event EventHandler DataPropertyChanged;

		protected RowContentView ContentView
		{
			get { return _contentView; }
		}

        public bool Slided { get; private set; }

        private bool HasButtons
        {
            get { return this.Template != null && this.Template.HasButtons; }
        }

		public override void SetBackgroundColor (Color color)
		{
			base.SetBackgroundColor (color);
			if (this._contentView != null) {
				this._contentView.SetBackgroundColor (color);
			}
		}

		/// <summary>
		/// Also invalidates the content view, because repainting only this group would leave the
		/// child's cached drawing stale.
		/// </summary>
		public override void Invalidate ()
		{
			base.Invalidate ();
			if (this._contentView != null)
				this._contentView.Invalidate ();
		}

        /// <summary>
        /// A detached row is reset to closed with no buttons or dropdown, so it reappears unslid.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            this.Slided = false;
            this.ScrollTo(0, 0);
            this.RemoveButtons();
            this.RemoveMoreButtons();
        }

		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
            if (this._contentView != null) {
                this._contentView.Measure (widthMeasureSpec, heightMeasureSpec);
            }
            // Buttons may be narrower than the row, so they are measured with the row width as an
            // upper limit.
            if (this._buttons != null) {
                int w = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpecMode.AtMost);
                this._buttons.Measure(w, heightMeasureSpec);
            }
			base.OnMeasure (widthMeasureSpec, heightMeasureSpec);
		}

		protected override void OnLayout (bool changed, int l, int t, int r, int b)
		{		
			if (this._contentView != null) {
				// Example: a 320 by 44 row with a template in vertical orientation lays the
				// content out at 0,0 to 319,43.
				var bounds = new Rectangle (0, 0, r - l, b - t);
				if (this._contentView.Template != null) {
					// Shrinking the content by one pixel leaves a strip along the bottom, and the
					// right in vertical orientation, that the content does not cover.
					bounds.Height -= 1;
					if (this.ScrollOrientation == ScrollOrientation.Vertical)
						bounds.Width -= 1;
				}
				this._contentView.Layout (bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                if (this._buttons != null) {
                    this.LayoutButtons();
                }
			}
		}
        
        public override void Draw(Canvas canvas)
        {
            // The border is drawn after the children so it appears on top of the content; its
            // thickness is 1 pixel.
            base.Draw(canvas);
            if (this._contentView != null && this._contentView.Template != null) {
                this.DrawBorder (canvas, this.Border, this._contentView.Template.BorderColor, 1f);
            }
        }

		public override bool OnInterceptTouchEvent (MotionEvent ev)
		{		
			// Only Down is examined here; later events reach OnTouchEvent once this returns true.
			if ((ev.Action & MotionEventActions.Mask) == MotionEventActions.Down) {
                var pt = new PointF(ev.GetX(), ev.GetY());
                this._touchedCell = this.GetCellAtPos(pt, out this._touchedCellFrame);
				var button = this._touchedCell as ButtonCell;
				if (button != null) {							
					button.Pressed = true;
                    if (this._contentView != null)
						this._contentView.PostInvalidate ();
				}
                // Pressing a button cell starts tracking, and the parent is told not to intercept
                // so a list scroll cannot take over the press.
                this.Tracking = button != null;
                if (this.Tracking) {
                    var parent = this.Parent;
                    if (parent != null)
                        parent.RequestDisallowInterceptTouchEvent(true);
                }
                // Velocity tracking and the start X are only needed when the template can reveal
                // buttons.
                if (this.HasButtons) {
                    if (this._velocityTracker == null)
                        this._velocityTracker = VelocityTracker.Obtain();
                    this._velocityTracker.AddMovement(ev);
                    this._lastDownOrMoveX = ev.GetX();
                }
			}
			// Returning true takes the gesture away from child views; otherwise children still see
			// it.
			return this.Tracking || this.Dragging;
		}

		public override bool OnTouchEvent (MotionEvent ev)
        {
            // Down always returns true so this row keeps receiving the rest of the gesture.
            var action = ev.Action & MotionEventActions.Mask;
            switch (action) {
                case MotionEventActions.Down:
                return true;
                case MotionEventActions.Move: {
                    var button = this._touchedCell as ButtonCell;
                    // With buttons, every Move is consumed here; without them, only a pressed
                    // button cell is updated.
                    if (this.HasButtons) {
                        if (this._velocityTracker == null)
                            this._velocityTracker = VelocityTracker.Obtain();
                        this._velocityTracker.AddMovement(ev);
                        var x = ev.GetX();
                        var movement = x - this._lastDownOrMoveX;
                        if (this.Dragging) {
                            // Clamps so the row never scrolls right of its rest position: with
                            // ScrollX 30 and a movement of +50, movement becomes 30 and
                            // ScrollBy(-30) lands on 0.
                            if (this.ScrollX - movement < 0) { // block more left than might be (scrolled)
                                movement = this.ScrollX;
                            }
                            this.ScrollBy((int)-movement, 0); 
                            this._lastDownOrMoveX = x;
                        }
                        else if (this.Slided || (movement < 0)) {
                            // A new drag is only considered when the row is already open or the
                            // finger moves left, and only after it has moved past the touch slop
                            // since the last recorded X.
                            var movementMade = Math.Abs(movement) > this._touchSlop;
                            if (movementMade) {
                                // With no SlideStarting subscriber, dragging never starts.
                                var eventhandler = this.SlideStarting;
                                if (eventhandler != null) {
                                    this._velocityTracker.ComputeCurrentVelocity(1000);
                                    var xvelocity = this._velocityTracker.XVelocity; // left swipe is negative
                                    // Velocity is in pixels per second; the swipe must be more
                                    // horizontal than vertical, and leftward unless the row is
                                    // already open.
                                    var hasValidDraggingDirection = Math.Abs(xvelocity) > Math.Abs(this._velocityTracker.YVelocity) &&
                                        (this.Slided || (xvelocity < 0));
                                    // In vertical orientation the swipe must start in the right
                                    // half of the row, so a 320-wide row needs x of at least 160.
                                    if (hasValidDraggingDirection && (this.ScrollOrientation == ScrollOrientation.Vertical)) {
                                        hasValidDraggingDirection = x >= (this.Width / 2f); // try to scroll only in touched rows part
                                    }
                                    // A subscriber can veto the drag by setting Cancel.
                                    if (hasValidDraggingDirection) {
                                        var e = new TemplateRowView.SlideStartingEventArgs { Dragging = hasValidDraggingDirection };
                                        eventhandler(this, e);
                                        hasValidDraggingDirection = !e.Cancel;
                                    }

                                    if (hasValidDraggingDirection) {
                                        // The buttons view is created once per reveal and inserted
                                        // at index 0, behind the content.
                                        if (this._buttons == null) {
                                            this._buttons = new ButtonsView(this.Context);
                                            this._buttons.ButtonClicked += new EventHandler<ButtonsView.ButtonClickedEventArgs>(this.OnButtonClicked);
                                            this.AddView (this._buttons, 0);
                                            var buttons = this.Template.Buttons;
                                            // Slots fill from the right: buttons[0] takes the
                                            // right slot, buttons[1] the middle and buttons[2] the
                                            // left. With more than three buttons, the left slot
                                            // becomes the More button, from the template or the
                                            // shared default.
                                            switch (buttons.Length) {
                                                case 1:
                                                this._buttons.SetButtons(null, null, buttons[0]);
                                                break;
                                                case 2:
                                                this._buttons.SetButtons(null, buttons[1], buttons[0]);
                                                break;
                                                case 3:
                                                this._buttons.SetButtons(buttons[2], buttons[1], buttons[0]);
                                                break;
                                                default:
                                                if (buttons.Length > 3)
                                                    this._buttons.SetButtons(this.Template.MoreButton ?? TemplateRowView.MoreButton, buttons[1], buttons[0]);
                                                break;
                                            }
                                            this.LayoutButtons();
                                        }
                                        // Once a drag starts, any pressed cell is released so no
                                        // click fires at Up.
                                        if (this._touchedCell != null) {
                                            if (button != null) {
                                                button.Pressed = false;
                                                if (this._contentView != null)
                                                    this._contentView.PostInvalidate();
                                            }
                                            this._touchedCell = null;
                                        }
                                        var parent = this.Parent;
                                        if (parent != null)
                                            parent.RequestDisallowInterceptTouchEvent(true);
                                    }
                                    // If the direction was rejected, the last X still moves here,
                                    // so the next Move is measured from this point.
                                    this.Dragging = hasValidDraggingDirection;
                                    this._lastDownOrMoveX = x;
                                }
                            }
                        }                        
                        return true;
                    }
                    else if (button != null) {
                        var pt = new PointF(ev.GetX(), ev.GetY());
                        var old = button.Pressed;
                        var state = this._touchedCellFrame.Contains(pt);
                        if (old != state) {
                            button.Pressed = state;
                            if (this._contentView != null)
                                this._contentView.PostInvalidate();
                        }
                        return true;
                    }
                    break;
                } case MotionEventActions.Up: {
                    var pt = new PointF(ev.GetX(), ev.GetY());
                    var dragging = this.Dragging;
                    if (this._touchedCell != null) {
                        var button = this._touchedCell as ButtonCell;
                        if (button != null) {
                            button.Pressed = false;
                            if (this._contentView != null)
                                this._contentView.PostInvalidate();
                            // A button cell fires ButtonClick only when released inside its frame;
                            // Row is -1 because the row does not know its own index.
                            if (this._touchedCellFrame.Contains(pt)) {
                                var handler = this.ButtonClick;
                                if (handler != null) {
                                    var e = new ListButtonEventArgs { Name = button.Name, Row = -1 };
                                    handler(this, e);
                                }
                            }
                            // A button cell never also produces a cell or row click, whether or
                            // not it fired.
                            dragging = true;
                        }
                        if (!dragging) {
                            var ccb = this.CellClick;
                            if (ccb != null && this.Template != null) {
                                var e = new CellClickEventArgsEx {
                                    Cell = this.Template.Cells.IndexOf(this._touchedCell),
                                    Row = -1,
                                    Binding = this._touchedCell.CellSource.Data,
                                    Data = this.Data != null ? this.Data.Data : null,
                                    CellData = this._touchedCell.GetCellClickData(pt, this._touchedCellFrame, this.Data)
                                };
                                ccb(this, e);
                                // The handler can set CancelRowSelect to suppress the following
                                // RowClick.
                                dragging = e.CancelRowSelect;
                            }
                        }                        
                    }
                    // With buttons revealed, a tap closes the row instead of clicking it; RowClick
                    // also requires the release point to be inside the row.
                    if (!dragging) {
                        if (this._buttons == null) {
                            var handler = this.RowClick;                            
                            var bounds = new RectangleF(0, 0, this.Width, this.Height);
                            if (handler != null && bounds.Contains(pt))
                                handler(this, EventArgs.Empty);
                        }
                        else {
                            this.Unslide();
                        }
                    }
                    this._touchedCell = null;
                    this.Tracking = false;
                    if (this.Dragging && (this._buttons != null) && (this._buttons.Count > 0)) {
                        // Without a tracker the velocity defaults to -1, which opens the row.
                        float velocity = -1;
                        if (this._velocityTracker != null) {
                            this._velocityTracker.ComputeCurrentVelocity(1000);
                            velocity = this._velocityTracker.XVelocity;
                        }
                        var smoothScrollAmountAtStart = 0;
                        var currentX = this.ScrollX;
                        var buttonsWidth = this._buttons.ButtonsWidth;                        
                        // A leftward fling opens the row to the full button width, anything else
                        // closes it; Slided is set at once, before the animation runs.
                        if (velocity < 0) { // slide left                            
                            smoothScrollAmountAtStart = buttonsWidth - currentX;
                            this.Slided = true;
                        }
                        else { // slide right
                            smoothScrollAmountAtStart = -currentX;
                            this.Slided = false;
                        }
                        // Duration scales with the distance left, capped at SlideDuraton: opening
                        // with 160-wide buttons from ScrollX 100 moves 60 pixels in 300 * 60 / 160
                        // = 112 ms with integer division.
                        var duration = Math.Min(TemplateRowView.SlideDuraton, TemplateRowView.SlideDuraton * Math.Abs(smoothScrollAmountAtStart) / buttonsWidth);
                        this._scroller.StartScroll (currentX, 0, smoothScrollAmountAtStart, 0, duration);
						this.PostInvalidate ();
                        this.Dragging = false;
                    }
                    this.RecycleVelocityTracker();
                    return true;
                } case MotionEventActions.Cancel: {
                    var button = this._touchedCell as ButtonCell;
                    if (button != null) {
                        button.Pressed = false;
                        this.PostInvalidate();
                    }
                    this._touchedCell = null;                    
                    this.Tracking = false;
                    if (this.Dragging) {
                        this.Unslide();                                                                        
                    }
                    this.Dragging = false;
                    this.RecycleVelocityTracker();
                    return true;
                }
            }
			return base.OnTouchEvent (ev);
		}

        /// <summary>
        /// Called while drawing; each step scrolls to the scroller's current X and requests another
        /// frame until the animation ends.
        /// </summary>
        public override void ComputeScroll()
        {
            if (!this._scroller.IsFinished) {
                this._scroller.ComputeScrollOffset();
                this.ScrollBy(this._scroller.CurrX - this.ScrollX, 0);
                // The buttons are removed only after a closing animation finishes, so they stay
                // visible while the row slides shut.
                if (this._scroller.IsFinished) {
                    if (!this.Slided) {
                        this.RemoveButtons(); // remove buttons only after all buttons are shown
                    }                    
                }
                else {
                    this.PostInvalidate();
                }
            } 
        }
        
        /// <summary>
        /// Buttons are relaid out on every scroll so they keep covering exactly the revealed area.
        /// </summary>
        protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
        {
            base.OnScrollChanged(l, t, oldl, oldt);
            if (this._buttons != null) {
                this.LayoutButtons();
            }
        }

        /// <summary>
        /// When a child stops this row from intercepting, the swipe cannot happen, so the velocity
        /// data is discarded.
        /// </summary>
        public override void RequestDisallowInterceptTouchEvent(bool disallowIntercept)
        {
            if (disallowIntercept)
                this.RecycleVelocityTracker();
            base.RequestDisallowInterceptTouchEvent(disallowIntercept);
        }

		public override Java.Lang.ICharSequence ContentDescriptionFormatted
		{ 
			get 
			{ 
				// The accessibility text joins the text of every TextCell, each preceded by a
				// space: cells "A" and "B" give " A B". Without a template or data, the base
				// description is used.
				if (this.Template != null && this.Data != null) {
					var content = String.Empty;
					foreach (Cell cell in this.Template.Cells) {
						var textCell = cell as TextCell;
						if (textCell != null) {
							content += " " + textCell.GetText(this.Data, textCell.Style);
						}
					}
					return new Java.Lang.String(content); 
				}
				return base.ContentDescriptionFormatted;
			}
			set { 
				base.ContentDescriptionFormatted = value;
			}
		}

        /// <summary>
        /// A shared default for the left slot when more than three buttons exist; its title is set
        /// by the constructor.
        /// </summary>
        private static RowButton MoreButton = new RowButton {Name = "More", Title = null, TitleColor = (int)Color.White, FontSize = Platform.Scale(14f), BackgroundColor = (int)Color.LightGray };

        /// <summary>
        /// Longest slide animation in milliseconds; shorter distances scale down from it.
        /// </summary>
        private static int SlideDuraton = 300;

        /// <summary>
        /// Maps a slot click back to the template button. The enum values Right 0, Middle 1 and
        /// Left 2 match the slot order set in OnTouchEvent, so casting the slot gives the button
        /// index. Nothing happens, not even closing the row, without a ButtonClick subscriber.
        /// </summary>
        private void OnButtonClicked(object sender, ButtonsView.ButtonClickedEventArgs e)
        {
            var handler = this.ButtonClick;
            if (handler != null) {
                var buttons = this.Template.Buttons;
                var numberOfButtons = buttons.Length;
                string pressedButton = null;
                if (numberOfButtons == 1) {
                    pressedButton = buttons[0].Name;
                }
                else if (numberOfButtons <= 3) {
                    pressedButton = buttons[(int)e.PressedButton].Name;
                }
                else if (numberOfButtons > 3) {
                    // With more than three buttons, the left slot shows the More dropdown instead
                    // of firing a click.
                    if (e.PressedButton == ButtonsView.ButtonClickedEventArgs.Button.Left) {
                        if (this._moreButtonsList == null) {
                            this._moreButtonsList = new UltimateList(this.Context);
                            this._moreButtonsList.RowClick += new EventHandler (this.OnMoreButtonsListRowClick);
                            var width = Platform.Scale(300);
                            var rowHeight = Platform.Scale(44);
                            var padding = Platform.Scale(5);
                            // The list has a normal and a selected template sharing one text cell;
                            // only the selected one changes the text color.
                            this._moreButtonsList.AddTemplatePrescaled ("Normal", -1, width, rowHeight, (int) Design.AppColors.ListBackground);
                            this._moreButtonsList.AddCellPrescaled (0, ListCellKind.Text, null, false, null, new [] { padding, 0, width - 2 * padding, rowHeight }, ListCellAnchor.NoSnap, new ListCellStyle { ForeColor = (int) Design.AppColors.ListForeground, FontSize = Platform.Scale(16), VerticalAlignment = ContentAlignment.MiddleLeft });
                            this._moreButtonsList.AddTemplatePrescaled ("Selected", 0, width, rowHeight, (int) Design.AppColors.ListSelBackground);
                            this._moreButtonsList.RowTemplates [1].Cells [0].Style.ForeColor = (int) Design.AppColors.ListSelForeground;
                            this._moreButtonsList.TemplateIndex = 0;
                            this._moreButtonsList.SelectedTemplateIndex = 1;
                        } else if (this._moreButtonsList.Parent is ViewGroup)
                            ((ViewGroup)this._moreButtonsList.Parent).RemoveView (this._moreButtonsList);
				            // The dropdown lists every button except buttons[0], so list row i
				            // stands for buttons[i + 1].
				            var buttonsTitle = new string [buttons.Length - 1];
                        for (int i = 1; i < buttons.Length; ++i)
                            buttonsTitle [i - 1] = buttons [i].Title;
                        this._moreButtonsList.DataSource = buttonsTitle;
                        if (this._moreButtons == null) 
                        {
                            this._moreButtons = new PickerDropdown(this.Context, this._moreButtonsList);
                            this._moreButtons.DismissingEvent += new CancelEventHandler(this.OnMoreButtonsDismissingEvent);
                        }

                        // The method returns without closing the row, so the buttons stay open
                        // while the dropdown is shown; closing happens on dismissal or row pick.
                        this._moreButtons.Show (this._buttons);
                        return;
                    }
                    else {
                        pressedButton = buttons[(int)e.PressedButton].Name;
                    }
                }
                var eventArgs = new ListButtonEventArgs { Name = pressedButton, Row = -1 };
                handler (this, eventArgs);
                this.Unslide();                
            }
        }

        private void OnMoreButtonsDismissingEvent(object sender, CancelEventArgs e) {
            this.Unslide ();
        }

        /// <summary>
        /// Row pick from the More dropdown: the index is shifted by one because buttons[0] is not
        /// listed. A negative index fires nothing, but the row still closes and the dropdown is
        /// dismissed.
        /// </summary>
        private void OnMoreButtonsListRowClick(object sender, EventArgs e)
		{
			var row = this._moreButtonsList.SelectedIndex;
			if (row >= 0) {
                var handler = this.ButtonClick;
                if (handler != null) {                        
                    var eventArgs = new ListButtonEventArgs { Name = this.Template.Buttons[row + 1].Name, Row = -1 };                    
                    handler(this, eventArgs);
                }
            }
            this.Unslide();
            this._moreButtons.Dismiss();
		}

		private void OnDataPropertyChanged (object sender, EventArgs e)
		{
			var handler = this.DataPropertyChanged;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}

		/// <summary>
		/// Animates the row closed over 100 ms. Slided is cleared immediately, so ComputeScroll
		/// removes the buttons when the animation ends; an open row already at ScrollX 0 only has
		/// its flag cleared.
		/// </summary>
		public void Unslide ()
		{
            if (this.Slided) {
                var currentX = this.ScrollX;
                if (currentX != 0) {
					this._scroller.StartScroll (currentX, 0, -currentX, 0, 100);					                   
                    this.PostInvalidate();
                }
                this.Slided = false;
            }
		}
        
		public void ShowEditorView ()
		{
			if (this._contentView != null)
				this._contentView.ShowEditorView ();
		}

		public void RedrawContent ()
		{
			if (this._contentView != null)
				this._contentView.PostInvalidate ();
		}

		public Size ContentSize {
			get {
				if (this._contentView != null)
					return new Size (this._contentView.Width, this._contentView.Height);
				return Size.Empty;
			}
		}

		/// <summary>
		/// Searches cells from last to first, so the later cell wins where frames overlap; returns
		/// null with an empty frame when no cell contains the point.
		/// </summary>
		private Cell GetCellAtPos (PointF pos, out RectangleF cellFrame)
		{
			cellFrame = RectangleF.Empty;
			if (this._contentView != null && this._contentView.Template != null) {
				for (int i = this._contentView.Template.Cells.Count - 1; i >= 0; i--) {
					var cell = this._contentView.Template.Cells [i];					
					var frame = this._contentView.Template.GetCellFrame (cell, this._contentView.Width, this._contentView.Height);
					if (frame.Contains (pos)) {
						cellFrame = frame;
						return cell;
					}
				}
			}
			return null;
		}

        /// <summary>
        /// The buttons span from the row's right edge across the scrolled distance, growing until
        /// their measured width is reached and then sliding along. With width 320 and itemWidth
        /// 160: ScrollX 100 gives 320 to 420, and ScrollX 200 gives 360 to 520.
        /// </summary>
        private void LayoutButtons()
        {
            var itemWidth = this._buttons.MeasuredWidth;
            var width = this.Width;
            var scrollX = this.ScrollX; // movement of row
            var left = width + Math.Max(0, scrollX - itemWidth);
            var right = width + scrollX;
            this._buttons.Layout (left, 0, right, this._buttons.MeasuredHeight);
        }

        /// <summary>
        /// Detaches the click handler before disposing, so a disposed view cannot raise clicks into
        /// this row.
        /// </summary>
        private void RemoveButtons()
        {
            if (this._buttons != null) {
                this._buttons.ButtonClicked -= new EventHandler<ButtonsView.ButtonClickedEventArgs>(this.OnButtonClicked);
                this.RemoveView(this._buttons);
                this._buttons.Dispose();
                this._buttons = null;
            }
        }

        private void RemoveMoreButtons()
        {
            if (this._moreButtonsList != null) {
                this._moreButtonsList.RowClick -= new EventHandler(this.OnMoreButtonsListRowClick);
                this._moreButtonsList.Dispose();
                this._moreButtonsList = null;
            }
            if (this._moreButtons != null) {
                this._moreButtons.DismissingEvent -= new CancelEventHandler(this.OnMoreButtonsDismissingEvent);
                this._moreButtons.Dismiss();
                this._moreButtons.Dispose();
                this._moreButtons = null;
            }
        }

        /// <summary>
        /// The tracker goes back to the platform pool and must not be used afterwards, so the field
        /// is cleared.
        /// </summary>
        private void RecycleVelocityTracker()
        {
            if (this._velocityTracker != null) {
                this._velocityTracker.Recycle();
                this._velocityTracker = null;
            }
        }

        /// <summary>
        /// Renders the template; created in the constructor and null only after Dispose.
        /// </summary>
        private RowContentView _contentView;
        /// <summary>
        /// Exists only while buttons are revealed or animating; null means the row shows no
        /// buttons.
        /// </summary>
        private ButtonsView _buttons;
        private PickerDropdown _moreButtons;
        private UltimateList _moreButtonsList;
        /// <summary>
        /// Minimum finger movement in pixels before a swipe starts.
        /// </summary>
        private int _touchSlop;
        private Scroller _scroller;
        private VelocityTracker _velocityTracker;
        /// <summary>
        /// X of the last Down, or of the Move that last scrolled or evaluated a drag; Move measures
        /// movement from here.
        /// </summary>
        private float _lastDownOrMoveX;
        /// <summary>
        /// Cell under the Down touch and its frame in content coordinates; cleared when a drag
        /// starts or the gesture ends.
        /// </summary>
        private Cell _touchedCell;
        private RectangleF _touchedCellFrame;

		/// <summary>
		/// Holds up to three tappable slots, left, middle and right, that the row reveals when it
		/// slides open.
		/// </summary>
		internal class ButtonsView : ViewGroup
		{
            public event EventHandler<ButtonsView.ButtonClickedEventArgs> ButtonClicked;

            private int ButtonWidth { get; set; }

            public int ButtonsWidth
            {
                get {
                    // At least two slot widths, so a single button still gets the width of two:
                    // with ButtonWidth 80, one button gives 160 and three give 240.
                    return Math.Max(this._count, 2) * this.ButtonWidth;
                }
            }

            public int Count
            {
                get { return this._count; }
            }

            private TextView _left;
            private TextView _middle;
            private TextView _right;
            private int _count;
            
			public ButtonsView (Context context) : base (context)
			{
                this.ButtonWidth = Platform.Scale(80);
			}

			protected ButtonsView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
			{				
			}

			protected override void Dispose (bool disposing)
			{
				if (disposing) {
					this.RemoveButtons ();
				}
				base.Dispose (disposing);
			}

            private void RemoveButtons()
            {
                if (this._left != null) {
                    this._left.Click -= new EventHandler(this.OnButtonClick);
                    this.RemoveView(this._left);
                    this._left.Dispose();
                    this._left = null;
                }
                if (this._middle != null) {
                    this._middle.Click -= new EventHandler(this.OnButtonClick);
                    this.RemoveView(this._middle);
                    this._middle.Dispose();
                    this._middle = null;
                }
                if (this._right != null) {
                    this._right.Click -= new EventHandler(this.OnButtonClick);
                    this.RemoveView(this._right);
                    this._right.Dispose();
                    this._right = null;
                }
                this._count = 0;
            }

			/// <summary>
			/// Replaces all slots; null definitions leave their slot empty, and Count becomes the
			/// number created.
			/// </summary>
			public void SetButtons (RowButton left, RowButton middle, RowButton right)
			{
				this.RemoveButtons ();              
				this._left = this.CreateButton (left);
				if (this._left != null)
                    this._count++;
                this._middle = this.CreateButton(middle);
                if (this._middle != null)
                    this._count++;
                this._right = this.CreateButton(right);
                if (this._right != null)
                    this._count++;
			}

			private TextView CreateButton (RowButton buttonDef)
			{
				TextView button = null;
				if (buttonDef != null) {
                    button = new TextView(this.Context) { Gravity = GravityFlags.Center, Clickable = true };
					button.SetSingleLine (false);
					// Falls back from Title to Name to an empty string; the font size is used as
					// raw pixels.
					button.Text = buttonDef.Title ?? buttonDef.Name ?? String.Empty;
					button.SetTextColor (new Color (buttonDef.TitleColor));
					button.SetTextSize (Android.Util.ComplexUnitType.Px, buttonDef.FontSize);
					button.SetBackgroundColor (new Color (buttonDef.BackgroundColor));
					button.Click += new EventHandler (this.OnButtonClick);
					this.AddView (button);
				}
                return button;
			}

			protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
			{
				// Each slot is one ButtonWidth wide when there are several, or two when there is
				// one.
				var buttonWidth = (this._count > 1 ? 1 : 2) * this.ButtonWidth;
				var buttonWidthMeasureSpec = MeasureSpec.MakeMeasureSpec (buttonWidth, MeasureSpecMode.Exactly);
				var ourWidth = 0;
				if (this._left != null) {
					this._left.Measure (buttonWidthMeasureSpec, heightMeasureSpec);
					ourWidth += buttonWidth;
				}
				if (this._middle != null) {
					this._middle.Measure (buttonWidthMeasureSpec, heightMeasureSpec);
					ourWidth += buttonWidth;
				}
				if (this._right != null) {
					this._right.Measure (buttonWidthMeasureSpec, heightMeasureSpec);
                    ourWidth += buttonWidth;
				}

				var widthMode = MeasureSpec.GetMode (widthMeasureSpec);
				var maxWidth = MeasureSpec.GetSize (widthMeasureSpec);

				// The view shrinks to its buttons when the parent allows any size or offers more
				// than needed; otherwise the parent's width is kept.
				if (widthMode == MeasureSpecMode.Unspecified || (widthMode == MeasureSpecMode.AtMost && ourWidth < maxWidth)) {
					widthMeasureSpec = MeasureSpec.MakeMeasureSpec (ourWidth, widthMode);
				}
				base.OnMeasure (widthMeasureSpec, heightMeasureSpec);
			}

			/// <summary>
			/// When the available width is less than the full width, buttons overlap at a step of
			/// width divided by count: two 80-wide buttons in 100 pixels start at 0 and 50. The
			/// right slot is laid out last.
			/// </summary>
			protected override void OnLayout (bool changed, int l, int t, int r, int b)
			{
				int buttonWidth = this.ButtonWidth;
				int totalWidth = Math.Max (this._count, 2) * buttonWidth; // 3 buttons for 2 slots
				var width = r - l;
				var scrollStep = width < totalWidth && this._count > 0 ? width / this._count : buttonWidth;
				var left = 0;
				var height = b - t;
				if (this._count == 1)
					buttonWidth += buttonWidth; //if there is only one button use button as wide as 2 previous slots
                if (this._left != null) {
                    this._left.Layout(left, 0, left + buttonWidth, height);
                    left += scrollStep;
                }
                if (this._middle != null) {
                    this._middle.Layout(left, 0, left + buttonWidth, height);
                    left += scrollStep;
                }
                if (this._right != null) {
                    this._right.Layout(left, 0, left + buttonWidth, height);
                }
            }
            
            /// <summary>
            /// Only the three current slots raise ButtonClicked, each reported by its position.
            /// </summary>
            private void OnButtonClick(object sender, EventArgs e)
            {
                var handler = this.ButtonClicked;
                if (handler != null) {
                    if ((sender == this._left) || (sender == this._middle) || (sender == this._right)) {
                        handler(this, 
                                    new ButtonClickedEventArgs { PressedButton = sender == this._left ? ButtonClickedEventArgs.Button.Left : 
                                        sender == this._middle ? ButtonClickedEventArgs.Button.Middle : ButtonClickedEventArgs.Button.Right});
                    }
                }
            }
			
            public class ButtonClickedEventArgs : EventArgs {
                /// <summary>
                /// The order gives Right 0, Middle 1 and Left 2; OnButtonClicked casts these values
                /// to indexes into the template's buttons.
                /// </summary>
                public enum Button {
                    Right,
					Middle,                    
                    Left
                    
                };

                public Button PressedButton { get; set; }
            }
		}

		/// <summary>
		/// Raised before a swipe opens the row; a subscriber can set Cancel to stop it, and
		/// Dragging is set to true whenever it is raised.
		/// </summary>
		public class SlideStartingEventArgs : CancelEventArgs
		{
			public bool Dragging { get; set; }
		}
	}
}
