/*
 * Lets the user enter a time span with three scrolling pickers for days, hours and minutes, each
 * followed by a text label, plus an optional button that clears the value. The class is also the
 * data source for all three pickers: it tells them apart by reference to answer item counts and
 * texts, and Duration converts their selected indices to and from a TimeSpan. Assigning Duration
 * clears ValueIsDirty, and any later index change sets it again. Confirm keys, accessibility
 * clicks on a value and the clear button raise Done. The left and right pad keys move a keyboard
 * highlight across the controls, and OnDraw draws selector lines across the whole row.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Graphics;
using Android.Widget;
using Android.Graphics.Drawables;
using Android.Runtime;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
    public class DurationPicker : ViewGroup, IPickerDataSource
    {
        #region Members

        private Picker _daysPicker;
        private Picker _hoursPicker;
        private Picker _minutesPicker;

        private TextView _daysLabel;
        private TextView _hoursLabel;
        private TextView _minutesLabel;

        /// <summary>
        /// Created only the first time AllowNone becomes true. After that, AllowNone only switches
        /// its visibility.
        /// </summary>
        private ImageView _noneButton;
        private Paint _selectorPaint;

        /// <summary>
        /// Both widths are set by UpdateWidths and read by OnMeasure and OnLayout.
        /// </summary>
        private int _pickerWidth;
        private int _spaceWidth;

        private bool _allowNone;
        private Bitmap _noneImage;
        /// <summary>
        /// True while the last value assigned through Duration had zero ticks. OnNoneButtonClick
        /// uses it to decide whether clearing counts as a change.
        /// </summary>
        private bool _isNull;
        private Color _backgroundColor;
        /// <summary>
        /// The control that holds the keyboard highlight: one of the three pickers or the none
        /// button. Touch and key handlers dereference it, so it has to point at a live control.
        /// </summary>
        private View _selectedControl;

        #endregion

        #region Constructor, destructor


        public DurationPicker(Context context)
            : base(context)
        {
            // GetCount divides 60 by this value, so it must not be zero. A value that divides 60
            // evenly makes the minutes picker reach exactly 60.
            TimeIncrement = 1;
            _isNull = true;

            // This runs before any child exists, so the override only stores the color and sets
            // this view's own background.
            SetBackgroundColor(Design.AppColors.FormItemBackground);
            // A ViewGroup skips OnDraw by default; the selector lines drawn there need this.
            this.SetWillNotDraw(false);

            this._selectorPaint = new Paint();
            this._selectorPaint.StrokeWidth = 1;
            this._selectorPaint.Color = Design.AppColors.FormItemLink;

            this._daysPicker = new Picker(context);
            this._daysPicker.DataSource = this;
            // Only the hours and minutes pickers set Wrap; the days picker does not.
            this._daysPicker.TextAlignment = Paint.Align.Right;
            this._daysPicker.CanHandleKeyboardInput = true;
            this._daysPicker.HandleAllKeyEvents = false;
            this.HookPickerEventHandlers(this._daysPicker, true);
            this.AddView(this._daysPicker);

            this._hoursPicker = new Picker(context);
            this._hoursPicker.DataSource = this;
            this._hoursPicker.Wrap = true;
            this._hoursPicker.TextAlignment = Paint.Align.Right;
            this._hoursPicker.CanHandleKeyboardInput = true;
            this._hoursPicker.HandleAllKeyEvents = false;
            this.HookPickerEventHandlers(this._hoursPicker, true);
            this.AddView(this._hoursPicker);

            this._minutesPicker = new Picker(context);
            this._minutesPicker.DataSource = this;
            this._minutesPicker.Wrap = true;
            this._minutesPicker.TextAlignment = Paint.Align.Right;
            this._minutesPicker.CanHandleKeyboardInput = true;
            this._minutesPicker.HandleAllKeyEvents = false;
            this.HookPickerEventHandlers(this._minutesPicker, true);
            this.AddView(this._minutesPicker);

            // UpdateWidths reads the days picker's paint, so it must run after that picker is
            // created.
            this.UpdateWidths();

            this._daysLabel = new TextView(context);
            _daysLabel.Text = "days";
            this.SetupTextView(this._daysLabel);
            this.AddView(this._daysLabel);

            this._hoursLabel = new TextView(context);
            _hoursLabel.Text = "hours";
            this.SetupTextView(this._hoursLabel);
            this.AddView(this._hoursLabel);

            this._minutesLabel = new TextView(context);
            _minutesLabel.Text = "minutes";
            this.SetupTextView(this._minutesLabel);
            this.AddView(this._minutesLabel);

            // Runs after the labels exist, so they get their size too: labels are drawn at 12/16
            // of the picker size, for example 12 px when the pickers use 16 px.
            this.SetFont(null, Platform.Scale(16));
            _selectedControl = _daysPicker;
        }

        /// <summary>
        /// Used when the runtime wraps an existing Java object. It sets nothing, so every field
        /// keeps its default.
        /// </summary>
        protected DurationPicker(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Each child has its handlers removed, is taken out of the view and disposed, and then its
        /// field is nulled. A second call skips it, and the setters that null-check these fields
        /// become no-ops. The none image is only dropped, not disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _noneImage = null;
                if (this._daysPicker != null)
                {
                    this.HookPickerEventHandlers(this._daysPicker, false);
                    this.RemoveView(this._daysPicker);
                    this._daysPicker.Dispose();
                    this._daysPicker = null;
                }
                if (this._hoursPicker != null)
                {
                    this.HookPickerEventHandlers(this._hoursPicker, false);
                    this.RemoveView(this._hoursPicker);
                    this._hoursPicker.Dispose();
                    this._hoursPicker = null;
                }
                if (_minutesPicker != null)
                {
                    this.HookPickerEventHandlers(this._minutesPicker, false);
                    this.RemoveView(this._minutesPicker);
                    this._minutesPicker.Dispose();
                    this._minutesPicker = null;
                }
                if (_daysLabel != null)
                {
                    this.RemoveView(this._daysLabel);
                    _daysLabel.Dispose();
                    _daysLabel = null;
                }
                if (_hoursLabel != null)
                {
                    this.RemoveView(this._hoursLabel);
                    _hoursLabel.Dispose();
                    _hoursLabel = null;
                }
                if (_minutesLabel != null)
                {
                    this.RemoveView(this._minutesLabel);
                    _minutesLabel.Dispose();
                    _minutesLabel = null;
                }
                if (_noneButton != null)
                {
                    // A new delegate built for the same target and method compares equal to the
                    // one added, so this removes the subscription.
                    _noneButton.Click -= new EventHandler(OnNoneButtonClick);
                    this.RemoveView(this._noneButton);
                    _noneButton.Dispose();
                    _noneButton = null;
                }
                if (_selectorPaint != null)
                {
                    _selectorPaint.Dispose();
                    _selectorPaint = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Properties, events
        public event EventHandler Done;
        public int TimeIncrement { get; set; } // in minutes

        public TimeSpan Duration
        {
            // Worked example with TimeIncrement 15: days index 2, hours index 3 and minutes index
            // 3 give (2*24+3)*60 + 3*15 = 3105 minutes, which is 2 days 3 hours 45 minutes.
            get { return TimeSpan.FromMinutes((_daysPicker.SelectedIndex * 24 + _hoursPicker.SelectedIndex) * 60 + _minutesPicker.SelectedIndex * TimeIncrement); }
            set
            {
                // There are 31 day entries, 0 to 30, so longer spans are capped: 40 days 5 hours
                // becomes 30 days 5 hours. Minutes are rounded down to the step, so 37 minutes
                // with step 15 gives index 2 (30 minutes). Seconds are dropped.
                _daysPicker.SelectedIndex = Math.Min(value.Days, 30);
                _hoursPicker.SelectedIndex = value.Hours;
                _minutesPicker.SelectedIndex = value.Minutes / TimeIncrement;
                // Only an exact zero counts as null. A 30-second span shows all zeros but still
                // leaves _isNull false.
                _isNull = (value.Ticks == 0);
                // Assigned after the indices, so it overrides any dirty flag that index changes
                // may have set on the way.
                ValueIsDirty = false;
            }
        }

        public bool AllowNone
        {
            get
            {
                return _allowNone;
            }
            set
            {
                if (_allowNone != value)
                {
                    _allowNone = value;
                    // The button takes whatever image and stored background color are current at
                    // creation. Later image changes arrive through NoneButtonImage, and background
                    // changes through SetBackgroundColor.
                    if (_allowNone && _noneButton == null)
                    {
                        _noneButton = new ImageView(this.Context);
                        _noneButton.Clickable = true;
                        _noneButton.SetScaleType(ImageView.ScaleType.Center);
                        _noneButton.SetImageBitmap(this.NoneButtonImage);
                        _noneButton.Click += OnNoneButtonClick;
                        _noneButton.ContentDescription = Platform.GetLocalizedString("Cmd.None");
                        this.SetSelectedBackground(_noneButton, _backgroundColor);
                        this.AddView(this._noneButton);
                    }
                    // Gone takes the button out of OnMeasure and OnLayout. OnKeyDown only moves
                    // onto it when it is Visible.
                    if (_noneButton != null)
                        _noneButton.Visibility = _allowNone ? ViewStates.Visible : ViewStates.Gone;
                }
            }
        }

        public Bitmap NoneButtonImage
        {
            get
            {
                return _noneImage;
            }
            set
            {
                _noneImage = value;
                if (_noneButton != null)
                {
                    _noneButton.SetImageBitmap(_noneImage);
                }
            }
        }

        public bool ValueIsDirty { get; set; }

        #endregion

        #region Functions
        /// <summary>
        /// Counts: 31 days (0 to 30), 24 hours, and 60/TimeIncrement minute steps. For example,
        /// step 5 gives 12 entries and step 7 gives 8 entries covering 0 to 49. A view that is none
        /// of the three pickers gets 0.
        /// </summary>
        int IPickerDataSource.GetCount(View picker)
        {
            if (picker == this._daysPicker)
            {
                return 31;
            }
            if (picker == this._hoursPicker)
            {
                return 24;
            }
            if (picker == this._minutesPicker)
            {
                return 60 / TimeIncrement;
            }
            return 0;
        }

        string IPickerDataSource.GetText(View picker, int index)
        {
            // Only day indices are range-checked. For those, null is returned outside 0 to 30.
            if (picker == _daysPicker && (index < 0 || index > 30))
                return null;
            // Minute indices are scaled back to minutes: index 3 with step 15 shows "45".
            if (picker == _minutesPicker)
                index *= TimeIncrement;
            return index.ToString();
        }

        Bitmap IPickerDataSource.GetImage(View picker, int index, int color)
        {
            return null;
        }

        string IPickerDataSource.GetAccessibilityText(View picker, int index, bool labeled)
        {
            // The cast is needed to call the explicit interface member. A null text from GetText
            // concatenates as empty, leaving only the space and the unit.
            string text = ((IPickerDataSource)this).GetText(picker, index);
            if (labeled)
            {
                // Appends the localized unit name for the picker that asked, for example "45"
                // followed by the minutes string.
                if (picker == _daysPicker)
                    text += " " + Platform.GetLocalizedString("Pickers.Days");
                else if (picker == _hoursPicker)
                    text += " " + Platform.GetLocalizedString("Pickers.Hours");
                else if (picker == _minutesPicker)
                    text += " " + Platform.GetLocalizedString("Pickers.Minutes");
            }
            return text;
        }

        public void SetForegroundColor(int color)
        {
            if (_daysPicker != null) this._daysPicker.SetForegroundColor(color);
            if (_hoursPicker != null) this._hoursPicker.SetForegroundColor(color);
            if (_minutesPicker != null) this._minutesPicker.SetForegroundColor(color);

            // The pickers take the packed int directly. The labels need it converted to a Color.
            Color color1 = new Color(color);
            if (_daysLabel != null) this._daysLabel.SetTextColor(color1);
            if (_hoursLabel != null) this._hoursLabel.SetTextColor(color1);
            if (_minutesLabel != null) this._minutesLabel.SetTextColor(color1);
        }

        public void SetSelectorColor(int color)
        {
            // _selectorPaint colors the two lines OnDraw draws across the row; each picker also
            // gets the color for its own selector.
            if (_selectorPaint != null) _selectorPaint.Color = new Color(color);
            if (_daysPicker != null) this._daysPicker.SetSelectorColor(color);
            if (_hoursPicker != null) this._hoursPicker.SetSelectorColor(color);
            if (_minutesPicker != null) this._minutesPicker.SetSelectorColor(color);
        }

        public void SetFont(string name, float size)
        {
            if (_daysPicker != null) this._daysPicker.SetFont(name, size);
            if (_hoursPicker != null) this._hoursPicker.SetFont(name, size);
            if (_minutesPicker != null) this._minutesPicker.SetFont(name, size);
            if (_daysLabel != null)
            {
                // Each label's typeface comes from FontFactory for the given name, and its size is
                // scaled by 12/16, so 24 px pickers get 18 px labels.
                this._daysLabel.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, TypefaceStyle.Normal, name), TypefaceStyle.Normal);
                this._daysLabel.SetTextSize(Android.Util.ComplexUnitType.Px, 12f * size / 16f);
            }
            if (_hoursLabel != null)
            {
                this._hoursLabel.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, TypefaceStyle.Normal, name), TypefaceStyle.Normal);
                this._hoursLabel.SetTextSize(Android.Util.ComplexUnitType.Px, 12f * size / 16f);
            }
            if (_minutesLabel != null)
            {
                this._minutesLabel.SetTypeface(FontFactory.Get(FontFactory.DefaultVariation, TypefaceStyle.Normal, name), TypefaceStyle.Normal);
                this._minutesLabel.SetTextSize(Android.Util.ComplexUnitType.Px, 12f * size / 16f);
            }

            // Recomputes the picker and space widths from the days picker's bold paint, which
            // SetFont may have changed, and then asks for a new layout.
            this.UpdateWidths();
            this.RequestLayout();
        }

        /// <summary>
        /// The stored color is reused when the none button is created later. Pickers and the none
        /// button get a state list that shades them when selected; labels get the plain color.
        /// </summary>
        public override void SetBackgroundColor(Color color)
        {
            this._backgroundColor = color;
            base.SetBackgroundColor(color);
            if (this._daysPicker != null) this.SetSelectedBackground(this._daysPicker, color);
            if (this._hoursPicker != null) this.SetSelectedBackground(this._hoursPicker, color);
            if (this._minutesPicker != null) this.SetSelectedBackground(this._minutesPicker, color);
            if (this._daysLabel != null) this._daysLabel.SetBackgroundColor(color);
            if (this._hoursLabel != null) this._hoursLabel.SetBackgroundColor(color);
            if (this._minutesLabel != null) this._minutesLabel.SetBackgroundColor(color);
            if (this._noneButton != null) this.SetSelectedBackground(this._noneButton, color);
        }

        #endregion

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int horizontalPadding = this.PaddingLeft + this.PaddingRight;
            int totalWidth = MeasureSpec.GetSize(widthMeasureSpec) - horizontalPadding;
            int totalHeight = MeasureSpec.GetSize(heightMeasureSpec);
            // Each label is limited to the width the labels before it left over. The none button
            // and the days label both get the full content width.
            int unlimitedSpec = MeasureSpec.MakeMeasureSpec(totalWidth, MeasureSpecMode.AtMost);
            // An Unspecified height is passed on unchanged. Any other mode becomes AtMost of the
            // given size.
            int heightSpec = MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Unspecified ? heightMeasureSpec : MeasureSpec.MakeMeasureSpec(totalHeight, MeasureSpecMode.AtMost);

            if (_noneButton != null && _noneButton.Visibility != ViewStates.Gone)
                _noneButton.Measure(unlimitedSpec, heightSpec);

            this._daysLabel.Measure(unlimitedSpec, heightSpec);
            totalWidth -= this._daysLabel.MeasuredWidth;
            unlimitedSpec = MeasureSpec.MakeMeasureSpec(totalWidth, MeasureSpecMode.AtMost);
            this._hoursLabel.Measure(unlimitedSpec, heightSpec);
            totalWidth -= this._hoursLabel.MeasuredWidth;
            unlimitedSpec = MeasureSpec.MakeMeasureSpec(totalWidth, MeasureSpecMode.AtMost);
            this._minutesLabel.Measure(unlimitedSpec, heightSpec);

            // Pickers get exactly the width measured by UpdateWidths and the parent's original
            // height spec.
            int pickerWidthSpec = MeasureSpec.MakeMeasureSpec(_pickerWidth, MeasureSpecMode.Exactly);
            this._daysPicker.Measure(pickerWidthSpec, heightMeasureSpec);
            this._hoursPicker.Measure(pickerWidthSpec, heightMeasureSpec);
            this._minutesPicker.Measure(pickerWidthSpec, heightMeasureSpec);
            totalWidth = MeasureSpec.GetSize(widthMeasureSpec);
            // With AtMost, the width is the row's content (three labels, three picker-plus-space
            // slots and the padding), capped at the available size. Otherwise the spec size is
            // used as is.
            if (MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.AtMost)
                totalWidth = Math.Min(_daysLabel.MeasuredWidth + _hoursLabel.MeasuredWidth + _minutesLabel.MeasuredWidth + 3 * (_pickerWidth + _spaceWidth) + horizontalPadding, totalWidth);
            // With AtMost, the height is the tallest picker capped at the limit. With Unspecified
            // it is the tallest picker. With Exactly it is the spec size.
            if (MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.AtMost)
                totalHeight = Math.Min(Math.Max(_daysPicker.MeasuredHeight, Math.Max(_hoursPicker.MeasuredHeight, _minutesPicker.MeasuredHeight)), totalHeight);
            else if (MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Unspecified)
                totalHeight = Math.Max(_daysPicker.MeasuredHeight, Math.Max(_hoursPicker.MeasuredHeight, _minutesPicker.MeasuredHeight));

            this.SetMeasuredDimension(totalWidth, totalHeight);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            int daysLabelWidth = this._daysLabel.MeasuredWidth;
            int hoursLabelWidth = this._hoursLabel.MeasuredWidth;
            int minutesLabelWidth = this._minutesLabel.MeasuredWidth;

            int height = b - t;

            int leftPadding = this.PaddingLeft;
            int rightPadding = this.PaddingRight;
            // Centers the row. Example: width 400, no padding, labels 40+45+60, pickers 50 wide,
            // space 5: (400-145-165)/2 = 45. If the row is wider than the view, the offset falls
            // below the left padding.
            int horizontalOffset = leftPadding + (r - l - leftPadding - rightPadding - daysLabelWidth - hoursLabelWidth - minutesLabelWidth - 3 * (_pickerWidth + _spaceWidth)) / 2;
            int horizontalMaxWidth = horizontalOffset + _pickerWidth;

            // Pickers span the full height from the top. Each label follows its picker after one
            // space width, and the next picker starts right after that label.
            this._daysPicker.Layout(horizontalOffset, 0, horizontalMaxWidth, height);
            // Aligns the label's text baseline with the picker's. A picker baseline of 60 and a
            // label baseline of 14 put the label's top at 46.
            int verticalOffset = this._daysPicker.Baseline - this._daysLabel.Baseline;
            horizontalMaxWidth += _spaceWidth;
            this._daysLabel.Layout(horizontalMaxWidth, verticalOffset, horizontalMaxWidth + daysLabelWidth, verticalOffset + _daysLabel.MeasuredHeight);

            horizontalOffset = horizontalMaxWidth + daysLabelWidth;
            horizontalMaxWidth = horizontalOffset + _pickerWidth;

            this._hoursPicker.Layout(horizontalOffset, 0, horizontalMaxWidth, height);
            verticalOffset = this._hoursPicker.Baseline - this._hoursLabel.Baseline;
            horizontalMaxWidth += _spaceWidth;

            this._hoursLabel.Layout(horizontalMaxWidth, verticalOffset, horizontalMaxWidth + hoursLabelWidth, verticalOffset + _hoursLabel.MeasuredHeight);

            horizontalOffset = horizontalMaxWidth + hoursLabelWidth;
            horizontalMaxWidth = horizontalOffset + _pickerWidth;

            this._minutesPicker.Layout(horizontalOffset, 0, horizontalMaxWidth, height);
            verticalOffset = this._minutesPicker.Baseline - this._minutesLabel.Baseline;
            horizontalMaxWidth += _spaceWidth;
            this._minutesLabel.Layout(horizontalMaxWidth, verticalOffset, horizontalMaxWidth + minutesLabelWidth, verticalOffset + _minutesLabel.MeasuredHeight);

            // Placed against the right padding, one space width below the top, independent of the
            // centered row.
            if (_noneButton != null && _noneButton.Visibility != ViewStates.Gone)
                _noneButton.Layout(r - l - rightPadding - _noneButton.MeasuredWidth, _spaceWidth, r - l - rightPadding, _noneButton.MeasuredHeight + _spaceWidth);
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            int oldSpace = this.PaddingLeft;

            int width = (this.Width - oldSpace - this.PaddingRight);
            // Adding 0.5 puts the 1-pixel stroke on a whole pixel row. Both lines use the days
            // picker's selector bounds and span from the left padding to the width minus both
            // paddings.
            float pos = this._daysPicker.SelectorTop + 0.5f;
            canvas.DrawLine(oldSpace, pos, width, pos, _selectorPaint);
            pos = this._daysPicker.SelectorBottom + 0.5f;
            canvas.DrawLine(oldSpace, pos, width, pos, _selectorPaint);
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            // Any touch drops the keyboard highlight. Base handling is kept so children still
            // receive the gesture.
            _selectedControl.Selected = false;
            return base.OnInterceptTouchEvent(ev);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            _selectedControl.Selected = false;
            // Touches no child handled are consumed here.
            return true;
        }

        protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
        {
            base.OnFocusChanged(gainFocus, direction, previouslyFocusedRect);
            // Gaining focus from keyboard navigation, not touch, highlights the days picker.
            if (gainFocus && !IsInTouchMode)
            {
                _daysPicker.Selected = true;
            }
        }

        public override bool DispatchKeyEvent(KeyEvent e)
        {
            bool handled = false;
            // The highlighted child gets the key first. Only if it does not handle it does normal
            // dispatch run, which can reach OnKeyDown here.
            if (_selectedControl.Selected)
            {
                handled = _selectedControl.DispatchKeyEvent(e);
            }
            if (!handled)
            {
                handled = base.DispatchKeyEvent(e);
            }
            return handled;
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // A press while nothing is highlighted only restores the highlight on the current
            // control.
            if (!_selectedControl.Selected)
            {
                _selectedControl.Selected = true;
            }
            else if (e.HasNoModifiers)
            {
                // Right moves from days to hours to minutes, then to the none button only when it
                // is visible. At the last control the same control is re-highlighted.
                if (keyCode == Keycode.DpadRight)
                {
                    _selectedControl.Selected = false;
                    if (_selectedControl == _daysPicker)
                        _selectedControl = _hoursPicker;
                    else if (_selectedControl == _hoursPicker)
                        _selectedControl = _minutesPicker;
                    else if (_selectedControl == _minutesPicker && _noneButton!=null && _noneButton.Visibility==ViewStates.Visible)
                        _selectedControl = _noneButton;
                    _selectedControl.Selected = true;
                }
                else if (keyCode == Keycode.DpadLeft)
                {
                    // Left walks back in the same order and stops at the days picker.
                    _selectedControl.Selected = false;
                    if (_selectedControl == _noneButton)
                        _selectedControl = _minutesPicker;
                    else if (_selectedControl == _minutesPicker)
                        _selectedControl = _hoursPicker;
                    else if (_selectedControl == _hoursPicker)
                        _selectedControl = _daysPicker;
                    _selectedControl.Selected = true;
                }
                else
                    return base.OnKeyDown(keyCode, e);
            }
            else
                return base.OnKeyDown(keyCode, e);
            // The first press and the left and right pad keys are reported handled.
            return true;
        }

        #region Event handlers

        void OnNoneButtonClick(object sender, EventArgs e)
        {
            // Setting the indices may raise SelectedIndexChanged and mark the value dirty. The
            // assignment below runs afterwards and decides the final flag: dirty only if the
            // previous value was not zero.
            this._daysPicker.SelectedIndex = 0;
            this._hoursPicker.SelectedIndex = 0;
            this._minutesPicker.SelectedIndex = 0;
            ValueIsDirty = !_isNull;
            RaiseDone();
        }

        void OnSelectedIndexChanged(object sender, SelectedIndexChangedEventArgs e)
        {
            // Every index change marks the value dirty. Assigning Duration resets the flag
            // afterwards.
            ValueIsDirty = true;
        }

        void OnPickerConfirmKeyPressed(object sender, EventArgs e)
        {
            RaiseDone();
        }

        void OnPickerValueClicked(object sender, EventArgs e)
        {

            // Clicking the selected value finishes editing only when IsAccessibilityEnabled
            // reports true; otherwise it does nothing here.
            if (this.IsAccessibilityEnabled())
                RaiseDone();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// One method both subscribes and unsubscribes, so the three events stay paired.
        /// Method-group delegates compare equal, so removal matches what was added.
        /// </summary>
        private void HookPickerEventHandlers(Picker picker, bool hook)
        {
            if (hook)
            {
                picker.SelectedIndexChanged += this.OnSelectedIndexChanged;
                picker.ConfirmKeyPressed += this.OnPickerConfirmKeyPressed;
                picker.SelectedValueClicked += this.OnPickerValueClicked;
            }
            else
            {
                picker.SelectedIndexChanged -= this.OnSelectedIndexChanged;
                picker.ConfirmKeyPressed -= this.OnPickerConfirmKeyPressed;
                picker.SelectedValueClicked -= this.OnPickerValueClicked;
            }
        }

        /// <summary>
        /// Default label colors. SetForegroundColor and SetBackgroundColor override them later.
        /// </summary>
        private void SetupTextView(TextView textView)
        {
            textView.SetBackgroundColor(Design.AppColors.FormItemBackground);
            textView.SetTextColor(Design.AppColors.FormItemForeground);
        }

        private void SetSelectedBackground(View view, Color color)
        {
            // The first matching state wins. The enabled-and-selected entry, shaded by
            // LightenOrDarken(0.05f), must be added before the empty state set, which matches
            // every state. The using blocks release the managed wrappers once the view holds the
            // drawable.
            using (StateListDrawable bground = new StateListDrawable())
            {
                using (ColorDrawable pressed = new ColorDrawable(color.LightenOrDarken(0.05f)))
                    bground.AddState(new[] { global::Android.Resource.Attribute.StateEnabled, global::Android.Resource.Attribute.StateSelected }, pressed);
                using (ColorDrawable normal = new ColorDrawable(color))
                    bground.AddState(new int[0], normal);
                view.Background = bground;
            }
        }

        private void RaiseDone()
        {
            // Copying to a local keeps a handler removed between the null check and the call from
            // causing a null invocation.
            EventHandler handler = this.Done;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void UpdateWidths()
        {
            // One picker slot is the bold width of four "W" characters, rounded up. The gap is one
            // space. All three pickers use the days picker's paint.
            _pickerWidth = (int)Math.Ceiling(this._daysPicker.BoldPaint.MeasureText("WWWW"));
            _spaceWidth = (int)Math.Ceiling(this._daysPicker.BoldPaint.MeasureText(" "));
        }
        #endregion
    }
}
