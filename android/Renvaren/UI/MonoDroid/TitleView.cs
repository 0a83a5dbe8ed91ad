/*
 * Builds a title bar header from a single-line title, an optional subtitle below it, an optional
 * icon on the left and an optional V-shaped picker indicator drawn by the nested TriangleView.
 * OnMeasure sizes the icon first and gives the text the remaining width. It then sizes the
 * indicator as a square matching the lower text line and narrows or widens the text so both lines
 * align. OnLayout places the children from those measured sizes. Title and subtitle are exposed to
 * accessibility as one combined node.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.Accessibility;
using Android.Widget;
using System;
using System.Drawing;
using Bitmap = Android.Graphics.Bitmap;
using Color = Android.Graphics.Color;
using Size = System.Drawing.Size;

namespace Renvaren.UI.MonoDroid
{
    internal class TitleView : ViewGroup
    {
        private TextView _title;
        private TextView _subTitle;
        private ImageView _imageView;
        private TitleView.TriangleView _triangle;
        private Color _titleColor;
        private Color _subTitleColor;
        /// <summary>
        /// Backing flag for IsPickerIndicatorVisible. OnLayout reads it to decide whether to
        /// reserve a square for the triangle.
        /// </summary>
        private bool _isPickerIndicatorVisible;
        /// <summary>
        /// Gap in pixels between the icon and the text. It is used in both OnMeasure and OnLayout.
        /// </summary>
        private int _iconTitleSpace;
        /// <summary>
        /// Requested icon visibility. It is remembered even while no ImageView exists and is
        /// applied when ShowImage creates one.
        /// </summary>
        private bool _iconVisible;

        public TitleView(Context context)
          : base(context)
        {
            this._iconVisible = true;
            this._iconTitleSpace = Platform.Scale(3);
            this._titleColor = Design.AppColors.TitleForeground;
            this._title = new TextView(context)
            {
                Ellipsize = TextUtils.TruncateAt.End,
                Gravity = GravityFlags.CenterHorizontal,
                Focusable = false
            };
            this._title.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
            this._title.SetSingleLine(true);
            this._title.SetTextColor(this._titleColor);
            // Sizes are already converted to pixels by Platform.Scale, so the unit passed is Px.
            this._title.SetTextSize(ComplexUnitType.Px, Platform.Scale(22f));
            this.AddView((View)this._title);
            this._subTitleColor = Design.AppColors.TitleForeground;
            this._subTitle = new TextView(context)
            {
                Ellipsize = TextUtils.TruncateAt.End,
                Gravity = GravityFlags.CenterHorizontal,
                Focusable = false,
                Visibility = ViewStates.Gone
            };
            this._subTitle.SetSingleLine(true);
            this._subTitle.SetTextColor(this._subTitleColor);
            this._subTitle.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
            this._subTitle.SetTextSize(ComplexUnitType.Px, Platform.Scale(14f));
            this.AddView((View)this._subTitle);
            this._triangle = new TitleView.TriangleView(context)
            {
                Visibility = ViewStates.Gone
            };
            this.AddView((View)this._triangle);
            // Only an Auto setting is raised to Yes, so an explicit choice made elsewhere is kept.
            if (this.ImportantForAccessibility == ImportantForAccessibility.Auto)
                this.ImportantForAccessibility = ImportantForAccessibility.Yes;
            // The children are hidden from accessibility so the group is read as one node, whose
            // text OnInitializeAccessibilityNodeInfo assembles.
            this._title.ImportantForAccessibility = ImportantForAccessibility.NoHideDescendants;
            this._subTitle.ImportantForAccessibility = ImportantForAccessibility.NoHideDescendants;
            this._triangle.ImportantForAccessibility = ImportantForAccessibility.NoHideDescendants;
        }

        public TitleView(IntPtr javaReference, JniHandleOwnership transfer)
          : base(javaReference, transfer)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this._title != null)
                {
                    // Each child is detached without requesting a layout pass, then its wrapper is
                    // disposed and the field cleared. The null checks elsewhere rely on those
                    // cleared fields.
                    this.RemoveViewInLayout((View)this._title);
                    this._title.Dispose();
                    this._title = (TextView)null;
                }
                if (this._subTitle != null)
                {
                    this.RemoveViewInLayout((View)this._subTitle);
                    this._subTitle.Dispose();
                    this._subTitle = (TextView)null;
                }
                if (this._imageView != null)
                {
                    this.RemoveViewInLayout((View)this._imageView);
                    this._imageView.Dispose();
                    this._imageView = (ImageView)null;
                }
                if (this._triangle != null)
                {
                    this.RemoveViewInLayout((View)this._triangle);
                    this._triangle.Dispose();
                    this._triangle = (TitleView.TriangleView)null;
                }
            }
            base.Dispose(disposing);
        }

        public string Title
        {
            get
            {
                return this._title.Text;
            }
            set
            {
                this._title.Text = value;
                // New text changes the measured width, so a new layout pass is requested.
                this.RequestLayout();
            }
        }

        public string Subtitle
        {
            get
            {
                return this._subTitle.Text;
            }
            set
            {
                this._subTitle.Text = value;
                // Null or empty text hides the subtitle, which switches OnMeasure and OnLayout to
                // their title-only branches.
                this._subTitle.Visibility = !string.IsNullOrEmpty(value) ? ViewStates.Visible : ViewStates.Gone;
                this.RequestLayout();
            }
        }

        public Color TitleColor
        {
            get
            {
                return this._titleColor;
            }
            set
            {
                this._titleColor = value;
                this._title.SetTextColor(value);
            }
        }

        public GravityFlags TitleAlignment
        {
            get
            {
                return this._title.Gravity;
            }
            set
            {
                this._title.Gravity = value;
            }
        }

        public Color SubtitleColor
        {
            get
            {
                return this._subTitleColor;
            }
            set
            {
                this._subTitleColor = value;
                this._subTitle.SetTextColor(value);
                // The picker triangle shares the subtitle colour, so setting this recolours both.
                this._triangle.Color = value;
            }
        }

        public GravityFlags SubtitleAlignment
        {
            get
            {
                return this._subTitle.Gravity;
            }
            set
            {
                this._subTitle.Gravity = value;
            }
        }

        public bool IsPickerIndicatorVisible
        {
            get
            {
                return this._isPickerIndicatorVisible;
            }
            set
            {
                this._isPickerIndicatorVisible = value;
                // OnMeasure checks the triangle's visibility and OnLayout checks this flag to
                // reserve space for it.
                this._triangle.Visibility = this._isPickerIndicatorVisible ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        public bool IconVisible
        {
            get
            {
                return this._iconVisible;
            }
            set
            {
                if (this._iconVisible == value)
                    return;
                this._iconVisible = value;
                // Without an ImageView the value is only stored. ShowImage applies it when it
                // creates one.
                if (this._imageView == null)
                    return;
                this._imageView.Visibility = this._iconVisible ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);
            // Children get AtMost specs, so each reports its natural size up to the space offered.
            int childWidthSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost);
            int childHeightSpec = MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost);
            int iconWidth = 0;
            bool hasIcon = this._imageView != null && this._imageView.Visibility != ViewStates.Gone;
            if (hasIcon)
            {
                this._imageView.Measure(childWidthSpec, childHeightSpec);
                iconWidth = this._imageView.MeasuredWidth;
                // The icon width plus the gap is taken off the width left for the text. For
                // example, 300 available with a 40 pixel icon and a 6 pixel gap leaves 254.
                width -= iconWidth + this._iconTitleSpace;
                childWidthSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost);
            }
            this._title.Measure(childWidthSpec, childHeightSpec);
            int titleWidth = this._title.MeasuredWidth;
            int titleHeight = this._title.MeasuredHeight;
            int subTitleWidth = 0;
            int subTitleHeight = 0;
            bool hasSubTitle = this._subTitle.Visibility != ViewStates.Gone;
            int subTitleHeightSpec = 0;
            if (hasSubTitle)
            {
                // The subtitle may use only the height left under the title.
                subTitleHeightSpec = MeasureSpec.MakeMeasureSpec(height - titleHeight, MeasureSpecMode.AtMost);
                this._subTitle.Measure(childWidthSpec, subTitleHeightSpec);
                subTitleWidth = this._subTitle.MeasuredWidth;
                subTitleHeight = this._subTitle.MeasuredHeight;
            }
            int triangleSize = 0;
            if (this._triangle.Visibility != ViewStates.Gone)
            {
                // The triangle is a square as tall as the lower text line: the subtitle when
                // shown, otherwise the title.
                triangleSize = hasSubTitle ? subTitleHeight : titleHeight;
                int spec = MeasureSpec.MakeMeasureSpec(triangleSize, MeasureSpecMode.Exactly);
                this._triangle.Measure(spec, spec);
            }
            if (hasSubTitle)
            {
                // If subtitle plus triangle would overflow, the subtitle is remeasured to exactly
                // the leftover width so its end ellipsis applies.
                if (subTitleWidth + triangleSize > width)
                {
                    subTitleWidth = width - triangleSize;
                    this._subTitle.Measure(MeasureSpec.MakeMeasureSpec(subTitleWidth, MeasureSpecMode.Exactly), subTitleHeightSpec);
                }
                // A title narrower than the subtitle is stretched to the subtitle width, so both
                // lines share one box and their gravity lines up.
                if (subTitleWidth > titleWidth)
                {
                    this._title.Measure(MeasureSpec.MakeMeasureSpec(subTitleWidth, MeasureSpecMode.Exactly), childHeightSpec);
                    titleWidth = subTitleWidth;
                }
                // Example: title 120, subtitle 100 and triangle 18 give max(120, 118) = 120.
                width = Math.Max(titleWidth, subTitleWidth + triangleSize);
            }
            else if (titleWidth + triangleSize > width)
            {
                // In the title-only case, an overflowing title is cut to the width minus the
                // triangle, and the width stays at the full available size. Otherwise the width
                // shrinks to title plus triangle.
                titleWidth = width - triangleSize;
                this._title.Measure(MeasureSpec.MakeMeasureSpec(titleWidth, MeasureSpecMode.Exactly), childHeightSpec);
            }
            else
                width = titleWidth + triangleSize;
            // Height stacks the two text lines. With no subtitle, subTitleHeight is still 0.
            height = titleHeight + subTitleHeight;
            if (hasIcon)
            {
                // The icon width and gap are added back, so text 148 wide with a 40 pixel icon and
                // 6 pixel gap measures 194. An icon taller than the text sets the height.
                width += iconWidth + this._iconTitleSpace;
                int iconHeight = this._imageView.MeasuredHeight;
                if (iconHeight > height)
                    height = iconHeight;
            }
            this.SetMeasuredDimension(width, height);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Works in local coordinates. The bounds start as the whole view and are moved and
            // narrowed as each child is placed.
            Rectangle bounds = new Rectangle(0, 0, r - l, b - t);
            if (this._imageView != null && this._imageView.Visibility != ViewStates.Gone)
            {
                Size size = new Size(this._imageView.MeasuredWidth, this._imageView.MeasuredHeight);
                // The icon is centred vertically at the left edge, and the bounds then move right
                // past it and the gap.
                int y = bounds.Top + (bounds.Height - size.Height) / 2;
                this._imageView.Layout(bounds.Left, y, bounds.Left + size.Width, y + size.Height);
                bounds.X += size.Width + this._iconTitleSpace;
                bounds.Width -= size.Width;
            }
            if (this._subTitle.Visibility == ViewStates.Gone)
            {
                int measuredHeight = this._title.MeasuredHeight;
                // In the title-only case the title line is centred vertically.
                bounds.Y = (bounds.Height - measuredHeight) / 2;
                bounds.Height = measuredHeight;
                if (this.IsPickerIndicatorVisible)
                    bounds.Width -= bounds.Height;
                this._title.Layout(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                if (!this.IsPickerIndicatorVisible)
                    return;
                bounds.X = bounds.Right;
                bounds.Width = bounds.Height;
                // The triangle gets that square shrunk by a quarter of its side on every edge. A
                // 40 pixel title line gives a 20 by 20 box starting 10 pixels past the title's
                // right edge.
                bounds.Inflate(-bounds.Width / 4, -bounds.Width / 4);
                this._triangle.Layout(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
            }
            else
            {
                // With a subtitle, the title takes the top line across the full remaining width.
                bounds.Height = this._title.MeasuredHeight;
                this._title.Layout(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                int width = bounds.Width;
                Size size = new Size(this._subTitle.MeasuredWidth, this._subTitle.MeasuredHeight);
                GravityFlags gravity = this._subTitle.Gravity;
                // Only a gravity of exactly CenterHorizontal or Center centres the subtitle, and
                // only exactly Right right-aligns it. Both count the triangle width when the
                // picker is shown. Any other gravity leaves the subtitle at the left of the
                // bounds.
                if (gravity == GravityFlags.CenterHorizontal || gravity == GravityFlags.Center)
                    bounds.X += (width - (size.Width + (this.IsPickerIndicatorVisible ? this._triangle.MeasuredWidth : 0))) / 2;
                else if (gravity == GravityFlags.Right)
                    bounds.X = bounds.Right - (size.Width + (this.IsPickerIndicatorVisible ? this._triangle.MeasuredWidth : 0));
                // The subtitle is placed at its measured size directly under the title.
                bounds.Y = bounds.Bottom;
                bounds.Size = size;
                this._subTitle.Layout(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                if (!this.IsPickerIndicatorVisible)
                    return;
                int inset = Platform.Scale(2);
                bounds.X = bounds.Right;
                bounds.Width = bounds.Height;
                // The triangle sits right after the subtitle, in a square of subtitle height inset
                // by Platform.Scale(2) on each side.
                bounds.Inflate(-inset, -inset);
                this._triangle.Layout(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
            }
        }

        public void ShowIcon()
        {
            // Tints with the title foreground colour and tries the three names in order. The first
            // one the provider returns a bitmap for is shown.
            this.ShowImage(Design.AppColors.TitleForeground, new string[3]
            {
        "Home.Icon.png",
        "Home.Logo.png",
        "ActionBar.Logo.png"
            });
        }

        public void ShowImage(string imageName, Color tintColor)
        {
            // A single name goes through the same path, so a name the provider cannot resolve
            // removes any current icon.
            this.ShowImage(tintColor, new string[1] { imageName });
        }

        private void ShowImage(Color tintColor, params string[] images)
        {
            // Null or empty names are skipped, and names are tried in array order.
            bool found = false;
            if (BaseForm.ImageProvider != null && images != null)
            {
                foreach (string image in images)
                {
                    if (!string.IsNullOrEmpty(image))
                    {
                        Bitmap imageBitmap = BaseForm.ImageProvider.GetImage(image, tintColor.ToArgb());
                        if ((Bitmap)null != imageBitmap)
                        {
                            found = true;
                            // The ImageView is created lazily, with a centred unscaled image and
                            // the current IconVisible state. AddView already requests layout. An
                            // existing view only needs RequestLayout because the new bitmap may
                            // change its size.
                            if (this._imageView == null)
                            {
                                this._imageView = new ImageView(this.Context);
                                this._imageView.SetScaleType(ImageView.ScaleType.Center);
                                this._imageView.Visibility = this.IconVisible ? ViewStates.Visible : ViewStates.Gone;
                                this.AddView((View)this._imageView);
                            }
                            else
                                this.RequestLayout();
                            this._imageView.SetImageBitmap(imageBitmap);
                            // Stops at the first hit, so earlier names take priority.
                            break;
                        }
                    }
                }
            }
            // When nothing was found, including when the provider or the list is null, any
            // existing icon is removed and disposed. The text then regains that width.
            if (found || this._imageView == null)
                return;
            this.RemoveView((View)this._imageView);
            this._imageView.Dispose();
            this._imageView = (ImageView)null;
        }

        public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
        {
            base.OnInitializeAccessibilityNodeInfo(info);
            // Builds the spoken text from the visible title and subtitle joined by one space. For
            // example, "Inbox" and "3 unread" become "Inbox 3 unread", and a hidden subtitle
            // leaves just the title.
            string text = string.Empty;
            if (this._title != null && this._title.Visibility == ViewStates.Visible)
                text += this._title.Text ?? string.Empty;
            if (this._subTitle != null && this._subTitle.Visibility == ViewStates.Visible)
            {
                if (!string.IsNullOrEmpty(text))
                    text += " ";
                text += this._subTitle.Text ?? string.Empty;
            }
            info.Text = text;
            // The node is reported as clickable and able to open a popup only while the picker
            // indicator is shown.
            info.Clickable = this.IsPickerIndicatorVisible;
            info.SetCanOpenPopup(this.IsPickerIndicatorVisible);
        }

        /// <summary>
        /// Draws the picker indicator as two stroked lines meeting below the centre in a V.
        /// TitleView sizes it, positions it and recolours it.
        /// </summary>
        private class TriangleView : View
        {
            private Paint _paint;

            public TriangleView(Context context)
              : base(context)
            {
                this._paint = new Paint();
                this._paint.Color = Design.AppColors.TitleForeground;
                this._paint.StrokeWidth = Platform.Scale(2f);
                this._paint.StrokeCap = Paint.Cap.Square;
                this._paint.StrokeJoin = Paint.Join.Miter;
                this._paint.AntiAlias = true;
            }

            public TriangleView(IntPtr javaReference, JniHandleOwnership transfer)
              : base(javaReference, transfer)
            {
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && this._paint != null)
                {
                    this._paint.Dispose();
                    this._paint = (Paint)null;
                }
                base.Dispose(disposing);
            }

            public Color Color
            {
                get
                {
                    // After disposal the paint is null, so the getter returns white and the setter
                    // does nothing.
                    return this._paint == null ? Color.White : this._paint.Color;
                }
                set
                {
                    if (this._paint == null)
                        return;
                    this._paint.Color = value;
                }
            }

            public override void Draw(Canvas canvas)
            {
                base.Draw(canvas);
                // The lines run from (inset, centreY - inset) to (centreX, centreY + inset) and on
                // to (width - inset, centreY - inset). The V is therefore 2*inset tall whatever
                // the view height.
                float inset = Platform.Scale(2f);
                int width = this.Width;
                float centerX = (float)width / 2f;
                float centerY = (float)this.Height / 2f;
                canvas.DrawLine(inset, centerY - inset, centerX, centerY + inset, this._paint);
                canvas.DrawLine(centerX, centerY + inset, (float)width - inset, centerY - inset, this._paint);
            }
        }
    }
}
