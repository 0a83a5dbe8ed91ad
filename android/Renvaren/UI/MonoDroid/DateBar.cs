/*
 * Lays out an optional search bar between previous and next arrow buttons, with a row of
 * equal-width, colored, single-line labels below it. The arrow buttons are built during
 * construction and raise Clicked with Left or Right. The search bar comes later through
 * AddSearchBar, and the labels through SetLabels, which replaces any earlier set and requests a
 * new layout. OnMeasure adds the search row height to the tallest label, and OnLayout places the
 * children from their measured sizes. Pixel sizes come from Platform.Scale.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Views.Accessibility;
using Android.Widget;

using Java.Lang;

namespace Renvaren.UI.MonoDroid
{
    public class DateBar : ViewGroup
    {
        public delegate void DateBarClickedEventHandler(object sender, DateBarClickedEventArgs e);

        public class DateBarClickedEventArgs : EventArgs
        {
            public DateBarClickedEventArgs(DateBarArrow arrow) { Arrow = arrow; }
            public enum DateBarArrow
            {
                Left,
                Right
            }
            public DateBarArrow Arrow { get; private set; }
        }

        public int LabelsOffset { get; set; }

        private List<TextView> _labels;
        private View _searchBar;
        private PrevNextButton _prevButton;
        private PrevNextButton _nextButton;

        private float _subLabelsFontHeight;
        private int _searchBarPadding;
        private int _defaultSearchHeight;
        private int _nextPrevWidth;

        /// <summary>
        /// colors is indexed once per label, so it needs at least as many entries as labels, and a
        /// null label shows as empty text. A null or empty labels array only removes the old
        /// labels. prevLabel and nextLabel become the arrow buttons' accessibility descriptions.
        /// </summary>
        public void SetLabels(string[] labels, Color[] colors, string prevLabel, string nextLabel)
        {
            if (_labels != null)
            {
                foreach (TextView label in _labels)
                {
                    RemoveView(label);
                    label.Dispose();
                }
                _labels = null;
            }

            if (labels != null && labels.Length > 0)
            {
                _labels = new List<TextView>();
                int i = 0;
                foreach (string label in labels)
                {
                    TextView v = new TextView(Context);
                    v.SetSingleLine();
                    v.Visibility = ViewStates.Visible;
                    v.SetBackgroundColor(Color.Transparent);
                    v.SetTextSize(ComplexUnitType.Px, _subLabelsFontHeight);
                    v.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
                    v.Gravity = GravityFlags.Center;
                    v.Text = label == null ? string.Empty : label;
                    v.SetTextColor(colors[i++]);
                    _labels.Add(v);
                    AddView(v);
                }
            }

            if (_prevButton != null)
            {
                _prevButton.ContentDescription = prevLabel;
            }

            if (_nextButton != null)
            {
                _nextButton.ContentDescription = nextLabel;
            }

            RequestLayout();
        }

        public DateBar(Context context) : base(context)
        {
            Initialize();
        }

        /// <summary>
        /// This constructor skips Initialize, so the buttons and scaled sizes stay unset. That is
        /// why measuring, layout, SetLabels and Dispose check the buttons for null.
        /// </summary>
        public DateBar(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        private void Initialize()
        {
            // A ViewGroup skips drawing by default, and this call lets it draw.
            SetWillNotDraw(false);

            _searchBarPadding = Platform.Scale(2);

            _subLabelsFontHeight = Platform.Scale(10);
            _defaultSearchHeight = Platform.Scale(44);
            _nextPrevWidth = Platform.Scale(44);

            Context context = Context;
            _prevButton = new PrevNextButton(context, false)
            {
                Focusable = true,
                Clickable = true,
            };
            _prevButton.SetFocusableBackground(Design.AppColors.ListBackground, ColorConversion.LightenOrDarken(Design.AppColors.ListBackground, 0.05f));
            _prevButton.Click += OnPrevNextButtonClick;
            AddView(_prevButton);

            _nextButton = new PrevNextButton(context, true)
            {
                Focusable = true,
                Clickable = true,
            };
            _nextButton.SetFocusableBackground(Design.AppColors.ListBackground, ColorConversion.LightenOrDarken(Design.AppColors.ListBackground, 0.05f));
            _nextButton.Click += OnPrevNextButtonClick;
            AddView(_nextButton);

            // Only Auto is raised to Yes, so an explicit setting made earlier is kept.
            if (ImportantForAccessibility == ImportantForAccessibility.Auto)
            {
                ImportantForAccessibility = ImportantForAccessibility.Yes;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_labels != null)
                {
                    foreach (TextView label in _labels)
                    {
                        RemoveView(label);
                        label.Dispose();
                    }
                    _labels.Clear();
                    _labels = null;
                }

                if (_prevButton != null)
                {
                    _prevButton.Click -= OnPrevNextButtonClick;
                    RemoveView(_prevButton);
                    _prevButton.Dispose();
                    _prevButton = null;
                }

                if (_nextButton != null)
                {
                    _nextButton.Click -= OnPrevNextButtonClick;
                    RemoveView(_nextButton);
                    _nextButton.Dispose();
                    _nextButton = null;
                }

                _searchBar = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The search row and arrow buttons take space only after a visible search bar is added
        /// here, because measuring and layout skip them otherwise.
        /// </summary>
        public void AddSearchBar(View searchBar)
        {
            _searchBar = searchBar;
            AddView(_searchBar);
        }

        /// <summary>
        /// Draws a stroked chevron that points right when isNext is true and left otherwise, and
        /// reports itself to accessibility services as a Button.
        /// </summary>
        class PrevNextButton : View
        {
            bool _next;
            Paint _paint;
            float _strokeWidth;
            Path _path;

            public PrevNextButton(Context context, bool isNext) : base(context)
            {
                _next = isNext;

                _strokeWidth = Platform.Scale(3f);
                _paint = new Paint();
                _paint.AntiAlias = true;
                _paint.Color = Design.AppColors.ListForeground;
                _paint.StrokeWidth = _strokeWidth;
                _paint.StrokeJoin = Paint.Join.Round;
                _paint.SetStyle(Paint.Style.Stroke);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    if (_path != null)
                    {
                        _path.Dispose();
                        _path = null;
                    }

                    if (_paint != null)
                    {
                        _paint.Dispose();
                        _paint = null;
                    }
                }

                base.Dispose(disposing);
            }

            /// <summary>
            /// The chevron spans a quarter of the width around the center and half the height.
            /// Example: w = 44 and h = 44 give center 22, halfWidth 5 and halfHeight 11. For next,
            /// outX is 17 and inX is 27, so the points are (17,11), (27,22) and (17,33), pointing
            /// right. For previous, outX and inX swap.
            /// </summary>
            protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
            {
                base.OnSizeChanged(w, h, oldw, oldh);

                if (_path != null)
                {
                    _path.Dispose();
                    _path = null;
                }

                // A zero size leaves the path null, and OnDraw then draws nothing.
                if (w > 0 && h > 0)
                {
                    _path = new Path();
                    int center = w / 2;
                    int halfWidth = w / 8;
                    int outX = center + (!_next ? halfWidth : -halfWidth);
                    int inX = center + (_next ? halfWidth : -halfWidth);
                    int center2 = h / 2;
                    int halfHeight = h / 4;
                    _path.MoveTo(outX, center2 - halfHeight);
                    _path.LineTo(inX, center2);
                    _path.LineTo(outX, center2 + halfHeight);
                }
            }

            protected override void OnDraw(Canvas canvas)
            {
                base.OnDraw(canvas);

                if (_path != null)
                {
                    canvas.DrawPath(_path, _paint);
                }
            }

            public override void OnInitializeAccessibilityEvent(AccessibilityEvent e)
            {
                base.OnInitializeAccessibilityEvent(e);
                e.ClassName = Class.FromType(typeof(Button)).Name;
            }

            public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
            {
                base.OnInitializeAccessibilityNodeInfo(info);
                info.ClassName = Class.FromType(typeof(Button)).Name;
            }
        }

        /// <summary>
        /// The width is always the size offered by the parent, and the height is built up from the
        /// rows that are present. Example: a search bar measured at 44 with padding 2 gives 48, and
        /// labels whose tallest is 20 bring the total to 68.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var width = MeasureSpec.GetSize(widthMeasureSpec);
            var height = MeasureSpec.GetSize(heightMeasureSpec);
            var heightSpec = MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost);

            if (_searchBar != null && _searchBar.Visibility != ViewStates.Gone)
            {
                int searchBarHeightSpec = MeasureSpec.MakeMeasureSpec(_defaultSearchHeight, MeasureSpecMode.Exactly);
                // The search bar's width leaves one _nextPrevWidth on each side for the buttons,
                // which are measured as squares at the search height.
                _searchBar.Measure(MeasureSpec.MakeMeasureSpec(width - (2 * _nextPrevWidth), MeasureSpecMode.Exactly), searchBarHeightSpec);
                height = _searchBar.MeasuredHeight + (2 * _searchBarPadding);

                if (_prevButton != null)
                {
                    _prevButton.Measure(searchBarHeightSpec, searchBarHeightSpec);
                }
                if (_nextButton != null)
                {
                    _nextButton.Measure(searchBarHeightSpec, searchBarHeightSpec);
                }
            }
            else
            {
                // Without a visible search bar the height starts at 0, and only the labels count
                // toward it.
                height = 0;
            }

            if (_labels != null && _labels.Count > 0)
            {
                // Each label gets an equal share of the width after LabelsOffset. For example,
                // width 360, offset 60 and 3 labels give 100 each, and integer division drops any
                // remainder.
                int subLabelsMeasureWidth = MeasureSpec.MakeMeasureSpec((width - LabelsOffset) / _labels.Count, MeasureSpecMode.Exactly);
                int maxLabelHeight = 0;
                foreach (TextView v in _labels)
                {
                    // AtMost lets each label take its natural height, capped by the offered
                    // height.
                    v.Measure(subLabelsMeasureWidth, heightSpec);
                    if (v.MeasuredHeight > maxLabelHeight)
                    {
                        maxLabelHeight = v.MeasuredHeight;
                    }
                }
                height += maxLabelHeight;
            }

            SetMeasuredDimension(width, height);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // rt is the top of the label row: 0 without a search bar, otherwise the search bar's
            // bottom edge.
            var rt = 0;

            if (_searchBar != null && _searchBar.Visibility != ViewStates.Gone)
            {
                int leftBarLeft = _nextPrevWidth;
                int rightBarRight = r - l - _nextPrevWidth;
                int top = _searchBarPadding;
                int bottom = top + _searchBar.MeasuredHeight;
                _searchBar.Layout(leftBarLeft, top, rightBarRight, bottom);
                rt = bottom;

                if (_prevButton != null)
                {
                    // The buttons were measured _defaultSearchHeight wide, which equals
                    // _nextPrevWidth because both come from Platform.Scale(44), so each button
                    // fills the gap beside the search bar.
                    _prevButton.Layout(leftBarLeft - _prevButton.MeasuredWidth, top, leftBarLeft, bottom);
                }
                if (_nextButton != null)
                {
                    _nextButton.Layout(rightBarRight, top, rightBarRight + _nextButton.MeasuredWidth, bottom);
                }
            }

            if (_labels != null && _labels.Count > 0)
            {
                int x = LabelsOffset;
                foreach (View v in _labels)
                {
                    // Labels are placed left to right from LabelsOffset, each stretching from rt
                    // to the bottom of this view.
                    v.Layout(x, rt, x + v.MeasuredWidth, b - t);
                    x += v.MeasuredWidth;
                }
            }
        }

        private void OnPrevNextButtonClick(object sender, EventArgs e)
        {
            DateBarClickedEventHandler h = Clicked;
            if (h != null)
            {
                // Any sender other than _prevButton is reported as Right.
                h(this, new DateBarClickedEventArgs(sender == _prevButton ? DateBarClickedEventArgs.DateBarArrow.Left : DateBarClickedEventArgs.DateBarArrow.Right));
            }
        }

        public event DateBarClickedEventHandler Clicked;
    }
}
