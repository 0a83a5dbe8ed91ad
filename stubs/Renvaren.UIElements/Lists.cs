// Stand-in for the Renvaren.UIElements toolkit library: the templated list view, roller (wheel) pickers and
// drop-down combo boxes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Renvaren.Drawing;

namespace Renvaren.UIElements
{
    public class SelectedIndexChangingEventArgs : CancelEventArgs
    {
        public SelectedIndexChangingEventArgs(int oldIndex, int newIndex) { OldIndex = oldIndex; NewIndex = newIndex; }
        public int OldIndex { get; }
        public int NewIndex { get; }
    }
    public delegate void SelectedIndexChangingEventHandler(object sender, SelectedIndexChangingEventArgs e);
    public delegate void SelectedIndexChangedEventHandler(object sender, EventArgs e);

    public class UIListItemEventArgs : EventArgs
    {
        public UIListItemEventArgs(int index, UIElement element) { Index = index; Element = element; }
        public int Index { get; }
        /// <summary>The element of the row template under the mouse, or null.</summary>
        public UIElement Element { get; }
    }

    /// <summary>A list that draws each item of its data source with a template element.</summary>
    public class UIListView : UIScrollView
    {
        private object m_dataSource;
        private int m_selectedIndex = -1;
        private List<int> m_offsets;

        public UIListView() { IsFocusable = true; }

        public object DataSource
        {
            get { return m_dataSource; }
            set { m_dataSource = value; m_selectedIndex = -1; OnDataSourceChanged(EventArgs.Empty); }
        }
        public IList Items => m_dataSource as IList ?? (m_dataSource as IListSource)?.GetList();
        public int Count => Items?.Count ?? 0;
        public event EventHandler DataSourceChanged;
        protected virtual void OnDataSourceChanged(EventArgs e)
        {
            ResetRowSizes();
            ScrollPosition = Point.Empty;
            DataSourceChanged?.Invoke(this, e);
        }

        public DataTemplateSelector DataTemplateSelector { get; set; }
        public UIElement ItemTemplate { get; set; }
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public Color SelectedBackColor { get; set; } = SystemColors.Highlight;
        public Color SelectedForeColor { get; set; } = SystemColors.HighlightText;
        public Font SelectedFont { get; set; }
        public object LoadingIndicator { get; set; }

