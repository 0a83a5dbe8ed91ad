// Stand-in for the Renvaren.Controls.DetailView toolkit library: a scrolling form of label/value items.
// Items are drawn by the view; the selected item edits its value in a WinForms control placed over it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.Controls.DetailView
{
    public enum RenvarenItemStyle { LabelAndText, TextAndLabel, Text, TextBelow, Line3D }
    public enum ItemBorder { None, Flat, Underline }
    public enum ErrorBackground { No, Yes, Circle }
    public enum RenvarenLinkLocation { ItemTextLeft, ItemTextRight }
    /// <summary>Vertical placement of item text; converts to the matching StringAlignment.</summary>
    public struct VerticalAlignment : IEquatable<VerticalAlignment>
    {
        private readonly StringAlignment m_value;
        private VerticalAlignment(StringAlignment v) { m_value = v; }
        public static readonly VerticalAlignment Top = new VerticalAlignment(StringAlignment.Near);
        public static readonly VerticalAlignment Center = new VerticalAlignment(StringAlignment.Center);
        public static readonly VerticalAlignment Bottom = new VerticalAlignment(StringAlignment.Far);
        public static implicit operator StringAlignment(VerticalAlignment v) => v.m_value;
        public bool Equals(VerticalAlignment o) => m_value == o.m_value;
        public override bool Equals(object obj) => obj is VerticalAlignment v && Equals(v);
        public override int GetHashCode() => (int)m_value;
        public static bool operator ==(VerticalAlignment a, VerticalAlignment b) => a.Equals(b);
        public static bool operator !=(VerticalAlignment a, VerticalAlignment b) => !a.Equals(b);
    }
    [Flags]
    public enum RoundedCornerStyles { None = 0, TopLeft = 1, TopRight = 2, BottomLeft = 4, BottomRight = 8, All = 15 }

    public class ItemEventArgs : EventArgs
    {
        public ItemEventArgs(Item item, int index, string name) { this.item = item; Index = index; Name = name; }
        public Item item { get; }
        public int Index { get; }
        public string Name { get; }
    }
    public delegate void ItemEventHandler(object sender, ItemEventArgs e);

    public class ValidatingEventArgs : CancelEventArgs
    {
        public ValidatingEventArgs(Item item, object newValue, object oldValue) { this.item = item; NewValue = newValue; OldValue = oldValue; }
        public Item item { get; }
        public object NewValue { get; set; }
        public object OldValue { get; }
    }

    public class ItemCollection : Collection<Item>
    {
        private readonly DetailView m_owner;
        internal ItemCollection(DetailView owner) { m_owner = owner; }
        public Item this[string name] { get { foreach (Item i in this) if (i.Name == name) return i; return null; } }
        protected override void InsertItem(int index, Item item) { item.Parent = m_owner; base.InsertItem(index, item); m_owner.OnItemsChanged(); }
        protected override void SetItem(int index, Item item) { item.Parent = m_owner; base.SetItem(index, item); m_owner.OnItemsChanged(); }
        protected override void RemoveItem(int index)
        {
            Item item = this[index];
            if (m_owner.SelectedItem == item) m_owner.SelectedItem = null;
            base.RemoveItem(index); m_owner.OnItemsChanged();
        }
        protected override void ClearItems() { m_owner.SelectedItem = null; base.ClearItems(); m_owner.OnItemsChanged(); }
    }

    /// <summary>A text box hosted in a panel, the editor of text items.</summary>
    public class DVTextBox : UserControl
    {
        public DVTextBox()
        {
            TextBox = new DetailViewInternal.TextBoxEx { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };
            Controls.Add(TextBox);
            Padding = new Padding(2);
        }
        public DetailViewInternal.TextBoxEx TextBox { get; }
        /// <summary>The editor has the focus while its text box has it.</summary>
        public override bool Focused => TextBox.Focused;
    }


    public class DetailView : ContainerControl
    {
        private readonly VScrollBar m_scroll = new VScrollBar { Visible = false };
        private readonly Dictionary<Type, Control> m_controls = new Dictionary<Type, Control>();
        private Item m_selected;
        private int m_redrawSuspended;
        private Size m_documentSize;

        public DetailView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            Items = new ItemCollection(this);
            m_scroll.Dock = DockStyle.Right;
            m_scroll.ValueChanged += (s, e) => { PlaceEditor(); Invalidate(); };
            Controls.Add(m_scroll);
            BackColor = Color.White;
        }

        public ItemCollection Items { get; }
        public Color SeparatorColor { get; set; } = Color.LightGray;
        public int LabelWidth { get; set; } = 80;
        public int ScrollbarWidth { get { return m_scroll.Width; } set { m_scroll.Width = value; } }
        public bool TouchScrolling { get; set; }
        public bool AutoRefresh { get; set; } = true;
        public int ScrollOffset => m_scroll.Visible ? m_scroll.Value : 0;
        public int DocumentSize => m_documentSize.Height;
        public event EventHandler DocumentSizeChanged;

        public void SuspendRedraw() { m_redrawSuspended++; }
        public void ResumeRedraw() { if (m_redrawSuspended > 0 && --m_redrawSuspended == 0) { UpdateLayoutAndScroll(); Invalidate(); } }

        /// <summary>One editor control of each type is shared by all items.</summary>
        public Control GetControl(Type type)
        {
            if (!m_controls.TryGetValue(type, out Control c))
            {
                c = (Control)Activator.CreateInstance(type);
                c.Visible = false;
                // Leaving the editor (e.g. for a toolbar button) ends the edit, as another item's selection does;
                // a Leave while another item's editor takes the focus is that selection and leaves it be.
                c.Leave += (s, e) => { if (m_selected?.Control == c) SelectedItem = null; };
                m_controls[type] = c;
                Controls.Add(c);
            }
            return c;
        }

        internal void OnItemsChanged() { if (m_redrawSuspended == 0) { UpdateLayoutAndScroll(); Invalidate(); } }

        protected virtual Rectangle CalculateClientRect()
        {
            Rectangle r = ClientRectangle;
            if (m_scroll.Visible) r.Width -= m_scroll.Width;
            return r;
        }

        private void UpdateLayoutAndScroll()
        {
            int h = 0;
            foreach (Item i in Items) if (i.Visible) h += i.ItemHeight + Item.ItemSpacing;
            Size old = m_documentSize;
            m_documentSize = new Size(ClientSize.Width, h);
            int page = Math.Max(1, ClientSize.Height);
            m_scroll.Visible = h > page;
            m_scroll.Maximum = Math.Max(0, h - 1);
            m_scroll.LargeChange = page;
            m_scroll.SmallChange = 20;
            if (m_scroll.Value > Math.Max(0, h - page)) m_scroll.Value = Math.Max(0, h - page);
            if (old != m_documentSize) DocumentSizeChanged?.Invoke(this, EventArgs.Empty);
            PlaceEditor();
        }

        /// <summary>Top of an item in client coordinates.</summary>
        internal int GetItemTop(Item item)
        {
            int y = CalculateClientRect().Y - ScrollOffset;
            foreach (Item i in Items)
            {
                if (i == item) return y;
                if (i.Visible) y += i.ItemHeight + Item.ItemSpacing;
            }
            return y;
        }

        public Rectangle GetItemBounds(Item item)
        {
            Rectangle rc = CalculateClientRect();
            return new Rectangle(rc.X, GetItemTop(item), rc.Width, item.ItemHeight);
        }

        public void ScrollTo(int offset)
        {
            if (!m_scroll.Visible) return;
            int max = Math.Max(0, m_scroll.Maximum - m_scroll.LargeChange + 1);
            m_scroll.Value = Math.Max(0, Math.Min(max, offset));
        }

        public void EnsureVisible(Item item) { EnsureVisible(item, false); }
        public void EnsureVisible(Item item, bool top)
        {
            if (item == null) return;
            int y = GetItemTop(item) + ScrollOffset - CalculateClientRect().Y;
            int view = CalculateClientRect().Height;
            if (top || y < ScrollOffset) ScrollTo(y);
            else if (y + item.ItemHeight > ScrollOffset + view) ScrollTo(y + item.ItemHeight - view);
        }

        // Enter and Ctrl/Alt keys run the form's commands (sign in, save): they find the open field's text.
        // A modifier pressed alone runs none, so it leaves the field open.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            if (keyData == Keys.Enter || ((keyData & (Keys.Control | Keys.Alt)) != 0 && key != Keys.ControlKey && key != Keys.Menu && key != Keys.ShiftKey))
                m_selected?.CommitEditor();
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public Item SelectedItem
        {
            get { return m_selected; }
            set
            {
                if (m_selected == value) return;
                Item old = m_selected;
                m_selected = null;
                if (old != null)
                {
                    // The item's own lost-focus handling runs while its editor still has the focus and the edited text.
                    old.CommitEditor();
                    old.OnLostFocus(old, new ItemEventArgs(old, Items.IndexOf(old), old.Name));
                    old.HideEditor();
                }
                m_selected = value;
                if (value != null)
                {
                    EnsureVisible(value, false);
                    value.ShowEditor();
                    value.OnGotFocus(value, new ItemEventArgs(value, Items.IndexOf(value), value.Name));
                }
                Invalidate();
            }
        }

        internal void PlaceEditor() { m_selected?.PlaceEditor(); }

        protected internal virtual void OnItemChanged(object sender, ItemEventArgs e) { }
        protected internal virtual void OnItemClick(object sender, ItemEventArgs e) { }
        protected internal virtual void OnItemGotFocus(object sender, ItemEventArgs e) { }
        protected internal virtual void OnItemLostFocus(object sender, ItemEventArgs e) { }
        protected internal virtual void OnItemValidating(object sender, ValidatingEventArgs e) { }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateLayoutAndScroll(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (m_redrawSuspended > 0) return;
            Rectangle rc = CalculateClientRect();
            Graphics g = e.Graphics;
            using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, rc);
            var state = g.Save();
            g.SetClip(rc);
            int y = rc.Y - ScrollOffset;
            foreach (Item i in Items)
            {
                if (!i.Visible) continue;
                int h = i.ItemHeight;
                if (y + h >= rc.Top && y <= rc.Bottom) i.DrawAt(g, y, rc.Width);
                y += h + Item.ItemSpacing;
            }
            g.Restore(state);
            base.OnPaint(e);
        }

        private Item ItemAt(int y, out int top)
        {
            Rectangle rc = CalculateClientRect();
            top = rc.Y - ScrollOffset;
            foreach (Item i in Items)
            {
                if (!i.Visible) continue;
                int h = i.ItemHeight;
                if (y >= top && y < top + h) return i;
                top += h + Item.ItemSpacing;
            }
            return null;
        }

        private Item m_pressed;
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!ContainsFocus) Focus();
            m_pressed = ItemAt(e.Y, out int top);
            m_pressed?.MouseDown(top, CalculateClientRect().Width, e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Item item = ItemAt(e.Y, out int top);
            m_pressed?.MouseUp(GetItemTop(m_pressed), CalculateClientRect().Width, e);
            if (item != null && item == m_pressed && e.Button == MouseButtons.Left) item.Click(top, CalculateClientRect().Width);
            m_pressed = null;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if ((e.KeyChar == '\r' || e.KeyChar == ' ') && m_selected is ItemLink link) link.KeyClick(GetItemTop(link), CalculateClientRect().Width);
        }

        /// <summary>A hidden editor keeps the focus under Mono: its characters go to the view instead.</summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            if (m.Msg == 0x0102 && Control.FromHandle(m.HWnd) is Control c && !c.Visible)
            {
                var e = new KeyPressEventArgs((char)m.WParam.ToInt32());
                OnKeyPress(e);
                return true;
            }
            return base.ProcessKeyPreview(ref m);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ScrollTo(ScrollOffset - e.Delta / 3);
        }
    }
}
