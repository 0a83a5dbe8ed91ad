/*
 * Draws a row of filled circles, one per page, centred inside the padding. The dot at CurrentPage
 * is painted in CurrentPageIndicatorColor and the others in PageIndicatorColor. Changing Pages or
 * CurrentPage invalidates the view so OnDraw repaints. The two colours are plain properties and
 * only take effect on the next draw.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using System;
using System.Drawing;
using Color = Android.Graphics.Color;

namespace Renvaren.UI.MonoDroid
{
    public class PageIndicatorView : View
    {
        private int _pages;
        private int _currentPage;
        private Paint _paint;
        /// <summary>
        /// Largest dot diameter in pixels. OnMeasure uses it to cap the height, and OnDraw shrinks
        /// the dots below it when the content height is smaller.
        /// </summary>
        private int _maxSize;

        public PageIndicatorView(Context context)
          : base(context)
        {
            this._maxSize = Platform.Scale(5);
            int padding = Platform.Scale(3);
            this.SetPadding(padding, padding, padding, padding);
            this._paint = new Paint();
        }

        protected PageIndicatorView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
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

        public Color CurrentPageIndicatorColor
        {
            get;
            set;
        }

        public Color PageIndicatorColor
        {
            get;
            set;
        }

        public int Pages
        {
            get
            {
                return this._pages;
            }
            set
            {
                // An equal value returns early, so repeated assignments do not schedule a redraw.
                if (this._pages == value)
                    return;
                this._pages = value;
                this.Invalidate();
            }
        }

        public int CurrentPage
        {
            get
            {
                return this._currentPage;
            }
            set
            {
                if (this._currentPage == value)
                    return;
                this._currentPage = value;
                this.Invalidate();
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);
            // Unless the parent fixes the height exactly, the view asks for no more than one dot
            // plus vertical padding, so it stays a thin strip. The width always takes the full
            // spec size.
            if (MeasureSpec.GetMode(heightMeasureSpec) != MeasureSpecMode.Exactly)
                height = Math.Min(height, this._maxSize + this.PaddingTop + this.PaddingBottom);
            this.SetMeasuredDimension(width, height);
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            Rectangle bounds = new Rectangle(this.PaddingLeft, this.PaddingTop, this.Width - this.PaddingLeft - this.PaddingRight, this.Height - this.PaddingTop - this.PaddingBottom);
            // The dot size is the smaller of the maximum and the content height, so dots stay
            // round and fit vertically.
            int dotSize = Math.Min(this._maxSize, bounds.Height);
            int spacing = Platform.Scale(3);
            // The row is centred horizontally. Example: bounds 100 wide and 20 high, dotSize 10
            // and spacing 6 with three pages give totalWidth 3*10+2*6 = 42. The first centre is
            // then at left + 29 + 5 = left + 34, and each later centre is 16 further right.
            int totalWidth = this.Pages * dotSize + (this.Pages - 1) * spacing;
            float radius = (float)dotSize / 2f;
            float x = (float)bounds.Left + (float)(bounds.Width - totalWidth) / 2f + radius;
            float y = (float)bounds.Top + (float)(bounds.Height - dotSize) / 2f + radius;
            // With Pages at zero the loop never runs and nothing is drawn. A CurrentPage outside
            // 0..Pages-1 leaves every dot in PageIndicatorColor.
            for (int index = 0; index < this.Pages; ++index)
            {
                this._paint.Color = index == this.CurrentPage ? this.CurrentPageIndicatorColor : this.PageIndicatorColor;
                canvas.DrawCircle(x, y, radius, this._paint);
                x += (float)(dotSize + spacing);
            }
        }
    }
}
