// Stand-in for the Renvaren.UIElements toolkit library: the element tree (layout, painting, mouse, focus, binding).
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Renvaren.Drawing;

namespace Renvaren.UIElements
{
    public interface IElementBindingValueConverter
    {
        object Format(object value, Type targetType, object parameter, CultureInfo culture);
        object Parse(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>Binds a property of an element to a member of its data context.</summary>
    public class ElementBinding
    {
        public ElementBinding(string propertyName, string dataMember) : this(propertyName, dataMember, null) { }
        public ElementBinding(string propertyName, string dataMember, IElementBindingValueConverter converter)
        {
            PropertyName = propertyName; DataMember = dataMember; Converter = converter;
        }
        public string PropertyName { get; }
        public string DataMember { get; }
        public IElementBindingValueConverter Converter { get; set; }
        public DataSourceUpdateMode DataSourceUpdateMode { get; set; } = DataSourceUpdateMode.OnValidation;
        public ControlUpdateMode ControlUpdateMode { get; set; } = ControlUpdateMode.OnPropertyChanged;
        public bool FormattingEnabled { get; set; }
        public Func<string, PropertyDescriptor> GetCustomPropertyDescriptor { get; set; }
        public UIElement Element { get; internal set; }

        /// <summary>Reads the member from the current item of the data context and sets the element property.</summary>
        public void ReadValue()
        {
            UIElement el = Element;
            if (el == null) return;
            object source = el.DataContext;
            object current = source;
            if (source is IList || source is IListSource)
            {
                var bm = el.BindingContext[source];
                current = bm.Count > 0 && bm.Position >= 0 ? bm.Current : null;
            }
            object value = current;
            if (current != null && !string.IsNullOrEmpty(DataMember))
            {
                PropertyDescriptor pd = GetCustomPropertyDescriptor != null ? GetCustomPropertyDescriptor(DataMember) : null;
                if (pd == null) pd = TypeDescriptor.GetProperties(current).Find(DataMember, true);
                value = pd != null ? pd.GetValue(current) : null;
            }
            else if (current == null) value = null;
            PropertyDescriptor target = TypeDescriptor.GetProperties(el).Find(PropertyName, false);
            if (target == null) return;
            if (Converter != null) value = Converter.Format(value, target.PropertyType, null, CultureInfo.CurrentCulture);
            if (value != null && !target.PropertyType.IsInstanceOfType(value))
            {
                if (target.PropertyType == typeof(string)) value = Convert.ToString(value, CultureInfo.CurrentCulture);
                else { try { value = Convert.ChangeType(value, target.PropertyType, CultureInfo.CurrentCulture); } catch { return; } }
            }
            target.SetValue(el, value);
        }
    }

    public class ElementBindingCollection : Collection<ElementBinding>
    {
        private readonly UIElement m_owner;
        internal ElementBindingCollection(UIElement owner) { m_owner = owner; }
        protected override void InsertItem(int index, ElementBinding item)
        {
            item.Element = m_owner; base.InsertItem(index, item);
            if (m_owner.DataContext != null) item.ReadValue();
        }
    }

    /// <summary>A light-weight visual element drawn by its host control.</summary>
    public class UIElement : IDisposable
    {
        public class UIElementCollection : Collection<UIElement>
        {
            private readonly UIElement m_owner;
            public UIElementCollection(UIElement owner) { m_owner = owner; }
            protected override void InsertItem(int index, UIElement item)
            {
                item.Parent?.Children.Remove(item);
                base.InsertItem(index, item);
                item.SetParent(m_owner);
                m_owner.OnControlAdded(new UIElementIndexEventArgs(item, index));
                m_owner.PerformLayout();
            }
            protected override void RemoveItem(int index)
            {
                UIElement item = this[index];
                base.RemoveItem(index);
                item.SetParent(null);
                m_owner.PerformLayout();
            }
            protected override void ClearItems()
            {
                foreach (var c in this) c.SetParent(null);
                base.ClearItems();
                m_owner.PerformLayout();
            }
            protected override void SetItem(int index, UIElement item)
            {
                this[index].SetParent(null);
                base.SetItem(index, item);
                item.SetParent(m_owner);
                m_owner.PerformLayout();
            }
        }

        private ElementLayout m_layout;
        private Rectangle m_bounds;
        private bool m_visible = true;
        private bool m_enabled = true;
        private object m_dataContext;
        private BindingContext m_bindingContext;
        private BindingManagerBase m_boundManager;
        private Color m_backColor = Color.Transparent;
        private Color m_foreColor = Color.Empty;
        private Font m_font;
        private int m_suspendLayout;
        private ElementInternalFlags m_flags;

        public UIElement()
        {
            Children = new UIElementCollection(this);
            DataBindings = new ElementBindingCollection(this);
        }

        #region Tree
        public string Name { get; set; }
        public object Tag { get; set; }
        public int TabIndex { get; set; }
        public UIElement Parent { get; private set; }
        public UIElementCollection Children { get; private set; }
        /// <summary>The control that hosts the element tree.</summary>
        public UIElementControl Host => Parent != null ? Parent.Host : m_host;
        internal UIElementControl m_host;
        /// <summary>The nearest ancestor that owns its content (a scroll view or the root).</summary>
        public UIElementControl ElementContainer => Host;
        /// <summary>Location of the element in the coordinates of its host control.</summary>
        public Point ActualLocation
        {
            get
            {
                Point p = Point.Empty;
                for (UIElement e = this; e != null; e = e.Parent)
                {
                    p.Offset(e.m_bounds.Location);
                    if (e.Parent is UIScrollView sv) p.Offset(-sv.ScrollPosition.X, -sv.ScrollPosition.Y);
                }
                return p;
            }
        }
        /// <summary>The size the element wants: its default size, or its current size when it has none.</summary>
        public Size DesiredSize { get { Size d = DefaultSize; return d.Width > 0 || d.Height > 0 ? d : m_bounds.Size; } }
        public ISite Site { get; set; }

        /// <summary>Moves the element to the end of its parent's children, so it is drawn last.</summary>
        public void BringToFront()
        {
            UIElement p = Parent;
            if (p == null || !p.Children.Contains(this)) return;
            p.Children.Remove(this);
            p.Children.Add(this);
        }

        internal void SetParent(UIElement parent)
        {
            Parent = parent;
            OnParentChanged(EventArgs.Empty);
            UpdateBindings();
        }
        protected virtual void OnParentChanged(EventArgs e) { }
        protected internal virtual void OnControlAdded(UIElementIndexEventArgs e) { }
        #endregion

        #region Layout
        public ElementLayout Layout
        {
            get { return m_layout; }
            set { m_layout = value; Parent?.PerformLayout(); if (Parent == null) UpdateBoundsFromLayout(); OnLayoutChanged(EventArgs.Empty); }
        }
        public HAlignment HorizontalAlignment { get { return m_layout.HorizontalAlignment; } set { var l = m_layout; l.HorizontalAlignment = value; Layout = l; } }
        public VAlignment VerticalAlignment { get { return m_layout.VerticalAlignment; } set { var l = m_layout; l.VerticalAlignment = value; Layout = l; } }
        public Thickness Margin { get { return m_layout.Margin; } set { var l = m_layout; l.Margin = value; Layout = l; } }
        public virtual Thickness Padding { get; set; }
        public event EventHandler LayoutChanged;
        protected virtual void OnLayoutChanged(EventArgs e) { LayoutChanged?.Invoke(this, e); }

        private void UpdateBoundsFromLayout()
        {
            if (m_layout.Width > 0 || m_layout.Height > 0) SetBounds(new Rectangle(m_bounds.Location, new Size(m_layout.Width, m_layout.Height)));
        }

        /// <summary>Bounds relative to the parent element.</summary>
        public Rectangle Bounds
        {
            get { return m_bounds; }
            set
            {
                var l = m_layout; l.Width = value.Width; l.Height = value.Height;
                l.Margin = new Thickness(value.X, value.Y, l.Margin.Right, l.Margin.Bottom);
                if (l.HorizontalAlignment != HAlignment.Stretch) l.HorizontalAlignment = HAlignment.Left;
                if (l.VerticalAlignment != VAlignment.Stretch) l.VerticalAlignment = VAlignment.Top;
                m_layout = l;
                SetBounds(value);
            }
        }
        public Point Location { get { return m_bounds.Location; } set { Bounds = new Rectangle(value, m_bounds.Size); } }
        public Size Size { get { return m_bounds.Size; } set { Bounds = new Rectangle(m_bounds.Location, value); } }
        public int Width { get { return m_bounds.Width; } set { Size = new Size(value, m_bounds.Height); } }
        public int Height { get { return m_bounds.Height; } set { Size = new Size(m_bounds.Width, value); } }
        public int Left => m_bounds.Left;
        public int Top => m_bounds.Top;
        public Rectangle ClientRectangle => new Rectangle(Point.Empty, m_bounds.Size);
        /// <summary>The client area less border and padding.</summary>
        public Rectangle ContentRectangle
        {
            get
            {
                int b = BorderThickness;
                var p = Padding;
                return new Rectangle(b + p.Left, b + p.Top, Math.Max(0, Width - 2 * b - p.Horizontal), Math.Max(0, Height - 2 * b - p.Vertical));
            }
        }
        protected internal virtual Size DefaultSize => new Size(m_layout.Width, m_layout.Height);

        internal void SetBounds(Rectangle r)
        {
            Size old = m_bounds.Size;
            m_bounds = r;
            if (old != r.Size) { OnResize(r.Size); PerformLayout(); }
            Invalidate();
        }

        protected virtual void OnResize(Size newSize) { }

        public void SuspendLayout() { m_suspendLayout++; }
        public void ResumeLayout() { ResumeLayout(true); }
        public void ResumeLayout(bool performLayout) { if (m_suspendLayout > 0) m_suspendLayout--; if (performLayout) PerformLayout(); }
        public void UpdateLayout() { PerformLayout(); }

        /// <summary>Places the children by their layout inside the content area.</summary>
        public virtual void PerformLayout()
        {
            if (m_suspendLayout > 0) return;
            Size area = GetLayoutArea();
            foreach (UIElement c in Children)
            {
                Rectangle r = c.m_layout.GetBounds(area);
                if (c.m_layout.VerticalAlignment != VAlignment.Stretch && c.m_layout.Height == 0)
                {
                    Size s = c.MeasureContentSize(area);
                    r.Height = s.Height;
                }
                c.SetBounds(r);
            }
        }

        protected virtual Size GetLayoutArea() => m_bounds.Size;

        public Size MeasureContentSize(Size availableSize)
        {
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp)) return MeasureContentSize(g, availableSize);
        }

