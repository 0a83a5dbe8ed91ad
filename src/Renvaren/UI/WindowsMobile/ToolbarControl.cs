/*
 * A segmented toolbar lays out its visible items as equal-width segments in a strip centered in
 * the control, with the SelectedIndex segment highlighted. The item list and each item repaint the
 * toolbar when they change, so edits need no extra calls. A click inside a segment sets
 * SelectedIndex and raises SelectionChanged. OnPaint and OnMouseClick share
 * CalculateItemsRectangle and the ItemWidth + BorderWidth step, so both must change together.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.ObjectModel;
using Renvaren.Core.Drawing;

namespace Renvaren.UI.WindowsMobile
{
    class SimpleToolbar: Control
    {
        public SimpleToolbar()
        {
            ItemWidth = BaseForm.ScaleCoord(50);
            ResizeRedraw = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            // The list is given this toolbar so that inserted items get it as Parent.
            Items = new SimpleToolbarItemsList(this);
            BorderWidth = 1;
            Font = BaseForm.CreateFont2(8f);
        }

        public int ItemWidth
        {
            get;
            set;
        }

        public int BorderWidth
        {
            get;
            set;
        }

        public void Add(string label)
        {
            Items.Add(new SimpleToolbarItem(label));
        }

        public SimpleToolbarItemsList Items
        {
            get;
            private set;
        }


        /// <summary>
        /// Only the x coordinate is tested, and hidden items take no space; SelectionChanged is
        /// raised on every hit, even when the index is unchanged.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            Rectangle rc = CalculateItemsRectangle();
            int left = rc.X;
            int width = ItemWidth + BorderWidth;
            for (int i = 0; i < Items.Count; i++)
            {
                SimpleToolbarItem item = Items[i];
                if (item.IsVisible)
                {
                    int x = e.Location.X;
                    if (x >= left && x < left + width)
                    {
                        SelectedIndex = i;
                        if (SelectionChanged != null)
                            SelectionChanged(this, EventArgs.Empty);
                        break;
                    }
                    left += width;
                }
            }
            base.OnMouseClick(e);
        }

        public event EventHandler SelectionChanged;


        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            //don't paint the background - space round the control must be the parents'
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rr = ClientRectangle;
            using (SolidBrush nonSelBrush = new SolidBrush(Platform.AppStyle.TabBackground))
            {
                g.FillRectangle(nonSelBrush, rr);

                Rectangle rc = CalculateItemsRectangle();

                // first and last are the indices of the first and last visible items; with none
                // visible, only the background is drawn.
                int first = -1;
                int last = 0;

                for (int i = 0; i < Items.Count; i++)
                {
                    if (!Items[i].IsVisible)
                        continue;

                    if (first < 0)
                        first = i;

                    last = i;
                }

                if (first < 0)
                    return;

                using (SolidBrush selBrush = new SolidBrush(Platform.AppStyle.TabSelForeground))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    Rectangle item = rc;
                    int b = BorderWidth;
                    // Each segment is ItemWidth plus a border on both sides, but the step is
                    // ItemWidth + b, so neighbors share one border width.
                    item.Width = ItemWidth + b * 2;

                    for (int index = first; index <= last; index++)
                    {
                        SimpleToolbarItem x = Items[index];
                        if (!x.IsVisible)
                            continue;

                        int radius = 2;

						// The first and last visible segments get their own corner flags for
						// FillRoundedRectangle, OR-ed together when one segment is both (9 | 6 =
						// 15); inner segments pass 0.
						int pos = 0;
						if (index == first)
							pos = 9;
						if (index == last)
							pos |= 6;
						
						ExtendDraw.FillRoundedRectangle(g, selBrush, item, radius, pos);

                        // Each inner area is filled in the background color, except the selected
                        // segment, which stays in the selection color and gets its text in the
                        // background color.
                        item.Inflate(-b, -b);
                        SolidBrush brush = selBrush;
                        if (index == SelectedIndex)
                            brush = nonSelBrush;
                        else
                            ExtendDraw.FillRoundedRectangle(g, nonSelBrush, item, radius, pos);


                        g.DrawString(x.Label, Font, brush, item, sf);
                        item.Inflate(b, b);
                        item.X += ItemWidth + b;
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to 0 and is not range-checked; the setter repaints only on change.
        /// </summary>
        int m_selectedIndex;
        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                if (m_selectedIndex != value)
                {
                    m_selectedIndex = value;
                    Invalidate();
                }
            }
        }

        public int VisibleCount
        {
            get
            {
                return Items.Count(x => x.IsVisible);
            }
        }

        /// <summary>
        /// The width covers each visible segment plus one trailing border: three items with
        /// ItemWidth 50 and border 1 give 3*51 + 1 = 154, centered after the client area shrinks by
        /// 2 horizontally and 6 vertically.
        /// </summary>
        private Rectangle CalculateItemsRectangle()
        {
            Rectangle rc = ClientRectangle;
            int totalWidth = VisibleCount * (ItemWidth + BorderWidth) + BorderWidth;

            rc.Inflate(-2, -6);
            rc.X += (rc.Width - totalWidth) / 2;
            rc.Width = totalWidth;
            return rc;
        }
    }

    /// <summary>
    /// Makes the owning toolbar the Parent of each inserted item and repaints it on insert, remove
    /// and clear.
    /// </summary>
    class SimpleToolbarItemsList : Collection<SimpleToolbarItem>
    {
        private SimpleToolbar m_parent;

        public SimpleToolbarItemsList(SimpleToolbar parent)
            : base()
        {
            this.m_parent = parent;
        }

        protected override void InsertItem(int index, SimpleToolbarItem item)
        {
            base.InsertItem(index, item);
            if (item != null)
                item.Parent = m_parent;
            m_parent.Invalidate();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            m_parent.Invalidate();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            m_parent.Invalidate();
        }
    }

    /// <summary>
    /// Changes to Label or IsVisible repaint Parent only when the value actually changes and a
    /// parent is set.
    /// </summary>
    class SimpleToolbarItem
    {
        private string m_label;
        private bool m_isVisible;

        public SimpleToolbarItem(string label)
        {
            m_isVisible = true;
            m_label = label;
        }

        public SimpleToolbar Parent
        {
            get;
            set;
        }

        public string Label
        {
            get
            {
                return m_label;
            }
            set
            {
                if (m_label != value)
                {
                    m_label = value;
                    if (Parent != null)
                        Parent.Invalidate();
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return m_isVisible;
            }
            set
            {
                if (m_isVisible != value)
                {
                    m_isVisible = value;
                    if (Parent != null)
                        Parent.Invalidate();
                }
            }
        }
    }
}
