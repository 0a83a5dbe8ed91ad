/*
 * Shows the items of any IEnumerable as list rows, read lazily through one open enumerator and
 * wrapped in ListBoundRow objects that share a property mapping cached per item type. ReloadData
 * opens a fresh enumerator and preloads rows; later rows come in through OnRowAdding, GetObject,
 * BoundRows, paint and scroll handling, and the MoreDataNeeded event. While the enumerator is
 * still open but yields a null item, a single PleaseWaitRow placeholder is kept as the last row.
 * An IBindingList source patches rows in place through ListChanged, and a source with a
 * MoveNextCompleted event triggers loading when it fires. Painting goes through a static bitmap
 * shared by all instances; RowTemplate3D draws the placeholder as a loading message and other rows
 * with an optional bottom border.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;
using Renvaren.Controls.AdvancedList;
using Renvaren.Controls.OutlookControls;
using Renvaren.Controls.CommonControls;
using Renvaren.Core.Drawing;


namespace Renvaren.UI.WindowsMobile
{
    public class AdvancedListEx : AdvancedList
    {
        #region Fields of AdvancedListEx
        /// <summary>
        /// Bottom strip kept free for the rounded-corner drawing; zero unless
        /// FormFactory.UseRoundedCorners, and then 6 before ScaleControl scales it.
        /// </summary>
        protected Size m_padding;       // odstupy
        /// <summary>
        /// Enumerator over m_dataSource; null before ReloadData, after Clear or disposal, and once
        /// MoveNext returns false, which callers use to tell "end of data" from "null item".
        /// </summary>
        private IEnumerator m_enumerator;
        private IEnumerable m_dataSource;
        /// <summary>
        /// Mapping built for m_cachedType; both are reset together with the enumerator.
        /// </summary>
        private PropertyMapping m_mapping;
        private Type m_cachedType;
        /// <summary>
        /// Set by RegisterNotifyEvents; its negation is passed to each row as hookPropertyChanged,
        /// because a binding list reports item changes through ListChanged instead.
        /// </summary>
        private bool m_sourceIsBindingList;
        /// <summary>
        /// Nesting depth of BeginUpdate/EndUpdate; only the outermost pair reaches the base class.
        /// </summary>
        private int m_updateCount;
        /// <summary>
        /// Static, so every list of this type paints into the same bitmap.
        /// </summary>
        private static Bitmap m_tempBuffer;
        /// <summary>
        /// Scrollbar Maximum at which MoreDataNeeded was last raised from scrolling, so each
        /// Maximum raises it at most once; Clear resets it to 0.
        /// </summary>
        private int m_lastScrollRequest;
        /// <summary>
        /// Single placeholder instance, recognised everywhere by reference equality and kept only
        /// as the last row.
        /// </summary>
        internal Row PleaseWaitRow = new Row();
        #endregion

        #region Constructor, Mouse Click Handlers
        public AdvancedListEx()
        {
            ShowScrollbar = false;
            ToolTipType = ToolTipType.DataCells;
            if (FormFactory.UseRoundedCorners)
            {
                m_padding = new Size(0, 6);
            }

            RowAdding += new RowAddingEventHandler(Dummy_RowAdding);
            ActiveRowChanged += new EventHandler(AdvancedListEx_ActiveRowChanged);
            CellClick += new CellEventHandler(AdvancedListEx_CellClick);
            // With 96 DPI as the design base, a 192 DPI screen gives ScaleControl a factor of 2,
            // so a padding of 6 becomes 12.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
        }       

        /// <summary>
        /// A click on a cell inside a parent ListView is offered first to ListView.OnCellClick,
        /// then to cell editing; the base click runs only when neither handles it.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            // Control.MousePosition is in screen coordinates, so it is converted before the hit
            // test.
            Point pt = PointToClient(new Point(Control.MousePosition.X, Control.MousePosition.Y));
            CellEventArgs cea = GetCellAtPoint(pt);
            if (cea != null && cea.CellIndex >= 0 && cea.Cell != null)
            {
                ListView listView = this.Parent as ListView;
                if (listView != null)
                {
                    BoundRow row = cea.DataRow as BoundRow;
                    // The cell id is the column name, or the integer column index when the cell is
                    // bound by index.
                    object cellId = cea.Cell.CellSource.ColumnName;
                    if (cea.Cell.CellSource.SourceType == CellSourceType.ColumnIndex)
                    {
                        cellId = cea.Cell.CellSource.ColumnIndex;
                    }
                    // Rows that are not BoundRow skip the ListView callback and go straight to the
                    // edit attempt.
                    if (row != null && listView.OnCellClick(cea.RowIndex, cea.CellIndex, row.Data, cellId, default(ListCellKind)))
                    {
                        return;
                    }
                    if (TryStartEditCell(cea))
                    {
                        return;
                    }
                }
            }
            base.OnClick(e);
        }

        private void AdvancedListEx_CellClick(object sender, CellEventArgs e)
        {
            TryStartEditCell(e);
        }

        /// <summary>
        /// Returns true only for a BaseEditCell, after starting its edit on the clicked row.
        /// </summary>
        private bool TryStartEditCell(CellEventArgs e)
        {
            BaseEditCell ebc = e.Cell as BaseEditCell;
            if (ebc != null)
            {
                ebc.BeginEdit(e.RowIndex);
            }
            return ebc != null;
        }

        /// <summary>
        /// Only needed with a TemplateSelector; without it every row keeps the fixed indices set by
        /// CreateRow.
        /// </summary>
        private void AdvancedListEx_ActiveRowChanged(object sender, EventArgs e)
        {
            if (this.TemplateSelector != null)
            {
                int row = this.ActiveRowIndex;
                if (row >= 0 && row < this.DataRows.Count)
                {
                    BoundRow br = this.DataRows[row] as BoundRow;
                    if (br != null)
                    {
                        UpdateRowTemplate(br);
                    }
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken before the base handler so key input goes to the list.
            this.Focus();
            base.OnMouseDown(e);
        }
        #endregion

        #region Dispose Enumerator
        protected override void Dispose(bool disposing)
        {
            // The source is unhooked before m_dataSource is cleared, because RegisterNotifyEvents
            // finds the events through that field.
            if (disposing)
            {
                DisposeEnumerator();
                RegisterNotifyEvents(false);
                m_dataSource = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Attached in the constructor, so any raised RowAdding event fails the assertion.
        /// </summary>
        private void Dummy_RowAdding(object sender, RowAddingEventArgs e)
        {
            Trace.Assert(false);    // updating rows manually not allowed
        }

        private void DisposeEnumerator()
        {
            if (m_enumerator != null)
            {
                // The fields are cleared before Dispose runs, so the list is already reset if
                // Dispose throws.
                IDisposable disposable = m_enumerator as IDisposable;
                m_enumerator = null;
                m_mapping = null;
                m_cachedType = null;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }
        #endregion

        #region Register Notify events...
        /// <summary>
        /// Also sets m_sourceIsBindingList as a side effect, so it must run after m_dataSource is
        /// assigned. MoveNextCompleted is found by reflection, so any source type that declares
        /// such an event is hooked without a shared interface.
        /// </summary>
        private void RegisterNotifyEvents(bool register)
        {
            m_sourceIsBindingList = false;
            IBindingList blist = m_dataSource as IBindingList;
            if (blist != null)
            {
                m_sourceIsBindingList = true;
                if (register) blist.ListChanged += new ListChangedEventHandler(Source_ListChanged);
                else blist.ListChanged -= new ListChangedEventHandler(Source_ListChanged);
            }

            if (m_dataSource != null)
            {
                EventInfo evt = m_dataSource.GetType().GetEvent("MoveNextCompleted");
                if (evt != null)
                {
                    if (register) evt.GetAddMethod().Invoke(m_dataSource, new object[] { new EventHandler(AsyncEnumerable_MoveNextCompleted) });
                    else evt.RemoveEventHandler(m_dataSource, new EventHandler(AsyncEnumerable_MoveNextCompleted));
                }
            }
        }

        /// <summary>
        /// Maps binding-list changes onto rows at e.NewIndex; other change kinds, such as moves,
        /// are ignored. With 10 loaded rows, deleting item 3 removes row 3, while a deletion at
        /// index 12 is skipped because that item was never loaded.
        /// </summary>
        private void Source_ListChanged(object sender, ListChangedEventArgs e)
        {
            ListChangedType type = e.ListChangedType;
            if (type == ListChangedType.Reset)
            {
                ReloadData();
                return;
            }
            int row = e.NewIndex;
            if (type == ListChangedType.ItemDeleted)
            {
                if (row < this.DataRows.Count)
                {
                    this.DataRows.RemoveAt(row);
                }
                return;
            }
            if (type == ListChangedType.ItemAdded)
            {
                // Using <= lets an item added right after the last loaded row be appended; items
                // further out are left to later reads.
                if (row <= this.DataRows.Count)
                {
                    BoundRow r = CreateRow(((IList)m_dataSource)[row]);
                    this.DataRows.Insert(row, r);
                }
                return;
            }
            if (type == ListChangedType.ItemChanged)
            {
                if (row >= 0 && row < this.DataRows.Count)
                {
                    this.DataRows[row].Update();
                }
                return;
            }
        }

        /// <summary>
        /// Example: Maximum 500 and LargeChange 100 give a threshold of 400, so at ScrollPos 420
        /// one more row is read; the placeholder is then removed.
        /// </summary>
        private void AsyncEnumerable_MoveNextCompleted(object sender, EventArgs e)
        {
            int threshold = this.VScrollBar.Maximum - this.VScrollBar.LargeChange;
            if (threshold > 0 && this.ScrollPos >= threshold)
            {
                LoadRows(1);
            }
            ShowPleaseWait(false);
            this.LoadDataManually();
        }
        #endregion

        #region Row Templates
        public void UpdateRowTemplate(int rowIndex)
        {
            RowCollection rows = this.DataRows;
            if (rows != null && rowIndex >= 0 && rowIndex < rows.Count)
            {
                BoundRow r = rows[rowIndex] as BoundRow;
                if (r != null)
                {
                    UpdateRowTemplate(r);
                }
            }
        }

        /// <summary>
        /// The selector is called twice with the same data: false yields the normal template and
        /// true the selected one.
        /// </summary>
        private void UpdateRowTemplate(BoundRow r)
        {
            Func<object, bool, int> del = this.TemplateSelector;
            if (del != null)
            {
                r.TemplateIndex = del(r.Data, false);
                r.SelectedTemplateIndex = del(r.Data, true);
            }
            else
            {
                r.TemplateIndex = this.TemplateIndex;
                r.SelectedTemplateIndex = this.SelectedTemplateIndex;
            }
        }

        /// <summary>
        /// Gets the row's data item and whether the selected template is wanted; returns a template
        /// index.
        /// </summary>
        public Func<object, bool, int> TemplateSelector { get; set; }
        #endregion

        #region Read Next Data
        /// <summary>
        /// The old source is unhooked while m_dataSource still refers to it; Clear then drops the
        /// enumerator and rows. No rows are read here, so ReloadData must follow.
        /// </summary>
        private void SetDataSource(IEnumerable dataSource)
        {
            RegisterNotifyEvents(false);
            m_dataSource = null;
            Clear();            
            m_dataSource = dataSource;
            RegisterNotifyEvents(true);
        }

        public IEnumerable ObjectConnector
        {
            get
            {
                return m_dataSource;
            }
            set
            {
                SetDataSource(value);
            }
        }

        /// <summary>
        /// Returns null both at the end, after disposing the enumerator, and for a null item, in
        /// which case the enumerator stays open.
        /// </summary>
        private object ReadNext()
        {
            if (m_enumerator != null)
            {
                if (m_enumerator.MoveNext())
                {
                    return m_enumerator.Current;
                }
                DisposeEnumerator();
            }
            return null;
        }

        /// <summary>
        /// The cache holds only the last item type, so items alternating between types A and B
        /// rebuild the mapping on every row.
        /// </summary>
        private PropertyMapping GetMapping(object obj)
        {
            Type t = obj.GetType();

            if (t != m_cachedType)
            {
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(obj);
                m_mapping = new PropertyMapping(properties);
                m_cachedType = t;
            }
            return m_mapping;
        }

        /// <summary>
        /// Read next row, remove please wait
        /// </summary>
        /// <returns>Null when enumerator is at end.</returns>
        private BoundRow ReadNextRow()
        {
            object obj = ReadNext();
            if (obj != null)
            {
                return CreateRow(obj);
            }
            // A null item with an open enumerator shows the placeholder; at the end of data it is
            // removed.
            bool show = m_enumerator != null;
            ShowPleaseWait(show);
            return null;
        }

        private BoundRow CreateRow(object obj)
        {
            PropertyMapping map = GetMapping(obj);
            // The row starts with the list's template indices, which UpdateRowTemplate may then
            // replace through the selector.
            BoundRow row = new ListBoundRow(this.TemplateIndex, this.SelectedTemplateIndex, obj, map, !m_sourceIsBindingList);
            UpdateRowTemplate(row);
            return row;
        }


        /// <summary>
        /// Row whose name indexer returns the whole item for a null or empty name, and whose int
        /// indexer reads from the item itself when it is an IList.
        /// </summary>
        private class ListBoundRow : BoundRow
        {
            public ListBoundRow(int templateIndex, int selectedTemplateIndex, object data, PropertyMapping map, bool hookPropertyChanged)
                : base(templateIndex, selectedTemplateIndex, data, map, hookPropertyChanged)
            {
            }

            public override object this[string name]
            {
                get
                {
                    return string.IsNullOrEmpty(name) ? this.Data : base[name];
                }

                set
                {
                    base[name] = value;
                }
            }

            public override object this[int index]
            {
                get
                {
                    IList l = this.Data as IList;
                    if (l != null)
                    {
                        return l[index];
                    }
                    return base[index];
                }
                set
                {
                    base[index] = value;
                }
            }
        }


        /// <returns>True if at least one row was loaded.</returns>
        private bool LoadRows(int nRowsToLoad)
        {
            // Rows go in before the placeholder so it stays last: with 5 rows whose last is
            // PleaseWaitRow, the new row is inserted at 4.
            bool load = false;

            for (int i = 0; i < nRowsToLoad; i++)
            {
                Row row = ReadNextRow();
                if (row == null)
                {
                    break;
                }
                int index = this.DataRows.Count;
                if (index > 0 && this.DataRows[index - 1] == PleaseWaitRow)
                {
                    index--;
                }
                this.InsertRow(row, index);
                load = true;
            }

            return load;
        }

        /// <summary>
        /// The base handler is not called; the next item is supplied from the enumerator, and the
        /// add is cancelled when ReadNextRow returns null.
        /// </summary>
        protected override void OnRowAdding(RowAddingEventArgs e)
        {
            Row r = ReadNextRow();
            if (r != null)
            {
                e.Row = r;
            }
            else
            {
                e.Cancel = true;
            }
        }

        #endregion

        #region void Clear(), void ReloadData()
        public void Clear()
        {
            m_lastScrollRequest = 0;
            DisposeEnumerator();
            if (this.DataRows != null)
            {
                this.DataRows.Clear();
            }
        }

        public void BeginUpdate()
        {
            // Begin, Begin, End, End calls base.BeginUpdate once and base.EndUpdate only on the
            // last End.
            if (m_updateCount++ == 0)
            {
                base.BeginUpdate();
            }
        }
        public void EndUpdate()
        {
            Trace.Assert(m_updateCount > 0);
            if (--m_updateCount == 0)
            {
                base.EndUpdate();
            }
        }

        /// <summary>
        /// Requires a data source, since GetEnumerator is called on it directly; the rows are
        /// replaced inside one update block.
        /// </summary>
        public void ReloadData()
        {
            DisposeEnumerator();
            m_enumerator = m_dataSource.GetEnumerator();

            try
            {
                int oldCount = this.DataRows.Count;

                this.BeginUpdate();
                this.DataRows.Clear();

                this.LoadDataManually();
                // first call to MoveNext could have blocked for long
                IList list = m_dataSource as IList;
                // For an IList, Count + 1 reads take every item plus one failing MoveNext, so the
                // enumerator ends disposed: 7 items load 7 rows. Other sources preload 20 rows
                // only if rows were shown before and otherwise load later on demand.
                if (list != null)
                {
                    LoadRows(list.Count + 1);
                }
                else if (oldCount > 0)
                {
                    LoadRows(20);
                }
                // Raised after every reload, so subscribers can request more data.
                OnMoreDataNeeded();
            }
            finally
            {
                this.EndUpdate();
            }            
        }

        public void ReloadDataAndSelectFirst()
        {
            ReloadData();
            if (this.DataRows.Count > 0)
            {
                this.ActiveRowIndex = 0;
            }
        }

        /// <summary>
        /// The outer update block makes the reload and the selection one update. BoundRows loads
        /// further batches until a row's data matches, and each visited item is cast to T; without
        /// a match, ActiveRowIndex is not set here.
        /// </summary>
        public void ReloadAndSelect<T>(Predicate<T> match)
        {
            try
            {
                BeginUpdate();
                ReloadData();
                int index = 0;
                foreach (BoundRow r in BoundRows())
                {
                    if (r != null && match((T)r.Data))
                    {
                        this.ActiveRowIndex = index;
                        break;
                    }
                    index++;
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Loads batches of 20 until the index exists: index 45 with 20 rows takes two batches.
        /// Returns null when the data ends first or the row is not a BoundRow, such as the
        /// placeholder.
        /// </summary>
        public object GetObject(int index)
        {
            while (index >= this.DataRows.Count)
            {
                bool load = LoadRows(20);
                if (!load)
                {
                    return null;
                }
            }

            BoundRow br = this.DataRows[index] as BoundRow;
            return br != null ? br.Data : null;
        }

        public object GetSelectedObject()
        {
            int row = this.ActiveRowIndex;
            if (row >= 0)
            {
                return GetObject(row);
            }
            return null;
        }

        /// <summary>
        /// Lazy: yields the loaded rows, re-reads Count, loads another 20 and stops when nothing
        /// more loads. Rows that are not BoundRow are yielded as null.
        /// </summary>
        public IEnumerable<BoundRow> BoundRows()
        {
            int index = 0;
            for(; ;)
            {
            	int count = this.DataRows.Count;
            	for(;index < count; ++index)
            	{
            		yield return this.DataRows[index] as BoundRow;
            	}
            
            	if (!LoadRows(20))
            	{
            		break;
            	}
            }
        }

        /// <summary>
        /// Sets the highlighted text of the named TextCell in both the normal and the selected
        /// template.
        /// </summary>
        public void SetFilterText(string cellName, string filterText)
        {
            int normalIndex = this.TemplateIndex, selectedIndex = this.SelectedTemplateIndex;
            (this.Templates[normalIndex][cellName] as TextCell).SelectedText = filterText;
            (this.Templates[selectedIndex][cellName] as TextCell).SelectedText = filterText;
        }
        #endregion

        /// <summary>
        /// The size is the largest width and height over all screens and AppForm.Instance, taken
        /// separately. The bitmap is recreated only when that size changes, for example when a
        /// 480x800 form grows to 800x800.
        /// </summary>
        protected static Bitmap GetTempBuffer()
        {
            int width = Screen.PrimaryScreen.Bounds.Width;
            int height = Screen.PrimaryScreen.Bounds.Height;
            foreach (Screen screen in Screen.AllScreens)
            {
                if (width < screen.Bounds.Width) width = screen.Bounds.Width;
                if (height < screen.Bounds.Height) height = screen.Bounds.Height;
            }
            AppForm activeForm = AppForm.Instance;
            if (activeForm != null)
            {
                if (width < activeForm.Width) width = activeForm.Width;
                if (height < activeForm.Height) height = activeForm.Height;
            }

            if (m_tempBuffer != null)
            {
                if (m_tempBuffer.Width != width || m_tempBuffer.Height != height)
                {
                    m_tempBuffer.Dispose();
                    m_tempBuffer = null;
                }
            }

            if (m_tempBuffer == null)
            {
                m_tempBuffer = new Bitmap(width, height);
            }

            return m_tempBuffer;
        }

        protected static void ReleaseTempBuffer(Bitmap buffer)
        {
        }

        protected override void OnScroll()
        {
            base.OnScroll();

            ScrollBar vscr = this.VScrollBar;
            // Example: Maximum 1000, LargeChange 200, Value 650 gives 650 + 400 > 1000, so
            // MoreDataNeeded is raised once; it is not raised again until Maximum changes.
            if (vscr != null && vscr.Maximum > 0 && m_lastScrollRequest != vscr.Maximum && vscr.Value + vscr.LargeChange * 2 > vscr.Maximum)
            {
                m_lastScrollRequest = vscr.Maximum;
                this.OnMoreDataNeeded();
            }            
        }

        #region public event MoreDataNeededEventHander  MoreDataNeeded
        public event EventHandler MoreDataNeeded;

        private void OnMoreDataNeeded()
        {
            if (this.MoreDataNeeded != null)
            {
                this.MoreDataNeeded(this, EventArgs.Empty);
            }
        }
        #endregion

        /// <summary>
        /// The padding is scaled even with AutoScaleMode.None, where the base class gets a factor
        /// of 1.
        /// </summary>
        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            m_padding.Width = (int)(m_padding.Width * factor.Width);
            m_padding.Height = (int)(m_padding.Height * factor.Height);

            if (AutoScaleMode == AutoScaleMode.None)
            {
                factor = new SizeF(1.0f, 1.0f);
            }
            base.ScaleControl(factor, specified);

            // Set after base scaling, so these colours replace whatever it applied.
            GridColor = Color.White;
            BackColor = Platform.AppStyle.ListBackground;
        }

        /// <summary>
        /// With padding, a height of 300 and a padding of 6 give 293, moved down 1 below the
        /// separator line that OnNCPaint draws at the top.
        /// </summary>
        protected override Rectangle CalculateClientRect()
        {
            Rectangle rect = base.CalculateClientRect();
            if (m_padding.Height > 0)
            {
                rect.Height = rect.Height - m_padding.Height - 1;
                rect.Y++;
            }
            return rect;
        }

        /// <summary>
        /// Draws the 1-pixel separator at the top and, with padding, a rounded strip at the bottom
        /// of the client area in the list and parent colours; this requires a Parent.
        /// </summary>
        protected virtual void OnNCPaint(Graphics g)
        {
            using (SolidBrush br = new SolidBrush(Platform.AppStyle.ListSeparator))
            {
                g.FillRectangle(br, 0, 0, this.Width, 1);
            }
            if (m_padding.Height > 0)
            {
                using (Brush brClient = new SolidBrush(this.BackColor))
                using (Brush brOut = new SolidBrush(this.Parent.BackColor))
                {
                    Size sz = ClientRectangle.Size;
                    Rectangle rect = new Rectangle(0, 0, sz.Width, m_padding.Height);
                    rect.Y += sz.Height - m_padding.Height;
                    ExtendDraw.DrawRoundRect(g, rect, brClient, brOut, false);
                }
            }
        }

        /// <summary>
        /// Draws the non-client parts, rows, empty message and scroll indicator into the buffer;
        /// OnPaint then copies it to the screen.
        /// </summary>
        protected void InternalPaint(Bitmap backBuffer, Rectangle clipRectangle)
        {
            using (Graphics g = Graphics.FromImage(backBuffer))
            {
                PaintEventArgs e = new PaintEventArgs(g, clipRectangle);
                OnNCPaint(g);
                if (this.ObjectConnector != null && this.DataRows.Count == 0)
                {                    
                    base.OnPaint(e);
                }
                base.OnPaint(e);

                Rectangle rc = CalculateClientRect();
                DrawEmptyMessage(g, rc);
                // reisenie pre painting pre scrollbar, ak scrollbar je aktivny (vacsi ako 0) a velkost rc je mensia ako maximum scroll baru tak vykreslime scroll indicator
                ScrollBar sb = VScrollBar;
                if (sb != null && sb.Maximum > 0 && rc.Height < sb.Maximum)
                {
                    // Example: a client height of 300 shrinks to 296; with Value 200, Maximum 1000
                    // and LargeChange 300, integer arithmetic puts the thumb 59 pixels down, 88
                    // pixels tall.
                    rc.Inflate(0, -2);
                    int width = BaseForm.ScaleCoord(4);
                    rc.X = rc.X + rc.Width - width - 1;
                    rc.Width = width;
                    rc.Y = rc.Top + rc.Height * sb.Value / sb.Maximum;
                    rc.Height = rc.Height * sb.LargeChange / sb.Maximum;
                    using (SolidBrush sbrush = new SolidBrush(Color.FromArgb(0x80, 0x20, 0x20, 0x20)))
                    {
                        g.FillRectangle(sbrush, rc);
                    }
                }
                else if (m_enumerator != null && sb.Maximum == rc.Height - 1)
                {
                    LoadRows(1);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The whole control is rendered into the shared buffer and copied at 0,0, not only the
            // clip area.
            Bitmap tmpBmp = GetTempBuffer();
            InternalPaint(tmpBmp, e.ClipRectangle);
            e.Graphics.DrawImage(tmpBmp, 0, 0);
        }

        /// <summary>
        /// Ordinal, case-sensitive match on cell names in template order; returns -1 if none
        /// matches.
        /// </summary>
        public static int GetCellIndex(AdvancedList list, int template, string cellName)
        {
            int index = 0;
            foreach (Cell cell in list.Templates[template].CellTemplates)
            {
                if (String.CompareOrdinal(cell.Name, cellName) == 0)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Gets the Parent control and returns the text shown when the list has no rows.
        /// </summary>
        public Func<object, string> GetEmptyListText { get; set; }

        private void DrawEmptyMessage(Graphics g, Rectangle rect)
        {
            if (this.DataRows.Count == 0 && GetEmptyListText != null)
            {
                string emptyText = GetEmptyListText(this.Parent);                
                using (Brush textBrush = new SolidBrush(Color.Navy))
                using (Font messageFont = new Font("Tahoma", 8F, FontStyle.Underline))
                {
                    ExtendDraw.DrawMultiLineCenterString(g, emptyText, messageFont, textBrush, rect);
                }
            }
        }

        /// <summary>
        /// Acts only when the wanted state differs from the current one; removal assumes the
        /// placeholder is the last row.
        /// </summary>
        private void ShowPleaseWait(bool show)
        {
            bool exists = this.DataRows.Count > 0 && this.DataRows[this.DataRows.Count - 1] == PleaseWaitRow;
            if (show != exists)
            {
                if (show)
                {
                    this.InsertRow(PleaseWaitRow, -1);
                }
                else
                {
                    this.DataRows.RemoveAt(this.DataRows.Count - 1);
                }
            }
        }
    }

    /// <summary>
    /// Row template with a design width whose Clone copies the height, colours and name and clones
    /// each cell template separately.
    /// </summary>
    internal class RowTemplate3D : RowTemplate
    {
        public RowTemplate3D(int designWidth)
        {
            this.DesignWidth = designWidth;
        }        

        public override RowTemplate Clone()
        {
            RowTemplate3D rt = new RowTemplate3D(this.DesignWidth);
            rt.Height = this.Height;
            foreach (Cell c in this.CellTemplates)
            {
                rt.CellTemplates.Add(c.Clone());
            }
            rt.BackColor = this.BackColor;
            rt.ForeColor = this.ForeColor;
            rt.Name = this.Name;
            return rt;
        }

        public Color BorderColor { get; set; }

        /// <summary>
        /// Parent must be an AdvancedListEx. The placeholder is filled with the list background and
        /// shows a loading message, 12 pixels in and aligned for right-to-left layouts; other rows
        /// get the base drawing and a bottom line.
        /// </summary>
        protected override void Draw(Graphics gr, int xOffset, int yOffset, Row row, int width, int height)
        {
            if (row == ((AdvancedListEx)this.Parent).PleaseWaitRow)
            {
                gr.FillRectangle(AdvancedList.GetBrush(this.Parent.BackColor), xOffset, yOffset, width, height);
                using (Font messageFont = BaseForm.CreateFont(12, FontStyle.Regular))
                using (StringFormat sf = new StringFormat())
                {
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Alignment = Platform.IsRightToLeft ? StringAlignment.Far : StringAlignment.Near;
                    gr.DrawString("Loading...", messageFont, Brushes.Black, new Rectangle(xOffset + 12, yOffset, width - 12, height), sf);
                }
                return;
            }
            base.Draw(gr, xOffset, yOffset, row, width, height);
            // A height of -1 is resolved from the row so the border lands on the row's last pixel
            // line.
            if (height == -1)
            {
                height = GetHeight(row);
            }
            // The default Color has an alpha of 0, so no border is drawn unless BorderColor is
            // set.
            if (BorderColor.A != 0)
            {
                using (Pen pen = new Pen(BorderColor))
                {
                    gr.DrawLine(pen, xOffset, yOffset + height - 1, xOffset + width, yOffset + height - 1);
                }
            }
        }
    }
}
