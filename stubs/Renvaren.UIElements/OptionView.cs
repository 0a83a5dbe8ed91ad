// Stand-in for the Renvaren.UIElements toolkit library: the option view (sections of selectable rows).
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Renvaren.Drawing;

namespace Renvaren.UIElements
{
    /// <summary>
    /// Stands in for an option view that stacks sections of rows in one scrolling column of fixed
    /// RowHeight, with an optional title row above each section. The row collection sets each row's
    /// Section on insert, and adding a section repaints the view. DocumentSize, GetItemBounds,
    /// GetItemAt and PaintChildren walk the same layout in the same order, so a change to one must
    /// be matched in the others. A mouse up that is not a drag selects the row under the pointer
    /// through Select, whose SelectionChanging handlers can cancel. Check box and switch rows then
    /// share one args object for ItemChanging and ButtonStateChanging, flip Checked unless
    /// cancelled, and show their state as a text suffix. BackToHomePage and BackToPreviousPage
    /// always return false.
    /// </summary>
    public enum OptionLabelType { Label, CheckBox, SwitchButton, Link }

    /// <summary>One row of an option section.</summary>
    public class OptionLabel : Component
    {
        public string Text { get; set; }
        public Image Icon { get; set; }
        public OptionLabelType Type { get; set; }
        public bool Checked { get; set; }
        public OptionSection Section { get; internal set; }
    }

    public class OptionLabelCollection : Collection<OptionLabel>
    {
        private readonly OptionSection m_owner;
        internal OptionLabelCollection(OptionSection owner) { m_owner = owner; }
        protected override void InsertItem(int index, OptionLabel item) { item.Section = m_owner; base.InsertItem(index, item); }
    }

    public class OptionSection : Component
    {
        public OptionSection() { Items = new OptionLabelCollection(this); }
        public string Title { get; set; }
        public OptionLabelCollection Items { get; }
    }

    public class OptionSectionCollection : Collection<OptionSection>
    {
        private readonly UIOptionView m_owner;
        internal OptionSectionCollection(UIOptionView owner) { m_owner = owner; }
        protected override void InsertItem(int index, OptionSection item) { base.InsertItem(index, item); m_owner.Invalidate(); }
    }

    public class UIOptionActionEventArgs : CancelEventArgs
    {
        public UIOptionActionEventArgs(OptionLabel item) { Item = item; }
        public OptionLabel Item { get; }
    }
    public delegate void UIOptionActionEventArgsHandler(object sender, UIOptionActionEventArgs e);
    public delegate void UIOptionItemChangingEventHandler(object sender, UIOptionActionEventArgs e);
    public delegate void UIOptionViewSelectionEventHandler(object sender, UIOptionActionEventArgs e);

    public class UIOptionView : UIScrollView
    {
        private OptionLabel m_selected;
        public UIOptionView() { Sections = new OptionSectionCollection(this); IsFocusable = true; }

        public OptionSectionCollection Sections { get; }
        public Font HeaderFont { get; set; }
        public Color HeaderForeColor { get; set; } = Color.Gray;
        public Color SelectedForeColor { get; set; } = SystemColors.HighlightText;
        public Font LabelFont { get; set; }
        public Color LabelForeColor { get; set; } = Color.Black;
        public Color SelectedLabelForeColor { get; set; } = SystemColors.HighlightText;
        public int SectionBorderThickness { get; set; } = 1;
        public Color SectionBorderColor { get; set; } = Color.LightGray;
        public Color OddRowColor { get; set; } = Color.White;
        public Color RowColor { get; set; } = Color.White;
        public Color SelectedRowColor { get; set; } = SystemColors.Highlight;
        public Color SelectedBorderColor { get; set; } = SystemColors.Highlight;
        public int SectionRoundedCornerRadius { get; set; }
        public OptionLabelType DefaultRowType { get; set; }
        public bool ShowSectionTitles { get; set; } = true;
        public bool ShowIcons { get; set; }
        public int PageAnimationDelay { get; set; }
        public int RowHeight { get; set; } = 32;
        public int IconAreaWidth { get; set; } = 32;
        public OptionLabel SelectedItem => m_selected;

        public event UIOptionActionEventArgsHandler OptionPageChanging;
        public event UIOptionActionEventArgsHandler OptionPageChanged;
        public event UIOptionActionEventArgsHandler ButtonStateChanging;
        public event UIOptionActionEventArgsHandler ButtonStateChanged;
        public event UIOptionItemChangingEventHandler ItemChanging;
        public event UIOptionActionEventArgsHandler ItemChanged;
        public event UIOptionViewSelectionEventHandler SelectionChanging;
        public event EventHandler SelectionChanged;

