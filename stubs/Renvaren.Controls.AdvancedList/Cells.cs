// Stand-in for the Renvaren.Controls.AdvancedList toolkit library: cells of a row template.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Renvaren.Controls.AdvancedList
{
    public enum Alignment
    {
        TopLeft, TopCenter, TopRight, CenterLeft, CenterCenter, CenterRight, BottomLeft, BottomCenter, BottomRight,
        Left = CenterLeft, Center = CenterCenter, Right = CenterRight,
        MiddleLeft = CenterLeft, MiddleCenter = CenterCenter, MiddleRight = CenterRight
    }

    public enum CellSourceType { ColumnName, ColumnIndex, Constant, ConstantData }

    /// <summary>Where a cell takes its value: a named field or index of the row, or a constant.</summary>
    public class CellSource
    {
        public CellSource() : this(CellSourceType.ColumnIndex, null) { }
        public CellSource(string columnName) { SourceType = CellSourceType.ColumnName; ColumnName = columnName; }
        public CellSource(int columnIndex) { SourceType = CellSourceType.ColumnIndex; ColumnIndex = columnIndex; }
        public CellSource(CellSourceType type, object data)
        {
            SourceType = type;
            if (type == CellSourceType.ColumnName) ColumnName = data as string;
            else if (type == CellSourceType.ColumnIndex) ColumnIndex = data is int i ? i : -1;
            else ConstantData = data;
        }
        public CellSourceType SourceType { get; set; }
        public string ColumnName { get; set; }
        public int ColumnIndex { get; set; } = -1;
        public object ConstantData { get; set; }

        public object GetData(Row row)
        {
            switch (SourceType)
            {
                case CellSourceType.ColumnName: return row != null ? row[ColumnName] : null;
                case CellSourceType.ColumnIndex: return row != null && ColumnIndex >= 0 ? row[ColumnIndex] : null;
                default: return ConstantData;
            }
        }
    }

    public class CellEnteredEventArgs : EventArgs
    {
        public CellEnteredEventArgs(Row row, int cellIndex) { Row = row; CellIndex = cellIndex; }
        public Row Row { get; }
        public int CellIndex { get; }
    }

    /// <summary>A rectangle of a row template that draws one value of the row.</summary>
    public class Cell
    {
        public Cell() { }
        public Cell(Cell copy)
        {
            Name = copy.Name; Bounds = copy.Bounds; CellSource = copy.CellSource; ForeColor = copy.ForeColor;
            BackColor = copy.BackColor; Alignment = copy.Alignment; Anchor = copy.Anchor; Visible = copy.Visible;
        }

        public string Name { get; set; }
        public Rectangle Bounds { get; set; }
        public Size Size => Bounds.Size;
        public CellSource CellSource { get; set; } = new CellSource();
        public Color ForeColor { get; set; } = Color.Black;
        public Color BackColor { get; set; } = Color.Transparent;
        public virtual Alignment Alignment { get; set; } = Alignment.TopLeft;
        public AnchorStyles Anchor { get; set; } = AnchorStyles.Left | AnchorStyles.Top;
        public bool Visible { get; set; } = true;
        /// <summary>The template holding this cell.</summary>
        public RowTemplate Owner { get; internal set; }
        /// <summary>The list of the owning template.</summary>
        public AdvancedList Parent => Owner?.Parent;
        /// <summary>The row being drawn or entered.</summary>
        public Row CurrentRow { get; internal set; }

        public virtual Cell Clone() => new Cell(this);

        public virtual object GetData(Row row) => CellSource.GetData(row);

        /// <summary>Bounds of the cell inside a row of the given width (anchors stretch or move it).</summary>
        public Rectangle GetBounds(int rowWidth)
        {
            Rectangle b = Bounds;
            int design = Owner != null && Owner.DesignWidth > 0 ? Owner.DesignWidth : rowWidth;
            int dw = rowWidth - design;
            if ((Anchor & AnchorStyles.Right) != 0)
            {
                if ((Anchor & AnchorStyles.Left) != 0) b.Width += dw; else b.X += dw;
            }
            if (b.Width == -1) b.Width = rowWidth - b.X;
            return b;
        }

        public void Draw(Graphics gr, Rectangle drawbounds, Row row)
        {
            if (!Visible) return;
            CurrentRow = row;
            object data = GetData(row);
            DrawBackground(gr, drawbounds);
            DrawContent(gr, drawbounds, data);
        }

        protected virtual void DrawBackground(Graphics gr, Rectangle drawbounds)
        {
            if (BackColor.A != 0) gr.FillRectangle(AdvancedList.GetBrush(BackColor), drawbounds);
        }

        protected virtual void DrawContent(Graphics gr, Rectangle drawbounds, object data) { }

        protected internal virtual void OnCellEntered(CellEnteredEventArgs e) { }
    }

    public class TextCell : Cell
    {
        public TextCell() { }
        public TextCell(TextCell copy) : base(copy)
        {
            TextFont = copy.TextFont; FormatString = copy.FormatString; SelectedText = copy.SelectedText;
        }
        public Font TextFont { get; set; } = Control.DefaultFont;
        public string FormatString { get; set; }
        /// <summary>Text part that is highlighted when it appears in the cell text.</summary>
        public string SelectedText { get; set; }

        public override Cell Clone() => new TextCell(this);

        protected virtual string GetText(object data)
        {
            if (data == null) return null;
            if (!string.IsNullOrEmpty(FormatString)) return string.Format(CultureInfo.CurrentCulture, FormatString, data);
            return data.ToString();
        }

        protected override void DrawContent(Graphics gr, Rectangle drawbounds, object data)
        {
            string text = GetText(data);
            if (string.IsNullOrEmpty(text)) return;
            using (var sf = AdvancedList.CreateStringFormat(Alignment))
            {
                if (!string.IsNullOrEmpty(SelectedText))
                {
                    int i = text.IndexOf(SelectedText, StringComparison.CurrentCultureIgnoreCase);
                    if (i >= 0)
                    {
                        sf.SetMeasurableCharacterRanges(new[] { new CharacterRange(i, SelectedText.Length) });
                        foreach (var r in gr.MeasureCharacterRanges(text, TextFont, drawbounds, sf))
                            gr.FillRegion(Brushes.Yellow, r);
                    }
                }
                gr.DrawString(text, TextFont, AdvancedList.GetBrush(ForeColor), drawbounds, sf);
            }
        }
    }

    public class ImageCell : Cell
    {
        public ImageCell() { }
        public ImageCell(ImageCell copy) : base(copy) { AutoTransparent = copy.AutoTransparent; AutoResize = copy.AutoResize; }
        /// <summary>Draws the colour of the image's top-left pixel as transparent.</summary>
        public bool AutoTransparent { get; set; }
        public bool AutoResize { get; set; }
        public override Cell Clone() => new ImageCell(this);

        protected virtual Image GetImage(object data) => data as Image;

        protected override void DrawContent(Graphics gr, Rectangle drawbounds, object data)
        {
            Image img = GetImage(data);
            if (img == null) return;
            Rectangle r = AutoResize ? drawbounds : AdvancedList.AlignRect(img.Size, drawbounds, Alignment);
            if (AutoTransparent && img is Bitmap bmp)
            {
                using (var ia = new System.Drawing.Imaging.ImageAttributes())
                {
                    Color c = bmp.GetPixel(0, 0);
                    ia.SetColorKey(c, c);
                    gr.DrawImage(img, r, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
                }
            }
            else gr.DrawImage(img, r);
        }
    }

    public class ButtonCell : TextCell
    {
        public ButtonCell() { Alignment = Alignment.CenterCenter; }
        public ButtonCell(ButtonCell copy) : base(copy)
        {
            Text = copy.Text; ImageDefault = copy.ImageDefault; ImagePosition = copy.ImagePosition; TextPosition = copy.TextPosition;
        }
        public string Text { get; set; }
        public Image ImageDefault { get; set; }
        public Point ImagePosition { get; set; }
        public Point TextPosition { get; set; }
        /// <summary>True while the mouse holds the button down.</summary>
        public bool Pressed { get; set; }
        public override Cell Clone() => new ButtonCell(this);

        protected override string GetText(object data) => Text ?? base.GetText(data);

        protected override void DrawBackground(Graphics gr, Rectangle drawbounds)
        {
            ControlPaint.DrawButton(gr, drawbounds, Pressed ? ButtonState.Pushed : ButtonState.Normal);
        }

        protected override void DrawContent(Graphics gr, Rectangle drawbounds, object data)
        {
            if (ImageDefault != null)
                gr.DrawImage(ImageDefault, drawbounds.X + ImagePosition.X, drawbounds.Y + ImagePosition.Y);
            string text = GetText(data);
            if (string.IsNullOrEmpty(text)) return;
            if (TextPosition != Point.Empty)
                gr.DrawString(text, TextFont, AdvancedList.GetBrush(ForeColor), drawbounds.X + TextPosition.X, drawbounds.Y + TextPosition.Y);
            else
                base.DrawContent(gr, drawbounds, data);
        }
    }
}
