// Stand-in for the Renvaren.UIElements toolkit library: layout values, brushes, event arguments and helpers.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MobileCrm")]

namespace Renvaren.UIElements
{
    public enum HAlignment { Middle = 0, Center = 0, Left = 1, Right = 2, Stretch = 3, Fill = 3 }
    public enum VAlignment { Middle = 0, Center = 0, Top = 1, Bottom = 2, Stretch = 3 }

    [Flags]
    public enum ElementAnchor { None = 0, Left = 1, Top = 2, Right = 4, Bottom = 8, Fill = 15 }

    [Flags]
    public enum ElementInternalFlags { None = 0, Updated = 1, Template = 2 }

    public enum ScrollType { None, BeginScroll, Scroll, EndScroll, ScrollEnd, ScrollHorizontal, ScrollVertical }
    [Flags]
    public enum ScrollDirection { None = 0, Horizontal = 1, Vertical = 2, Both = 3 }
    public enum BounceMode { None, Both, Directional, Vertical, Horizontal }
    public enum ScrollBarsMode { Visible, AlwaysVisible, AutoHide, Hidden }
    public enum ImageSizeMode { Normal, Default = Normal, Stretch, Zoom, Center, Fit, UniformFill = Fit, UniformToFill, AdjustToBounds = Stretch }
    public enum TextImageRelation { Overlay, ImageBeforeText, TextBeforeImage, ImageAboveText, TextAboveImage }

    /// <summary>Widths of the four sides of a box.</summary>
    public struct Thickness : IEquatable<Thickness>
    {
        public Thickness(int all) : this(all, all, all, all) { }
        public Thickness(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
        public int Horizontal => Left + Right;
        public int Vertical => Top + Bottom;
        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => Left ^ (Top << 8) ^ (Right << 16) ^ (Bottom << 24);
        public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
        public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
    }

    /// <summary>Places an element in its parent: alignment on each axis, margins and size.</summary>
    public struct ElementLayout
    {
        public ElementLayout(HAlignment h, VAlignment v, int left, int top, int right, int bottom, int width, int height)
        {
            HorizontalAlignment = h; VerticalAlignment = v; Margin = new Thickness(left, top, right, bottom); Width = width; Height = height;
        }
        public ElementLayout(ElementAnchor anchor)
        {
            bool l = (anchor & ElementAnchor.Left) != 0, r = (anchor & ElementAnchor.Right) != 0;
            bool t = (anchor & ElementAnchor.Top) != 0, b = (anchor & ElementAnchor.Bottom) != 0;
            HorizontalAlignment = l && r ? HAlignment.Stretch : r ? HAlignment.Right : HAlignment.Left;
            VerticalAlignment = t && b ? VAlignment.Stretch : b ? VAlignment.Bottom : VAlignment.Top;
            Margin = new Thickness(0); Width = 0; Height = 0;
        }
        public HAlignment HorizontalAlignment { get; set; }
        public VAlignment VerticalAlignment { get; set; }
        public Thickness Margin { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>Bounds of the element in a parent of the given size.</summary>
        public Rectangle GetBounds(Size parent)
        {
            Thickness m = Margin;
            int x, w, y, h;
            switch (HorizontalAlignment)
            {
                case HAlignment.Stretch: x = m.Left; w = parent.Width - m.Left - m.Right; break;
                case HAlignment.Right: w = Width; x = parent.Width - m.Right - w; break;
                case HAlignment.Center: w = Width; x = m.Left + (parent.Width - m.Left - m.Right - w) / 2; break;
                default: x = m.Left; w = Width; break;
            }
            switch (VerticalAlignment)
            {
                case VAlignment.Stretch: y = m.Top; h = parent.Height - m.Top - m.Bottom; break;
                case VAlignment.Bottom: h = Height; y = parent.Height - m.Bottom - h; break;
                case VAlignment.Middle: h = Height; y = m.Top + (parent.Height - m.Top - m.Bottom - h) / 2; break;
                default: y = m.Top; h = Height; break;
            }
            return new Rectangle(x, y, Math.Max(0, w), Math.Max(0, h));
        }

        /// <summary>Bounds of the element in a parent placed at the given rectangle.</summary>
        public Rectangle GetBounds(Rectangle parent)
        {
            Rectangle r = GetBounds(parent.Size);
            r.Offset(parent.Location);
            return r;
        }
    }

    /// <summary>Fills a background: a colour, a gradient or an image.</summary>
    public class UIBrush
    {
        public UIBrush() { }
        public UIBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        public Renvaren.Drawing.GradientColor Gradient { get; set; }
        public Image Image { get; set; }
        public Color BackColor { get => Color; set => Color = value; }
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderThickness { get; set; }
        public bool IsEmpty => Color.A == 0 && Gradient == null && Image == null && BorderThickness == 0;
        /// <summary>Clears the brush, so it draws nothing and the normal background shows.</summary>
        public void MakeNULL() { Color = Color.Empty; Gradient = null; Image = null; BorderThickness = 0; }

