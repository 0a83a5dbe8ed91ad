// Stand-in for the Renvaren.UIElements toolkit library: basic elements (rectangle, panel, scroll view, label,
// image, button, numeric box).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Renvaren.Drawing;

namespace Renvaren.UIElements
{
    public class UIRectangle : UIElement { }

    /// <summary>An element with a text.</summary>
    public class UIControl : UIRectangle
    {
        private string m_text = string.Empty;
        public virtual string Text
        {
            get { return m_text; }
            set { value = value ?? string.Empty; if (m_text != value) { m_text = value; OnTextChanged(EventArgs.Empty); Invalidate(); } }
        }
        public Alignment TextAlignment { get; set; } = Alignment.MiddleLeft;
    }

    public class UIPanel : UIControl
    {
        public ScrollDirection AllowedScrollDirection { get; set; }
        protected override void OnResize(Size newSize) { base.OnResize(newSize); }
    }

    public class UIScrollIndicator : UIElement
    {
        public int MinimalThumbSize { get; set; } = 20;
    }

    /// <summary>A panel whose content can be larger than itself and is moved by the scroll position.</summary>
    public class UIScrollView : UIPanel
    {
        private Point m_scroll;
        private Point m_dragStart;
        private Point m_dragScroll;
        private bool m_dragging;
        private bool m_down;
        private bool m_thumb;

        public UIScrollView()
        {
            VerticalScroller = new UIScrollIndicator { Width = 6 };
            HorizontalScroller = new UIScrollIndicator { Height = 6 };
            ClipContentArea = true;
        }

        public UIElement VerticalScroller { get; }
        public UIElement HorizontalScroller { get; }
        public int TouchScrollFriction { get; set; } = 10;
        public int TouchScrollSensitivity { get; set; } = 10;
        public BounceMode BounceMode { get; set; }
        public ScrollBarsMode ScrollBarsMode { get; set; } = ScrollBarsMode.AutoHide;
        public ScrollBars ScrollBarsVisibility { get; set; } = ScrollBars.Vertical;
        public int HorizontalScrollBarSize { get { return HorizontalScroller.Height; } set { HorizontalScroller.Height = value; } }
        public int VerticalScrollBarSize { get { return VerticalScroller.Width; } set { VerticalScroller.Width = value; } }
        public bool AutoEnsureVisible { get; set; } = true;
        public event UIScrollEventHandler TouchScroll;

        /// <summary>Size of the scrolled content; by default the extent of the children.</summary>
        public virtual Size DocumentSize
        {
            get
            {
                int w = 0, h = 0;
                foreach (UIElement c in Children) { w = Math.Max(w, c.Bounds.Right); h = Math.Max(h, c.Bounds.Bottom); }
                return new Size(w, h);
            }
        }

        public Point ScrollPosition
        {
            get { return m_scroll; }
            set { SetScrollPosition(value, false); }
        }

        public void SetScrollPosition(Point p, bool notify)
        {
            Size doc = DocumentSize;
            p.X = Math.Max(0, Math.Min(p.X, doc.Width - Width));
            p.Y = Math.Max(0, Math.Min(p.Y, doc.Height - Height));
            if (p == m_scroll) return;
            Point old = m_scroll;
            m_scroll = p;
            Invalidate();
            if (notify) OnTouchScroll(new UIScrollEventArgs(ScrollType.EndScroll, old, p));
        }

        protected internal override void OnTouchScroll(UIScrollEventArgs e)
        {
            base.OnTouchScroll(e);
            TouchScroll?.Invoke(this, e);
        }

        protected void HideAutoScrollers() { Invalidate(); }

        public void EnsureVisible(Rectangle r)
        {
            Point p = m_scroll;
            if (r.Top < p.Y) p.Y = r.Top; else if (r.Bottom > p.Y + Height) p.Y = r.Bottom - Height;
            if (r.Left < p.X) p.X = r.Left; else if (r.Right > p.X + Width) p.X = r.Right - Width;
            SetScrollPosition(p, true);
        }

        public virtual bool EnsureVisible(UIElement e) { if (e == null) return false; EnsureVisible(e.Bounds); return true; }