        protected internal virtual Size MeasureContentSize(Graphics gx, Size availableSize)
        {
            Rectangle r = m_layout.GetBounds(availableSize);
            return new Size(r.Width, m_layout.Height > 0 ? m_layout.Height : r.Height);
        }

        public bool IsScaled { get; private set; }
        /// <summary>Scales by factor; fonts are given in points, so fontFactor leaves them as they are.</summary>
        public void Scale(SizeF factor, SizeF fontFactor) { Scale(factor); }
        public void Scale(SizeF factor)
        {
            if (IsScaled) return;
            ScaleElement(factor, BoundsSpecified.All);
            IsScaled = true;
            foreach (UIElement c in Children) c.Scale(factor);
        }
        protected virtual void ScaleElement(SizeF factor, BoundsSpecified specified)
        {
            var l = m_layout; var m = l.Margin;
            l.Margin = new Thickness((int)(m.Left * factor.Width), (int)(m.Top * factor.Height), (int)(m.Right * factor.Width), (int)(m.Bottom * factor.Height));
            l.Width = (int)(l.Width * factor.Width); l.Height = (int)(l.Height * factor.Height);
            m_layout = l;
            Parent?.PerformLayout();
        }
        #endregion

        #region Appearance
        public bool Visible { get { return m_visible; } set { if (m_visible != value) { m_visible = value; Parent?.PerformLayout(); Invalidate(); OnVisibleChanged(EventArgs.Empty); } } }
        public event EventHandler VisibleChanged;
        protected virtual void OnVisibleChanged(EventArgs e) { VisibleChanged?.Invoke(this, e); }
        public bool Enabled { get { return m_enabled && (Parent == null || Parent.Enabled); } set { m_enabled = value; Invalidate(); } }
        public virtual Color BackColor { get { return m_backColor; } set { m_backColor = value; Invalidate(); } }
        public virtual Color ForeColor { get { return m_foreColor.IsEmpty ? (Parent != null ? Parent.ForeColor : (Host != null ? Host.ForeColor : SystemColors.ControlText)) : m_foreColor; } set { m_foreColor = value; Invalidate(); } }
        public virtual Font Font { get { return m_font ?? (Parent != null ? Parent.Font : Host != null ? Host.Font : Control.DefaultFont); } set { m_font = value; Invalidate(); OnFontChanged(EventArgs.Empty); } }
        protected virtual void OnFontChanged(EventArgs e) { }
        public int BorderThickness { get; set; }
        public Color BorderColor { get; set; } = Color.Gray;
        public int RoundedCornerRadius { get; set; }
        public RoundedCornerStyles RoundedCornerStyles { get; set; } = RoundedCornerStyles.All;
        public UIBrush Background { get; set; } = new UIBrush();
        public UIBrush FocusedBackground { get; set; } = new UIBrush();
        public UIBrush PressedBackground { get; set; } = new UIBrush();
        public UIBrush DisabledBackground { get; set; } = new UIBrush();
        public bool ClipContentArea { get; set; }
        public bool IsHitTestVisible { get; set; } = true;
        public bool IsFocusable { get; set; }
        public bool IsTemplate => HasFlags(ElementInternalFlags.Template);
        public bool HasFlags(ElementInternalFlags f) => (m_flags & f) == f;
        public void SetFlags(ElementInternalFlags f, bool on) { m_flags = on ? m_flags | f : m_flags & ~f; }
        #endregion