        public void Fill(Graphics g, Rectangle r)
        {
            if (Gradient != null) Gradient.Fill(g, r);
            else if (Color.A != 0) using (var b = new SolidBrush(Color)) g.FillRectangle(b, r);
            if (Image != null) g.DrawImage(Image, r);
            if (BorderThickness > 0) using (var p = new Pen(BorderColor, BorderThickness)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
    }

    public class ImageBrushProperties
    {
        public Image Image { get; set; }
        public ImageLayout Layout { get; set; }
    }

    public class UIMouseEventArgs : MouseEventArgs
    {
        public UIMouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta) : base(button, clicks, x, y, delta) { }
        public UIMouseEventArgs(MouseEventArgs e) : base(e.Button, e.Clicks, e.X, e.Y, e.Delta) { }
        public bool Handled { get; set; }
    }

    public class UIPaintEventArgs : PaintEventArgs
    {
        public UIPaintEventArgs(Graphics g, Rectangle clip) : base(g, clip) { }
    }

    public class UIScrollEventArgs : EventArgs
    {
        public UIScrollEventArgs(ScrollType type, Point oldPosition, Point newPosition) { Type = type; OldScrollPosition = oldPosition; NewScrollPosition = newPosition; }
        public ScrollType Type { get; }
        public Point OldScrollPosition { get; }
        public Point NewScrollPosition { get; }
    }
    public delegate void UIScrollEventHandler(object sender, UIScrollEventArgs e);

    public class UIInvalidateEventArgs : EventArgs
    {
        public UIInvalidateEventArgs(Rectangle rect) { InvalidRect = rect; }
        public Rectangle InvalidRect { get; }
    }
    public delegate void UIInvalidateEventHandler(object sender, UIInvalidateEventArgs e);

    public class UIElementIndexEventArgs : EventArgs
    {
        public UIElementIndexEventArgs(UIElement element, int index) { Element = element; Index = index; }
        public UIElement Element { get; }
        public int Index { get; }
    }

    public class SelectTemplateEventArgs : EventArgs
    {
        public SelectTemplateEventArgs(object data, int index) { DataItem = data; Index = index; }
        public object DataItem { get; }
        public int Index { get; }
        /// <summary>The template chosen to draw the row.</summary>
        public UIElement UIControl { get; set; }
    }
    public delegate void SelectTemplateEventHandler(object sender, SelectTemplateEventArgs e);

    /// <summary>Chooses the template element for each row of a list.</summary>
    public class DataTemplateSelector
    {
        public event SelectTemplateEventHandler SelectTamplate;
        public virtual UIElement SelectTemplate(object data, int index)
        {
            var e = new SelectTemplateEventArgs(data, index);
            SelectTamplate?.Invoke(this, e);
            return e.UIControl;
        }
    }

    /// <summary>Wraps a list so each binding of it gets its own currency manager.</summary>
    public class DataSourceList : IList
    {
        private readonly IList m_list;
        public DataSourceList(IList list) { m_list = list; }
        public object this[int index] { get => m_list[index]; set => m_list[index] = value; }
        public bool IsReadOnly => m_list.IsReadOnly;
        public bool IsFixedSize => m_list.IsFixedSize;
        public int Count => m_list.Count;
        public object SyncRoot => m_list.SyncRoot;
        public bool IsSynchronized => m_list.IsSynchronized;
        public int Add(object value) => m_list.Add(value);
        public void Clear() => m_list.Clear();
        public bool Contains(object value) => m_list.Contains(value);
        public void CopyTo(Array array, int index) => m_list.CopyTo(array, index);
        public IEnumerator GetEnumerator() => m_list.GetEnumerator();
        public int IndexOf(object value) => m_list.IndexOf(value);
        public void Insert(int index, object value) => m_list.Insert(index, value);
        public void Remove(object value) => m_list.Remove(value);
        public void RemoveAt(int index) => m_list.RemoveAt(index);
    }

    /// <summary>Reads the item at a fixed index of a row: a list, or a row with an int indexer.</summary>
    public class IndexPropertyDescriptor : PropertyDescriptor
    {
        private readonly int m_index;
        public IndexPropertyDescriptor(int index) : base("[" + index + "]", null) { m_index = index; }
        public override Type ComponentType => typeof(IList);
        public override bool IsReadOnly => false;
        public override Type PropertyType => typeof(object);
        public override bool CanResetValue(object component) => false;
        public override object GetValue(object component)
        {
            var l = component as IList;
            if (l == null)
                return component?.GetType().GetProperty("Item", new[] { typeof(int) })?.GetValue(component, new object[] { m_index });
            return m_index < l.Count ? l[m_index] : null;
        }
        public override void ResetValue(object component) { }
        public override void SetValue(object component, object value) { if (component is IList l) l[m_index] = value; }
        public override bool ShouldSerializeValue(object component) => false;
    }

    /// <summary>Screen scaling of design coordinates.</summary>
    public static class Constants
    {
        private static SizeF? s_scale;
        public static SizeF ScaleFactor
        {
            get
            {
                if (s_scale == null)
                {
                    try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) s_scale = new SizeF(g.DpiX / 96f, g.DpiY / 96f); }
                    catch { s_scale = new SizeF(1, 1); }
                }
                return s_scale.Value;
            }
        }
        public static int DPIScaleX(int x) => (int)Math.Round(x * ScaleFactor.Width);
        public static int DPIScaleY(int y) => (int)Math.Round(y * ScaleFactor.Height);
    }

}
