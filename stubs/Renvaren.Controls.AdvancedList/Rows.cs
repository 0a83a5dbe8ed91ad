// Stand-in for the Renvaren.Controls.AdvancedList toolkit library: rows, row templates and their collections.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;

namespace Renvaren.Controls.AdvancedList
{
    /// <summary>A row of the list; its values are read by the cells of its template.</summary>
    public class Row
    {
        private readonly List<object> m_values = new List<object>();
        public Row() : this(-1, -1) { }
        public Row(int templateIndex, int selectedTemplateIndex) { TemplateIndex = templateIndex; SelectedTemplateIndex = selectedTemplateIndex; }

        public int TemplateIndex { get; set; }
        public int SelectedTemplateIndex { get; set; }
        public AdvancedList Owner { get; internal set; }
        public int Index => Owner != null ? Owner.DataRows.IndexOf(this) : -1;
        public bool Selected => Owner != null && Owner.ActiveRowIndex == Index;

        public virtual object this[int index]
        {
            get { return index >= 0 && index < m_values.Count ? m_values[index] : null; }
            set { while (m_values.Count <= index) m_values.Add(null); m_values[index] = value; Update(); }
        }

        public virtual object this[string name]
        {
            get { return null; }
            set { }
        }

        /// <summary>Redraws the row with its current values.</summary>
        public virtual void Update() { Owner?.Invalidate(); }
    }

    /// <summary>Maps the property names of a row object to their descriptors.</summary>
    public class PropertyMapping
    {
        private readonly PropertyDescriptorCollection m_props;
        public PropertyMapping(PropertyDescriptorCollection properties) { m_props = properties; }
        public PropertyDescriptor this[string name] => name == null ? null : m_props.Find(name, false);
        public PropertyDescriptor this[int index] => index >= 0 && index < m_props.Count ? m_props[index] : null;
    }

    /// <summary>A row that shows the properties of a data object.</summary>
    public class BoundRow : Row
    {
        private readonly PropertyMapping m_map;
        public BoundRow(int templateIndex, int selectedTemplateIndex, object data, PropertyMapping map, bool hookPropertyChanged)
            : base(templateIndex, selectedTemplateIndex)
        {
            Data = data;
            m_map = map ?? new PropertyMapping(TypeDescriptor.GetProperties(data));
            if (hookPropertyChanged && data is INotifyPropertyChanged npc)
                npc.PropertyChanged += (s, e) => Update();
        }
        public BoundRow(object data) : this(-1, -1, data, null, false) { }

        public object Data { get; }

        public override object this[string name]
        {
            get { var p = m_map[name]; return p != null ? p.GetValue(Data) : null; }
            set { var p = m_map[name]; if (p != null) { p.SetValue(Data, value); Update(); } }
        }

        public override object this[int index]
        {
            get { var p = m_map[index]; return p != null ? p.GetValue(Data) : null; }
            set { var p = m_map[index]; if (p != null) { p.SetValue(Data, value); Update(); } }
        }
    }

    public class RowCollection : Collection<Row>
    {
        private readonly AdvancedList m_owner;
        internal RowCollection(AdvancedList owner) { m_owner = owner; }
        protected override void InsertItem(int index, Row item) { item.Owner = m_owner; base.InsertItem(index, item); m_owner.OnRowsChanged(); }
        protected override void SetItem(int index, Row item) { item.Owner = m_owner; base.SetItem(index, item); m_owner.OnRowsChanged(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); m_owner.OnRowsChanged(); }
        protected override void ClearItems() { base.ClearItems(); m_owner.OnRowsChanged(); }
    }

    public class CellCollection : Collection<Cell>
    {
        private readonly RowTemplate m_owner;
        internal CellCollection(RowTemplate owner) { m_owner = owner; }
        protected override void InsertItem(int index, Cell item) { item.Owner = m_owner; base.InsertItem(index, item); }
        protected override void SetItem(int index, Cell item) { item.Owner = m_owner; base.SetItem(index, item); }
        public Cell this[string name]
        {
            get { foreach (Cell c in this) if (c.Name == name) return c; return null; }
        }
    }