        protected override void PaintChildren(UIPaintEventArgs e, Point offset)
        {
            base.PaintChildren(e, new Point(offset.X - m_scroll.X, offset.Y - m_scroll.Y));
            Size doc = DocumentSize;
            if (ScrollBarsMode != ScrollBarsMode.Hidden && doc.Height > Height && Height > 0)
            {
                int th = Math.Max(((UIScrollIndicator)VerticalScroller).MinimalThumbSize, Height * Height / doc.Height);
                int ty = (Height - th) * m_scroll.Y / Math.Max(1, doc.Height - Height);
                using (var b = new SolidBrush(Color.FromArgb(0x80, 0x20, 0x20, 0x20)))
                    e.Graphics.FillRectangle(b, offset.X + Width - VerticalScrollBarSize, offset.Y + ty, VerticalScrollBarSize - 2, th);
            }
        }

        public override UIElement GetChildAtPoint(Point pt)
        {
            pt.Offset(m_scroll);
            return base.GetChildAtPoint(pt);
        }

        protected override void OnMouseDown(UIMouseEventArgs e)
        {
            base.OnMouseDown(e);
            m_down = true; m_dragging = false; m_dragStart = e.Location; m_dragScroll = m_scroll;
            // A press on the scroll bar's strip drags the thumb: the content moves the other way than under a finger.
            m_thumb = ScrollBarsMode != ScrollBarsMode.Hidden && DocumentSize.Height > Height && e.X >= Width - 2 * VerticalScrollBarSize;
        }

        protected internal override void OnMouseMove(UIMouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!m_down) return;
            int dx = e.X - m_dragStart.X, dy = e.Y - m_dragStart.Y;
            if (!m_dragging && Math.Abs(dx) + Math.Abs(dy) > SystemInformation.DragSize.Height) m_dragging = true;
            if (m_dragging)
            {
                Point old = m_scroll;
                if (m_thumb) SetScrollPosition(new Point(m_dragScroll.X, m_dragScroll.Y + dy * DocumentSize.Height / Math.Max(1, Height)), false);
                else SetScrollPosition(new Point(m_dragScroll.X - dx, m_dragScroll.Y - dy), false);
                OnTouchScroll(new UIScrollEventArgs(ScrollType.Scroll, old, m_scroll));
            }
        }

        protected internal override void OnMouseUp(UIMouseEventArgs e)
        {
            m_down = false;
            if (m_dragging) { IsPressed = false; m_dragging = false; OnTouchScroll(new UIScrollEventArgs(ScrollType.EndScroll, m_dragScroll, m_scroll)); return; }
            base.OnMouseUp(e);
        }

        /// <summary>True while the last press turned into a drag.</summary>
        protected bool IsDragging => m_dragging;