        public override Size DocumentSize
        {
            get
            {
                int h = 0;
                foreach (OptionSection s in Sections) h += (ShowSectionTitles ? RowHeight : 0) + s.Items.Count * RowHeight;
                return new Size(Width, h);
            }
        }

        private Rectangle GetItemBounds(OptionLabel item)
        {
            int y = 0;
            foreach (OptionSection s in Sections)
            {
                if (ShowSectionTitles) y += RowHeight;
                foreach (OptionLabel l in s.Items) { if (l == item) return new Rectangle(0, y, Width, RowHeight); y += RowHeight; }
            }
            return Rectangle.Empty;
        }

        private OptionLabel GetItemAt(int y)
        {
            int top = 0;
            foreach (OptionSection s in Sections)
            {
                if (ShowSectionTitles) top += RowHeight;
                foreach (OptionLabel l in s.Items) { if (y >= top && y < top + RowHeight) return l; top += RowHeight; }
            }
            return null;
        }

        public bool Select(OptionLabel item)
        {
            if (item == m_selected) return true;
            var e = new UIOptionActionEventArgs(item);
            SelectionChanging?.Invoke(this, e);
            if (e.Cancel) return false;
            m_selected = item;
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool EnsureVisible(OptionLabel item)
        {
            Rectangle r = GetItemBounds(item);
            if (r.IsEmpty) return false;
            EnsureVisible(r);
            return true;
        }

        public bool BackToHomePage() => false;
        public bool BackToPreviousPage() => false;

        protected override void PaintChildren(UIPaintEventArgs e, Point offset)
        {
            int y = offset.Y - ScrollPosition.Y, row = 0;
            Graphics g = e.Graphics;
            foreach (OptionSection s in Sections)
            {
                if (ShowSectionTitles)
                {
                    using (var b = new SolidBrush(HeaderForeColor))
                        g.DrawAlignedString(s.Title, HeaderFont ?? Font, b, null, new Rectangle(offset.X + 4, y, Width - 8, RowHeight), Alignment.BottomLeft, DrawStringOptions.SingleLine);
                    y += RowHeight;
                }
                foreach (OptionLabel l in s.Items)
                {
                    var r = new Rectangle(offset.X, y, Width, RowHeight);
                    bool sel = l == m_selected;
                    using (var bb = new SolidBrush(sel ? SelectedRowColor : (row++ % 2 == 1 ? OddRowColor : RowColor))) g.FillRectangle(bb, r);
                    using (var pen = new Pen(SectionBorderColor)) g.DrawLine(pen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
                    int x = r.X + 4;
                    if (ShowIcons) { if (l.Icon != null) g.DrawImage(l.Icon, x, r.Y + (r.Height - l.Icon.Height) / 2); x += IconAreaWidth; }
                    string text = l.Text + (l.Type == OptionLabelType.CheckBox || l.Type == OptionLabelType.SwitchButton ? (l.Checked ? "  [x]" : "  [ ]") : "");
                    using (var fb = new SolidBrush(sel ? SelectedLabelForeColor : LabelForeColor))
                        g.DrawAlignedString(text, LabelFont ?? Font, fb, null, new Rectangle(x, r.Y, r.Right - x - 4, r.Height), Alignment.MiddleLeft, DrawStringOptions.SingleLine | DrawStringOptions.EllipsisEnd);
                    y += RowHeight;
                }
            }
        }

        protected internal override void OnMouseUp(UIMouseEventArgs e)
        {
            bool drag = IsDragging;
            base.OnMouseUp(e);
            if (drag) return;
            OptionLabel item = GetItemAt(e.Y + ScrollPosition.Y);
            if (item == null || !Select(item)) return;
            if (item.Type == OptionLabelType.CheckBox || item.Type == OptionLabelType.SwitchButton)
            {
                var args = new UIOptionActionEventArgs(item);
                ItemChanging?.Invoke(this, args);
                ButtonStateChanging?.Invoke(this, args);
                if (args.Cancel) return;
                item.Checked = !item.Checked;
                Invalidate();
                ButtonStateChanged?.Invoke(this, args);
            }
            ItemChanged?.Invoke(this, new UIOptionActionEventArgs(item));
        }
    }
}