        public event SelectedIndexChangingEventHandler SelectedIndexChanging;
        public event SelectedIndexChangedEventHandler SelectedIndexChanged;
        public event EventHandler<UIListItemEventArgs> ItemClick;

        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                if (value >= Count) value = Count - 1;
                if (value < -1) value = -1;
                if (value == m_selectedIndex) return;
                var e = new SelectedIndexChangingEventArgs(m_selectedIndex, value);
                SelectedIndexChanging?.Invoke(this, e);
                if (e.Cancel) return;
                int old = m_selectedIndex;
                m_selectedIndex = value;
                m_offsets = null; // the selected row may have a template of another height
                if (AutoEnsureVisible && value >= 0) EnsureVisible(value, 0);
                Invalidate();
                OnSelectedIndexChanged(EventArgs.Empty);
            }
        }
        protected virtual void OnSelectedIndexChanged(EventArgs e) { SelectedIndexChanged?.Invoke(this, e); }

        /// <summary>The template that draws the item at index, bound to that item.</summary>
        public virtual UIElement GetTemplate(int index)
        {
            IList items = Items;
            object data = items != null && index >= 0 && index < items.Count ? items[index] : null;
            UIElement t = DataTemplateSelector?.SelectTemplate(data, index) ?? ItemTemplate;
            if (t == null) return null;
            if (t.Parent != this) t.SetParent(this);
            t.SetFlags(ElementInternalFlags.Template, true);
            if (items != null && index >= 0 && index < items.Count)
            {
                t.BindingContext = BindingContext;
                t.DataContext = m_dataSource;
                var bm = BindingContext[m_dataSource];
                if (bm.Position != index) bm.Position = index; else t.UpdateBindings();
            }
            return t;
        }

        /// <summary>Measures rows starting at index; the size of one row when count is 1.</summary>
        public virtual Size CalculateRowSize(Graphics g, ref object rowData, int index, int count, bool selected)
        {
            UIElement t = GetTemplate(index);
            IList items = Items;
            if (items != null && index < items.Count) rowData = items[index];
            if (t == null) return Size.Empty;
            Size avail = Orientation == Orientation.Vertical ? new Size(Width, int.MaxValue / 4) : new Size(int.MaxValue / 4, Height);
            Size d = t.DefaultSize;
            Size m = t.MeasureContentSize(g, avail);
            int w = Orientation == Orientation.Vertical ? Width : Math.Max(d.Width, m.Width);
            int h = Orientation == Orientation.Vertical ? Math.Max(d.Height, m.Height) : Height;
            return new Size(w, Math.Max(1, h) * Math.Max(1, count));
        }

        public void ResetRowSizes() { m_offsets = null; Invalidate(); }

        private List<int> Offsets
        {
            get
            {
                if (m_offsets != null) return m_offsets;
                var list = new List<int> { 0 };
                int n = Count, pos = 0;
                using (var bmp = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(bmp))
                {
                    for (int i = 0; i < n; i++)
                    {
                        object data = null;
                        Size s = CalculateRowSize(g, ref data, i, 1, i == m_selectedIndex);
                        pos += Orientation == Orientation.Vertical ? s.Height : s.Width;
                        list.Add(pos);
                    }
                }
                return m_offsets = list;
            }
        }

        protected override void OnResize(Size newSize) { base.OnResize(newSize); m_offsets = null; }

        public override Size DocumentSize
        {
            get
            {
                int end = Offsets[Offsets.Count - 1];
                return Orientation == Orientation.Vertical ? new Size(Width, end) : new Size(end, Height);
            }
        }

        /// <summary>Bounds of a row in content coordinates.</summary>
        public Rectangle GetCellBounds(int rowIndex)
        {
            var o = Offsets;
            if (rowIndex < 0 || rowIndex >= o.Count - 1) return Rectangle.Empty;
            return Orientation == Orientation.Vertical
                ? new Rectangle(0, o[rowIndex], Width, o[rowIndex + 1] - o[rowIndex])
                : new Rectangle(o[rowIndex], 0, o[rowIndex + 1] - o[rowIndex], Height);
        }

        public void EnsureVisible(int row, int column) { if (row >= 0 && row < Count) EnsureVisible(GetCellBounds(row)); }

        public void Invalidate(int index)
        {
            Rectangle r = GetCellBounds(index);
            if (r.IsEmpty) return;
            r.Offset(-ScrollPosition.X, -ScrollPosition.Y);
            Invalidate(r);
        }

        public int GetIndexAt(Point pt)
        {
            pt.Offset(ScrollPosition);
            int v = Orientation == Orientation.Vertical ? pt.Y : pt.X;
            var o = Offsets;
            for (int i = 0; i < o.Count - 1; i++) if (v >= o[i] && v < o[i + 1]) return i;
            return -1;
        }

        protected override void PaintChildren(UIPaintEventArgs e, Point offset)
        {
            var o = Offsets;
            Point sp = ScrollPosition;
            for (int i = 0; i < o.Count - 1; i++)
            {
                Rectangle r = GetCellBounds(i);
                r.Offset(offset.X - sp.X, offset.Y - sp.Y);
                if (r.Bottom < offset.Y || r.Right < offset.X) continue;
                if (r.Top > offset.Y + Height || r.Left > offset.X + Width) break;
                UIElement t = GetTemplate(i);
                if (t == null) continue;
                t.SetBounds(new Rectangle(0, 0, r.Width, r.Height));
                t.PerformLayout();
                if (i == m_selectedIndex) using (var b = new SolidBrush(SelectedBackColor)) e.Graphics.FillRectangle(b, r);
                t.Paint(e, r.Location);
            }
            base.PaintChildren(e, offset);
        }

        protected internal override void OnMouseUp(UIMouseEventArgs e)
        {
            bool drag = IsDragging;
            base.OnMouseUp(e);
            if (drag) return;
            int i = GetIndexAt(e.Location);
            if (i < 0) return;
            SelectedIndex = i;
            UIElement t = GetTemplate(i);
            UIElement hit = null;
            if (t != null)
            {
                Rectangle r = GetCellBounds(i);
                Point p = new Point(e.X + ScrollPosition.X - r.X, e.Y + ScrollPosition.Y - r.Y);
                t.SetBounds(new Rectangle(0, 0, r.Width, r.Height));
                t.PerformLayout();
                hit = t.GetChildAtPoint(p);
            }
            OnItemClick(new UIListItemEventArgs(i, hit));
        }

        protected virtual void OnItemClick(UIListItemEventArgs e) { ItemClick?.Invoke(this, e); }

        protected internal override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) { SelectedIndex = m_selectedIndex + 1; e.Handled = true; }
            else if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) && m_selectedIndex > 0) { SelectedIndex = m_selectedIndex - 1; e.Handled = true; }
        }
    }

    /// <summary>A vertical wheel of text values; the selected value sits in the middle band.</summary>
    public class UIRoller : UIControl
    {
        private IList m_data;
        private int m_selected = -1;
        private int m_dragStartY;
        private int m_dragStartIndex;
        private bool m_down;

        public UIRoller() { IsFocusable = true; }

        public IList DataSource { get { return m_data; } set { m_data = value; m_selected = m_data != null && m_data.Count > 0 ? 0 : -1; Invalidate(); } }
        public string[] StringData { get { return m_data as string[]; } set { DataSource = value; } }
        public bool EnableLoopScroll { get; set; }
        public bool SuspendedRedraw { get; set; }
        public int CellHeight { get; set; } = 30;
        public Color SelectedForeColor { get; set; } = Color.Black;
        public event EventHandler SelectionChanged;

        public int SelectedIndex { get { return m_selected; } set { Select(value, false, 0); } }
        public object SelectedItem => m_data != null && m_selected >= 0 && m_selected < m_data.Count ? m_data[m_selected] : null;

        /// <summary>Selects an item (wrapping when the roller loops).</summary>
        public void Select(int index, bool animate, int delay)
        {
            int n = m_data?.Count ?? 0;
            if (n == 0) { m_selected = -1; return; }
            index = EnableLoopScroll ? ((index % n) + n) % n : Math.Max(0, Math.Min(n - 1, index));
            if (index == m_selected) return;
            m_selected = index;
            if (!SuspendedRedraw) Invalidate();
            OnSelectionChanged(EventArgs.Empty);
        }

        protected virtual void OnSelectionChanged(EventArgs e) { SelectionChanged?.Invoke(this, e); (Parent as UIRollerPanel)?.RaiseSelectionChanged(); }
        public void StopScroll() { m_down = false; }
        public void ResetAutoCellSize(bool remeasure) { Invalidate(); }

        protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
        {
            if (m_data == null || m_data.Count == 0) return;
            int n = m_data.Count, ch = CellHeight, mid = rect.Y + (rect.Height - ch) / 2;
            using (var band = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) e.Graphics.FillRectangle(band, rect.X, mid, rect.Width, ch);
            int rows = rect.Height / ch / 2 + 1;
            for (int k = -rows; k <= rows; k++)
            {
                int i = m_selected + k;
                if (EnableLoopScroll) i = ((i % n) + n) % n; else if (i < 0 || i >= n) continue;
                Rectangle r = new Rectangle(rect.X, mid + k * ch, rect.Width, ch);
                using (var b = new SolidBrush(k == 0 ? SelectedForeColor : Color.Gray))
                    e.Graphics.DrawAlignedString(Convert.ToString(m_data[i], CultureInfo.CurrentCulture), Font, b, null, r, Alignment.MiddleCenter, DrawStringOptions.SingleLine);
            }
        }

        protected override void OnMouseDown(UIMouseEventArgs e) { base.OnMouseDown(e); m_down = true; m_dragStartY = e.Y; m_dragStartIndex = m_selected; }
        protected internal override void OnMouseMove(UIMouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (m_down) Select(m_dragStartIndex - (e.Y - m_dragStartY) / CellHeight, false, 0);
        }
        protected internal override void OnMouseUp(UIMouseEventArgs e)
        {
            if (m_down && Math.Abs(e.Y - m_dragStartY) < 4) Select(m_selected + (e.Y - Height / 2) / CellHeight, false, 0);
            m_down = false;
            base.OnMouseUp(e);
        }
        protected internal override void OnMouseWheel(UIMouseEventArgs e) { Select(m_selected - Math.Sign(e.Delta), false, 0); }
        protected internal override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Up) { Select(m_selected - 1, false, 0); e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { Select(m_selected + 1, false, 0); e.Handled = true; }
        }
    }

    /// <summary>Rollers side by side, each with an optional title above it.</summary>
    public class UIRollerPanel : UIPanel
    {
        public class UIRollerCollection : Collection<UIRoller>
        {
            private readonly UIRollerPanel m_owner;
            internal readonly List<string> Titles = new List<string>();
            internal UIRollerCollection(UIRollerPanel owner) { m_owner = owner; }
            public void Add(UIRoller roller, Size size, string title)
            {
                Add(roller);
                Titles[Count - 1] = title;
            }
            protected override void InsertItem(int index, UIRoller item)
            {
                base.InsertItem(index, item);
                Titles.Insert(index, null);
                m_owner.Children.Add(item);
            }
            protected override void RemoveItem(int index)
            {
                m_owner.Children.Remove(this[index]);
                Titles.RemoveAt(index);
                base.RemoveItem(index);
            }
        }

        public UIRollerPanel() { Rollers = new UIRollerCollection(this); }
        public UIRollerCollection Rollers { get; }
        public bool AutoSize { get; set; }
        public bool ShowRollerTitles { get; set; }
        public Color TitleBackColor { get; set; } = Color.Transparent;
        public Color TitleForeColor { get; set; } = Color.Black;
        public Font TitleFont { get; set; }
        public UIBrush RollerBackground { get; set; } = new UIBrush();
        public Color SelectedForeColor { get; set; } = Color.Black;
        public Size CellMinimumSize { get; set; }
        public int TouchScrollFriction { get; set; } = 10;
        public event EventHandler SelectionChanged;

        /// <summary>True once the panel has rollers to position.</summary>
        public bool IsValid => Rollers.Count > 0;
        public void StopScroll() { foreach (UIRoller r in Rollers) r.StopScroll(); }

        internal void RaiseSelectionChanged() { OnSelectionChanged(EventArgs.Empty); }
        protected virtual void OnSelectionChanged(EventArgs e) { SelectionChanged?.Invoke(this, e); }

        private int TitleHeight => ShowRollerTitles ? (TitleFont ?? Font).Height + 4 : 0;

        public override void PerformLayout()
        {
            int n = Rollers.Count;
            if (n == 0) return;
            int w = Width / n, th = TitleHeight;
            for (int i = 0; i < n; i++)
            {
                Rollers[i].SelectedForeColor = SelectedForeColor;
                if (CellMinimumSize.Height > 0) Rollers[i].CellHeight = CellMinimumSize.Height;
                Rollers[i].SetBounds(new Rectangle(i * w, th, i == n - 1 ? Width - i * w : w, Math.Max(0, Height - th)));
            }
        }

        protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
        {
            RollerBackground?.Fill(e.Graphics, rect);
            if (!ShowRollerTitles) return;
            int th = TitleHeight;
            using (var back = new SolidBrush(TitleBackColor))
            using (var fore = new SolidBrush(TitleForeColor))
                for (int i = 0; i < Rollers.Count; i++)
                {
                    Rectangle r = new Rectangle(rect.X + Rollers[i].Left, rect.Y, Rollers[i].Width, th);
                    e.Graphics.FillRectangle(back, r);
                    e.Graphics.DrawAlignedString(Rollers.Titles[i], TitleFont ?? Font, fore, null, r, Alignment.MiddleCenter, DrawStringOptions.SingleLine);
                }
        }
    }

    /// <summary>A box showing a content element that opens a drop-down element below its host control.</summary>
    public class UIBaseComboBox : UIControl
    {
        private UIControl m_content;
        private UIControl m_dropDown;
        private ToolStripDropDown m_popup;

        public UIBaseComboBox() { IsFocusable = true; BorderThickness = 1; }

        public UIControl ContentElement
        {
            get
            {
                if (m_content == null) { m_content = CreateContentElement(); if (m_content != null) { m_content.Layout = new ElementLayout(ElementAnchor.Fill); Children.Add(m_content); } }
                return m_content;
            }
        }
        public UIControl DropDownContent => m_dropDown ?? (m_dropDown = CreateDropDownContent());
        protected virtual UIControl CreateContentElement() => new UILabel { WordWrap = false };
        protected virtual UIControl CreateDropDownContent() => null;

        public event EventHandler DropDownClosed;
        public event EventHandler DroppedDownChanged;

        public override void PerformLayout() { _ = ContentElement; base.PerformLayout(); }

        protected virtual void OnDroppingDown(CancelEventArgs args) { }

        public bool DroppedDown
        {
            get { return m_popup != null && m_popup.Visible; }
            set
            {
                if (value == DroppedDown) return;
                if (!value) { m_popup?.Close(); return; }
                var args = new CancelEventArgs();
                OnDroppingDown(args);
                UIControl content = DropDownContent;
                Control host = Host;
                if (args.Cancel || content == null || host == null) return;
                if (content.Width <= 0) content.Width = Width;
                if (content.Height <= 0) content.Height = content.DefaultSize.Height > 0 ? content.DefaultSize.Height : 150;
                var ctl = new UIElementControl(content) { Size = content.Size, BackColor = SystemColors.Window };
                m_popup = new ToolStripDropDown { Padding = System.Windows.Forms.Padding.Empty, AutoSize = false, Size = ctl.Size };
                m_popup.Items.Add(new ToolStripControlHost(ctl) { Padding = System.Windows.Forms.Padding.Empty, Margin = System.Windows.Forms.Padding.Empty, AutoSize = false, Size = ctl.Size });
                m_popup.Closed += (s, e) =>
                {
                    content.m_host = null;
                    DroppedDownChanged?.Invoke(this, EventArgs.Empty);
                    DropDownClosed?.Invoke(this, EventArgs.Empty);
                };
                Point p = new Point(0, 0);
                for (UIElement el = this; el != null; el = el.Parent) p.Offset(el.Left, el.Top);
                m_popup.Show(host, new Point(p.X, p.Y + Height));
                DroppedDownChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected internal override void OnMouseUp(UIMouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (Enabled) DroppedDown = !DroppedDown;
        }

        protected internal override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down)) { DroppedDown = true; e.Handled = true; }
        }
    }

    /// <summary>A combo box whose drop-down lists strings in a roller.</summary>
    public class UIComboBox : UIBaseComboBox
    {
        private string[] m_data;
        public string[] StringData { get { return m_data; } set { m_data = value; ListView.DataSource = value; } }
        private UIRoller m_list;
        public UIRoller ListView => m_list ?? (m_list = CreateList());
        protected virtual UIRoller CreateList() => new UIRoller();
        public int SelectedIndex { get { return ListView.SelectedIndex; } set { ListView.SelectedIndex = value; ContentElement.Text = Convert.ToString(ListView.SelectedItem, CultureInfo.CurrentCulture); } }
        protected override UIControl CreateDropDownContent()
        {
            UIRoller r = ListView;
            r.Height = 5 * r.CellHeight;
            r.SelectionChanged += (s, e) => ContentElement.Text = Convert.ToString(r.SelectedItem, CultureInfo.CurrentCulture);
            return r;
        }
    }

    public class UIRollerPicker : UIComboBox { }
}