        #region Painting
        public bool DoInvalidate { get; set; } = true;
        public bool CanInvalidate => DoInvalidate && Host != null;
        public event UIInvalidateEventHandler Invalidated;

        public void Invalidate() { Invalidate(ClientRectangle); }
        public void Invalidate(Rectangle rect)
        {
            Invalidated?.Invoke(this, new UIInvalidateEventArgs(rect));
            if (!DoInvalidate) return;
            if (Parent != null) { rect.Offset(m_bounds.Location); Parent.InvalidateChild(this, rect); }
            else m_host?.RequestRepaint();
        }
        protected virtual void InvalidateChild(UIElement child, Rectangle rect) { Invalidate(rect); }

        /// <summary>Paints the element and its children with the element's top-left at offset.</summary>
        public void Paint(UIPaintEventArgs e, Point offset)
        {
            if (!m_visible) return;
            Rectangle rect = new Rectangle(offset, m_bounds.Size);
            if (!e.ClipRectangle.IntersectsWith(rect) && rect.Width > 0) return;
            Graphics g = e.Graphics;
            var state = g.Save();
            if (ClipContentArea) g.IntersectClip(rect);
            // The background is painted in the parent's coordinates, as the toolkit does: p is the element's bounds' location.
            g.TranslateTransform(offset.X - m_bounds.X, offset.Y - m_bounds.Y);
            OnPaintBackground(e, m_bounds.Location);
            g.TranslateTransform(m_bounds.X - offset.X, m_bounds.Y - offset.Y);
            OnPaint(e, rect);
            PaintChildren(e, offset);
            g.Restore(state);
        }