        protected internal override void OnMouseWheel(UIMouseEventArgs e)
        {
            Point old = m_scroll;
            SetScrollPosition(new Point(m_scroll.X, m_scroll.Y - e.Delta / 4), false);
            if (old == m_scroll) base.OnMouseWheel(e);
            else OnTouchScroll(new UIScrollEventArgs(ScrollType.EndScroll, old, m_scroll));
        }
    }

    /// <summary>Text colour used in one state of an element (disabled, pressed).</summary>
    public class UITextAppearance
    {
        public UITextAppearance(Color foreColor) { ForeColor = foreColor; }
        public Color ForeColor { get; set; }
    }

    public class UILabel : UIControl
    {
        private SolidBrush m_foreBrush;
        public UILabel() { TextAlignment = Alignment.TopLeft; }
        public bool WordWrap { get; set; } = true;
        public bool AutoEllipsis { get; set; }
        public bool AutoSize { get; set; }
        public UITextAppearance DisabledText { get; } = new UITextAppearance(SystemColors.GrayText);
        public virtual string TextFormat { get; set; }
        public string DisplayText => string.IsNullOrEmpty(TextFormat) || string.IsNullOrEmpty(Text) ? Text : string.Format(CultureInfo.CurrentCulture, TextFormat, Text);
        public Font DrawFont => Font;
        public Brush DrawForeBrush
        {
            get
            {
                Color c = Enabled ? ForeColor : DisabledText.ForeColor;
                if (m_foreBrush == null || m_foreBrush.Color != c) { m_foreBrush?.Dispose(); m_foreBrush = new SolidBrush(c); }
                return m_foreBrush;
            }
        }

        protected DrawStringOptions DrawOptions => DrawStringOptions.NoPrefix | (AutoEllipsis ? DrawStringOptions.EllipsisEnd : 0) | (WordWrap ? DrawStringOptions.WordWrap : DrawStringOptions.SingleLine);

        protected internal override Size MeasureContentSize(Graphics gx, Size availableSize)
        {
            string t = DisplayText;
            if (string.IsNullOrEmpty(t)) t = " ";
            int w = availableSize.Width > 0 && WordWrap ? availableSize.Width : int.MaxValue / 2;
            SizeF s = gx.MeasureString(t, Font, w);
            return new Size((int)Math.Ceiling(s.Width), (int)Math.Ceiling(s.Height));
        }

        protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
        {
            e.Graphics.DrawAlignedString(DisplayText, DrawFont, DrawForeBrush, null, rect, TextAlignment, DrawOptions);
        }
    }

    public class UIImage : UIControl
    {
        private Image m_image;
        public Image Image { get { return m_image; } set { m_image = value; Invalidate(); } }
        public Image DefaultImage { get; set; }
        public ImageSizeMode ImageSizeMode { get; set; }
        public Alignment ImageAlignment { get; set; } = Alignment.MiddleCenter;

        protected internal override Size MeasureContentSize(Graphics gx, Size availableSize)
        {
            Image img = m_image ?? DefaultImage;
            return img != null && Layout.Height == 0 ? img.Size : base.MeasureContentSize(gx, availableSize);
        }

        protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
        {
            Image img = m_image ?? DefaultImage;
            if (img == null) return;
            Rectangle r;
            switch (ImageSizeMode)
            {
                case ImageSizeMode.Stretch: r = rect; break;
                case ImageSizeMode.Zoom:
                case ImageSizeMode.Fit:
                case ImageSizeMode.UniformToFill:
                    float f = ImageSizeMode == ImageSizeMode.UniformToFill ? Math.Max((float)rect.Width / img.Width, (float)rect.Height / img.Height)
                        : Math.Min((float)rect.Width / img.Width, (float)rect.Height / img.Height);
                    e.Graphics.SetClip(rect, System.Drawing.Drawing2D.CombineMode.Intersect);
                    Size s = new Size((int)(img.Width * f), (int)(img.Height * f));
                    r = new Rectangle(rect.X + (rect.Width - s.Width) / 2, rect.Y + (rect.Height - s.Height) / 2, s.Width, s.Height);
                    break;
                default:
                    r = new Rectangle(rect.X + (rect.Width - img.Width) / 2, rect.Y + (rect.Height - img.Height) / 2, img.Width, img.Height);
                    break;
            }
            e.Graphics.DrawImage(img, r);
        }
    }

    public class UIButton : UIControl
    {
        public UIButton() { TextAlignment = Alignment.MiddleCenter; IsFocusable = true; }
        public Image Image { get; set; }
        public Alignment ImageAlignment { get; set; } = Alignment.MiddleLeft;
        public TextImageRelation TextImageRelation { get; set; } = TextImageRelation.ImageBeforeText;
        public Thickness TextPadding { get; set; }
        public UIBrush NormalBackground { get => Background; set => Background = value; }
        public UITextAppearance PressedText { get; } = new UITextAppearance(Color.Empty);
        public int PressedContentOffset { get; set; }

        protected internal override void OnPaintBackground(UIPaintEventArgs e, Point p)
        {
            if (IsPressed && !PressedBackground.IsEmpty)
            {
                PressedBackground.Fill(e.Graphics, new Rectangle(p, Size));
                return;
            }
            base.OnPaintBackground(e, p);
        }

        protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
        {
            Thickness pad = Padding;
            rect = new Rectangle(rect.X + pad.Left, rect.Y + pad.Top, rect.Width - pad.Horizontal, rect.Height - pad.Vertical);
            if (IsPressed) rect.Offset(PressedContentOffset, PressedContentOffset);
            if (Image != null)
            {
                Rectangle ir = new Rectangle(rect.X, rect.Y + (rect.Height - Image.Height) / 2, Image.Width, Image.Height);
                int h = (int)ImageAlignment & 3;
                if (h == 0) ir.X = rect.X + (rect.Width - Image.Width) / 2; else if (h == 3) ir.X = rect.Right - Image.Width;
                e.Graphics.DrawImage(Image, ir);
                if (TextImageRelation == TextImageRelation.ImageBeforeText && h == 1) { rect.X += Image.Width; rect.Width -= Image.Width; }
            }
            var tp = TextPadding;
            rect = new Rectangle(rect.X + tp.Left, rect.Y + tp.Top, rect.Width - tp.Horizontal, rect.Height - tp.Vertical);
            Color c = IsPressed && !PressedText.ForeColor.IsEmpty ? PressedText.ForeColor : ForeColor;
            using (var b = new SolidBrush(c)) e.Graphics.DrawAlignedString(Text, Font, b, null, rect, TextAlignment, DrawStringOptions.EllipsisEnd | DrawStringOptions.NoPrefix);
        }
    }
}