    /// <summary>Describes how a row looks: its height, colours and cells.</summary>
    public class RowTemplate
    {
        public RowTemplate() { CellTemplates = new CellCollection(this); }
        public RowTemplate(int designWidth) : this() { DesignWidth = designWidth; }

        public string Name { get; set; }
        public int Height { get; set; } = 16;
        public int DesignWidth { get; set; }
        public Color BackColor { get; set; } = Color.White;
        public Color ForeColor { get; set; } = Color.Black;
        public CellCollection CellTemplates { get; }
        public AdvancedList Parent { get; internal set; }

        public Cell this[int index] => CellTemplates[index];
        public Cell this[string name] => CellTemplates[name];

        public virtual RowTemplate Clone()
        {
            var rt = new RowTemplate { Name = Name, Height = Height, DesignWidth = DesignWidth, BackColor = BackColor, ForeColor = ForeColor };
            foreach (Cell c in CellTemplates) rt.CellTemplates.Add(c.Clone());
            return rt;
        }

        public virtual int GetHeight(Row row) => Height;

        /// <summary>Draws the row at the offset; a height of -1 means the template height.</summary>
        protected internal virtual void Draw(Graphics gr, int xOffset, int yOffset, Row row, int width, int height)
        {
            if (height == -1) height = GetHeight(row);
            gr.FillRectangle(AdvancedList.GetBrush(BackColor), xOffset, yOffset, width, height);
            foreach (Cell c in CellTemplates)
            {
                Rectangle b = c.GetBounds(width);
                if (b.Height == -1) b.Height = height - b.Y;
                b.Offset(xOffset, yOffset);
                c.Draw(gr, b, row);
            }
        }
    }

    public class TemplateSet : Collection<RowTemplate>
    {
        private readonly AdvancedList m_owner;
        internal TemplateSet(AdvancedList owner) { m_owner = owner; }
        protected override void InsertItem(int index, RowTemplate item) { item.Parent = m_owner; base.InsertItem(index, item); m_owner.Invalidate(); }
        protected override void SetItem(int index, RowTemplate item) { item.Parent = m_owner; base.SetItem(index, item); m_owner.Invalidate(); }
        public RowTemplate this[string name]
        {
            get { foreach (var t in this) if (t.Name == name) return t; return null; }
        }
    }

    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(Row row, Cell cell, int rowIndex, int cellIndex) { DataRow = row; Cell = cell; RowIndex = rowIndex; CellIndex = cellIndex; }
        public Row DataRow { get; }
        public Cell Cell { get; }
        public int RowIndex { get; }
        public int CellIndex { get; }
        public bool Handled { get; set; }
    }
    public delegate void CellEventHandler(object sender, CellEventArgs e);

    public class RowAddingEventArgs : CancelEventArgs
    {
        public RowAddingEventArgs(int index) { Index = index; }
        public int Index { get; }
        public Row Row { get; set; }
    }
    public delegate void RowAddingEventHandler(object sender, RowAddingEventArgs e);

    public class RowEnteredEventArgs : EventArgs
    {
        public RowEnteredEventArgs(int rowIndex, Row row) { RowIndex = rowIndex; Row = row; }
        public int RowIndex { get; }
        public Row Row { get; }
    }
    public delegate void RowEnteredEventHandler(object sender, RowEnteredEventArgs e);

    /// <summary>Raised to check the data of a row before it is taken over.</summary>
    public class ValidateDataArgs : System.ComponentModel.CancelEventArgs
    {
        public ValidateDataArgs(Row row) { Row = row; }
        public Row Row { get; }
    }

    public enum ToolTipType { None, DataCells, AllCells }
}