        protected virtual void PaintChildren(UIPaintEventArgs e, Point offset)
        {
            foreach (UIElement c in Children)
                c.Paint(e, new Point(offset.X + c.m_bounds.X, offset.Y + c.m_bounds.Y));
        }

        protected internal virtual void OnPaintBackground(UIPaintEventArgs e, Point p)
        {
            Rectangle r = new Rectangle(p, m_bounds.Size);
            UIBrush brush = !Enabled && !DisabledBackground.IsEmpty ? DisabledBackground : Focused && !FocusedBackground.IsEmpty ? FocusedBackground : Background;
            Graphics g = e.Graphics;
            if (RoundedCornerRadius > 0)
            {
                using (var path = GraphicsEx.CreateRoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), RoundedCornerRadius, RoundedCornerStyles))
                {
                    if (BackColor.A != 0) using (var b = new SolidBrush(BackColor)) g.FillPath(b, path);
                    if (BorderThickness > 0) using (var pen = new Pen(BorderColor, BorderThickness)) g.DrawPath(pen, path);
                }
                return;
            }
            if (BackColor.A != 0) using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, r);
            brush?.Fill(g, r);
            if (BorderThickness > 0)
                using (var pen = new Pen(BorderColor, BorderThickness)) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        protected virtual void OnPaint(UIPaintEventArgs e, Rectangle rect) { }
        #endregion

        #region Mouse, keyboard and focus
        public event EventHandler<UIMouseEventArgs> Click;
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseUp;
        public event MouseEventHandler MouseMove;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event KeyPressEventHandler KeyPress;
        public event EventHandler GotFocus;
        public event EventHandler LostFocus;
        public event EventHandler TextChanged;

        public bool Capture { get; set; }
        public bool IsPressed { get; protected set; }

        /// <summary>The deepest visible child under a point of this element's client area.</summary>
        public virtual UIElement GetChildAtPoint(Point pt)
        {
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                UIElement c = Children[i];
                if (c.m_visible && c.IsHitTestVisible && c.m_bounds.Contains(pt)) return c;
            }
            return null;
        }

        /// <summary>Converts a point of the host control to this element's coordinates.</summary>
        public Point ContentFromContainer(Point pt)
        {
            for (UIElement e = this; e != null; e = e.Parent)
            {
                pt.Offset(-e.m_bounds.X, -e.m_bounds.Y);
                if (e.Parent is UIScrollView sv) pt.Offset(sv.ScrollPosition.X, sv.ScrollPosition.Y);
            }
            return pt;
        }

        protected virtual void OnMouseDown(UIMouseEventArgs e) { IsPressed = true; Invalidate(); MouseDown?.Invoke(this, e); }
        internal void RaiseMouseDown(UIMouseEventArgs e) { OnMouseDown(e); }
        protected internal virtual void OnMouseUp(UIMouseEventArgs e)
        {
            bool click = IsPressed && ClientRectangle.Contains(e.Location);
            IsPressed = false; Invalidate();
            MouseUp?.Invoke(this, e);
            if (click) OnClick(e);
        }
        protected internal virtual void OnMouseMove(UIMouseEventArgs e) { MouseMove?.Invoke(this, e); }
        protected internal virtual void OnMouseWheel(UIMouseEventArgs e) { Parent?.OnMouseWheel(e); }
        protected virtual void OnClick(EventArgs e) { Click?.Invoke(this, e as UIMouseEventArgs ?? new UIMouseEventArgs(MouseButtons.None, 0, 0, 0, 0)); }
        public void PerformClick() { OnClick(EventArgs.Empty); }
        protected internal virtual void OnKeyDown(KeyEventArgs e) { KeyDown?.Invoke(this, e); }
        protected internal virtual void OnKeyUp(KeyEventArgs e) { KeyUp?.Invoke(this, e); }
        protected internal virtual void OnKeyPress(KeyPressEventArgs e) { KeyPress?.Invoke(this, e); }
        protected virtual void OnTextChanged(EventArgs e) { TextChanged?.Invoke(this, e); }
        protected internal virtual void OnTouchScroll(UIScrollEventArgs e) { }

        public bool Focused => Host != null && Host.FocusedElement == this && Host.ContainsFocus;
        public bool Focus()
        {
            UIElementControl h = Host;
            if (h == null) return false;
            h.SetFocusedElement(this);
            if (!h.ContainsFocus) h.Focus();
            return true;
        }
        protected internal virtual void OnGotFocus(EventArgs e) { Invalidate(); GotFocus?.Invoke(this, e); }
        protected internal virtual void OnLostFocus(EventArgs e) { Invalidate(); LostFocus?.Invoke(this, e); }
        #endregion

        #region Binding
        public ElementBindingCollection DataBindings { get; private set; }
        public object DataContext
        {
            get { return m_dataContext ?? Parent?.DataContext; }
            set { if (m_dataContext != value || m_boundManager == null) { m_dataContext = value; HookManager(); } UpdateBindings(); }
        }
        public BindingContext BindingContext
        {
            get { return m_bindingContext ?? Parent?.BindingContext ?? (m_bindingContext = new BindingContext()); }
            set { m_bindingContext = value; HookManager(); UpdateBindings(); }
        }

        private void HookManager()
        {
            if (m_boundManager != null) m_boundManager.PositionChanged -= OnBoundPositionChanged;
            m_boundManager = null;
            object dc = m_dataContext;
            if (dc is IList || dc is IListSource)
            {
                m_boundManager = BindingContext[dc];
                m_boundManager.PositionChanged += OnBoundPositionChanged;
            }
        }
        private void OnBoundPositionChanged(object sender, EventArgs e) { UpdateBindings(); }

        /// <summary>Re-reads every binding of this element and its children.</summary>
        public void UpdateBindings()
        {
            if (DataContext == null) return;
            foreach (ElementBinding b in DataBindings) b.ReadValue();
            foreach (UIElement c in Children) c.UpdateBindings();
        }
        #endregion

        public UIGraphics CreateGraphicsEx() => new UIGraphics(Host);

        /// <summary>A copy of the element and its children, with copies of its bindings, not yet placed in a tree.</summary>
        protected internal virtual UIElement CloneElement()
        {
            var c = (UIElement)MemberwiseClone();
            c.Parent = null; c.m_host = null; c.m_boundManager = null; c.m_dataContext = null; c.m_bindingContext = null;
            c.Background = Copy(Background); c.FocusedBackground = Copy(FocusedBackground); c.PressedBackground = Copy(PressedBackground);
            c.DisabledBackground = Copy(DisabledBackground); c.Children = new UIElementCollection(c); c.DataBindings = new ElementBindingCollection(c);
            foreach (ElementBinding b in DataBindings)
                c.DataBindings.Add(new ElementBinding(b.PropertyName, b.DataMember, b.Converter) { DataSourceUpdateMode = b.DataSourceUpdateMode,
                    ControlUpdateMode = b.ControlUpdateMode, FormattingEnabled = b.FormattingEnabled, GetCustomPropertyDescriptor = b.GetCustomPropertyDescriptor });
            c.SuspendLayout();
            foreach (UIElement child in Children) c.Children.Add(child.CloneElement());
            c.m_suspendLayout = m_suspendLayout;
            return c;
        }
        private static UIBrush Copy(UIBrush b) => b == null ? null : new UIBrush(b.Color) { Gradient = b.Gradient, Image = b.Image, BorderColor = b.BorderColor, BorderThickness = b.BorderThickness };

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) foreach (UIElement c in Children) c.Dispose();
        }
    }

    public static class UIElementExtensions
    {
        public static T Clone<T>(this T element) where T : UIElement => (T)element.CloneElement();
    }

    /// <summary>A graphics surface for measuring outside painting.</summary>
    public class UIGraphics : IDisposable
    {
        private readonly Bitmap m_bmp;
        public UIGraphics(Control host)
        {
            if (host != null && host.IsHandleCreated) Graphics = host.CreateGraphics();
            else { m_bmp = new Bitmap(1, 1); Graphics = Graphics.FromImage(m_bmp); }
        }
        public Graphics Graphics { get; }
        public static implicit operator Graphics(UIGraphics g) => g.Graphics;
        public SizeF MeasureString(string text, Font font) => Graphics.MeasureString(text, font);
        public void Dispose() { Graphics.Dispose(); m_bmp?.Dispose(); }
    }
}
