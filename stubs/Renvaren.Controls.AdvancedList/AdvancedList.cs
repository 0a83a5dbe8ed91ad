// Stand-in for the Renvaren.Controls.AdvancedList toolkit library: a list control that draws each row
// with a row template, scrolls by pixels and pulls rows on demand through RowAdding.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.Controls.AdvancedList
{
    public class AdvancedList : ContainerControl
    {
        private static readonly Dictionary<int, SolidBrush> s_brushes = new Dictionary<int, SolidBrush>();
        private readonly VScrollBar m_vscroll = new VScrollBar();
        private int m_activeRow = -1;
        private int m_updateCount;
        private bool m_pulling;
        private bool m_noMoreRows;
        private Point m_downPoint;
        private int m_downScroll;
        private bool m_dragging;
        private bool m_mouseDown;
        private object m_dataSource;

        public AdvancedList()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            Templates = new TemplateSet(this);
            DataRows = new RowCollection(this);
            m_vscroll.Dock = DockStyle.Right;
            m_vscroll.Visible = false;
            m_vscroll.ValueChanged += (s, e) => { Invalidate(); OnScroll(); };
            Controls.Add(m_vscroll);
            BackColor = Color.White;
        }

        public TemplateSet Templates { get; }
        public RowCollection DataRows { get; }
        public int TemplateIndex { get; set; }
        public int SelectedTemplateIndex { get; set; }
        public bool ShowScrollbar { get; set; } = true;
        public ToolTipType ToolTipType { get; set; }
        public Color GridColor { get; set; } = Color.LightGray;
        public bool GridLines { get; set; }
        public bool TouchScrolling { get; set; } = true;
        public bool KeyNavigation { get; set; } = true;
        public ScrollBar VScrollBar => m_vscroll;

        public int ScrollPos
        {
            get { return m_vscroll.Value; }
            set
            {
                int max = Math.Max(0, m_vscroll.Maximum - m_vscroll.LargeChange + 1);
                m_vscroll.Value = Math.Max(0, Math.Min(max, value));
            }
        }

        public event RowAddingEventHandler RowAdding;
        public event EventHandler ActiveRowChanged;
        public event CellEventHandler CellClick;
        public event RowEnteredEventHandler RowEntered;

        /// <summary>Fills the rows from a list of objects, one bound row per object.</summary>
        public object DataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                BeginUpdate();
                DataRows.Clear();
                if (value is IEnumerable e)
                    foreach (object o in e) DataRows.Add(new BoundRow(-1, -1, o, null, true));
                EndUpdate();
            }
        }

        public int ActiveRowIndex
        {
            get { return m_activeRow; }
            set
            {
                if (value >= DataRows.Count) value = DataRows.Count - 1;
                if (value < -1) value = -1;
                if (value == m_activeRow) return;
                m_activeRow = value;
                UpdateScrollBar();
                if (value >= 0) EnsureVisible(value);
                Invalidate();
                ActiveRowChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Row ActiveRow => m_activeRow >= 0 && m_activeRow < DataRows.Count ? DataRows[m_activeRow] : null;

        public static SolidBrush GetBrush(Color color)
        {
            lock (s_brushes)
            {
                if (!s_brushes.TryGetValue(color.ToArgb(), out var b)) s_brushes[color.ToArgb()] = b = new SolidBrush(color);
                return b;
            }
        }

        public static StringFormat CreateStringFormat(Alignment a)
        {
            var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
            int i = (int)a;
            sf.LineAlignment = (StringAlignment)(i / 3);
            sf.Alignment = (StringAlignment)(i % 3);
            return sf;
        }

        public static Rectangle AlignRect(Size size, Rectangle bounds, Alignment a)
        {
            int i = (int)a;
            int x = bounds.X + (bounds.Width - size.Width) * (i % 3) / 2;
            int y = bounds.Y + (bounds.Height - size.Height) * (i / 3) / 2;
            return new Rectangle(x, y, size.Width, size.Height);
        }

        public void BeginUpdate() { m_updateCount++; }
        public void EndUpdate()
        {
            if (m_updateCount > 0 && --m_updateCount == 0) OnRowsChanged();
        }

        internal void OnRowsChanged()
        {
            m_noMoreRows = false;
            if (m_activeRow >= DataRows.Count) m_activeRow = DataRows.Count - 1;
            if (m_updateCount > 0) return;
            UpdateScrollBar();
            Invalidate();
        }

        /// <summary>Inserts a row; an index of -1 appends it.</summary>
        public void InsertRow(Row row, int index)
        {
            if (index < 0 || index > DataRows.Count) index = DataRows.Count;
            DataRows.Insert(index, row);
        }

        /// <summary>Pulls rows through RowAdding until the view is filled or no row comes.</summary>
        public void LoadDataManually()
        {
            m_noMoreRows = false;
            PullRows();
        }

        private void PullRows()
        {
            if (m_pulling || m_noMoreRows) return;
            m_pulling = true;
            try
            {
                int needed = ScrollPos + CalculateClientRect().Height;
                while (GetRowTop(DataRows.Count) <= needed)
                {
                    var e = new RowAddingEventArgs(DataRows.Count);
                    OnRowAdding(e);
                    if (e.Cancel || e.Row == null) { m_noMoreRows = true; break; }
                    DataRows.Add(e.Row);
                    m_noMoreRows = false;
                }
            }
            finally { m_pulling = false; }
        }

        protected virtual void OnRowAdding(RowAddingEventArgs e) { RowAdding?.Invoke(this, e); }

        protected virtual void OnScroll() { PullRows(); }

        protected virtual Rectangle CalculateClientRect()
        {
            Rectangle r = ClientRectangle;
            if (m_vscroll.Visible) r.Width -= m_vscroll.Width;
            return r;
        }

        public RowTemplate GetTemplate(Row row)
        {
            if (Templates.Count == 0) return null;
            bool sel = row.Owner == this && DataRows.IndexOf(row) == m_activeRow;
            int i = sel ? (row.SelectedTemplateIndex >= 0 ? row.SelectedTemplateIndex : SelectedTemplateIndex)
                        : (row.TemplateIndex >= 0 ? row.TemplateIndex : TemplateIndex);
            if (i < 0 || i >= Templates.Count) i = 0;
            return Templates[i];
        }

        private int GetRowHeight(int index)
        {
            Row r = DataRows[index];
            RowTemplate t = GetTemplate(r);
            return t != null ? t.GetHeight(r) + (GridLines ? 1 : 0) : 0;
        }

        /// <summary>Top of a row in content coordinates (index may be Count for the content height).</summary>
        private int GetRowTop(int index)
        {
            int y = 0;
            for (int i = 0; i < index && i < DataRows.Count; i++) y += GetRowHeight(i);
            return y;
        }

        private void UpdateScrollBar()
        {
            Rectangle rc = CalculateClientRect();
            int total = GetRowTop(DataRows.Count);
            int page = Math.Max(1, rc.Height);
            m_vscroll.Maximum = Math.Max(total, page) - 1;
            m_vscroll.LargeChange = page;
            m_vscroll.SmallChange = Templates.Count > 0 ? Math.Max(1, Templates[0].Height) : 16;
            m_vscroll.Visible = ShowScrollbar && total > page;
            if (m_vscroll.Value > Math.Max(0, m_vscroll.Maximum - page + 1)) ScrollPos = m_vscroll.Value;
        }

        public void EnsureVisible(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= DataRows.Count) return;
            int top = GetRowTop(rowIndex), h = GetRowHeight(rowIndex);
            int view = CalculateClientRect().Height;
            if (top < ScrollPos) ScrollPos = top;
            else if (top + h > ScrollPos + view) ScrollPos = top + h - view;
        }

        /// <summary>Bounds of a cell of a row in client coordinates.</summary>
        public Rectangle GetCellBounds(int rowIndex, int cellIndex)
        {
            Rectangle rc = CalculateClientRect();
            Row row = DataRows[rowIndex];
            RowTemplate t = GetTemplate(row);
            Rectangle b = t.CellTemplates[cellIndex].GetBounds(rc.Width);
            if (b.Height == -1) b.Height = t.GetHeight(row) - b.Y;
            b.Offset(rc.X, rc.Y + GetRowTop(rowIndex) - ScrollPos);
            return b;
        }

        public int GetRowAtPoint(Point pt)
        {
            Rectangle rc = CalculateClientRect();
            int y = pt.Y - rc.Y + ScrollPos, top = 0;
            for (int i = 0; i < DataRows.Count; i++)
            {
                int h = GetRowHeight(i);
                if (y >= top && y < top + h) return i;
                top += h;
            }
            return -1;
        }

        /// <summary>The row and cell under a client point, or null when no row is there.</summary>
        public CellEventArgs GetCellAtPoint(Point pt)
        {
            int ri = GetRowAtPoint(pt);
            if (ri < 0) return null;
            Row row = DataRows[ri];
            RowTemplate t = GetTemplate(row);
            Rectangle rc = CalculateClientRect();
            int y = pt.Y - rc.Y + ScrollPos - GetRowTop(ri);
            for (int ci = t.CellTemplates.Count - 1; ci >= 0; ci--)
            {
                Cell c = t.CellTemplates[ci];
                Rectangle b = c.GetBounds(rc.Width);
                if (b.Height == -1) b.Height = t.GetHeight(row) - b.Y;
                if (c.Visible && b.Contains(pt.X - rc.X, y)) return new CellEventArgs(row, c, ri, ci);
            }
            return new CellEventArgs(row, null, ri, -1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (m_updateCount == 0) PullRows();
            Graphics g = e.Graphics;
            Rectangle rc = CalculateClientRect();
            g.FillRectangle(GetBrush(BackColor), rc);
            int y = rc.Y - ScrollPos;
            var clip = g.Clip;
            g.SetClip(rc);
            for (int i = 0; i < DataRows.Count && y < rc.Bottom; i++)
            {
                Row row = DataRows[i];
                RowTemplate t = GetTemplate(row);
                if (t == null) break;
                int h = t.GetHeight(row);
                if (y + h >= rc.Top) t.Draw(g, rc.X, y, row, rc.Width, h);
                y += h;
                if (GridLines)
                {
                    using (var pen = new Pen(GridColor)) g.DrawLine(pen, rc.X, y, rc.Right, y);
                    y++;
                }
            }
            g.Clip = clip;
            base.OnPaint(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrollBar();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            m_mouseDown = true;
            m_dragging = false;
            m_downPoint = e.Location;
            m_downScroll = ScrollPos;
            int ri = GetRowAtPoint(e.Location);
            if (ri >= 0) ActiveRowIndex = ri;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (m_mouseDown && TouchScrolling && Math.Abs(e.Y - m_downPoint.Y) > SystemInformation.DragSize.Height)
            {
                m_dragging = true;
                ScrollPos = m_downScroll - (e.Y - m_downPoint.Y);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            m_mouseDown = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ScrollPos -= e.Delta * m_vscroll.SmallChange / 120 * 3;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (m_dragging) return;
            CellEventArgs cea = GetCellAtPoint(PointToClient(MousePosition));
            if (cea == null) return;
            if (cea.Cell != null)
            {
                cea.Cell.OnCellEntered(new CellEnteredEventArgs(cea.DataRow, cea.CellIndex));
                CellClick?.Invoke(this, cea);
            }
            OnRowEntered(new RowEnteredEventArgs(cea.RowIndex, cea.DataRow));
        }

        protected virtual void OnRowEntered(RowEnteredEventArgs e) { RowEntered?.Invoke(this, e); }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            return KeyNavigation && (k == Keys.Up || k == Keys.Down) || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!KeyNavigation || e.Handled) return;
            if (e.KeyCode == Keys.Down && m_activeRow < DataRows.Count - 1) { ActiveRowIndex = m_activeRow + 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Up && m_activeRow > 0) { ActiveRowIndex = m_activeRow - 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Enter && ActiveRow != null) { OnRowEntered(new RowEnteredEventArgs(m_activeRow, ActiveRow)); e.Handled = true; }
        }
    }
}
