// Stand-in for the Renvaren.Controls.DetailView toolkit library: the item base class (label, value, layout,
// drawing and in-place editing).
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Renvaren.Drawing;
using RoundedCornerStyles = Renvaren.Controls.DetailView.RoundedCornerStyles;

namespace Renvaren.Controls.DetailView
{
    public class Item
    {
        public static int ItemSpacing = 0;
        private object m_value;
        private bool m_visible = true;
        private int m_height = 24;
        private int m_labelWidth = -1;

        public Item() { }
        public Item(Item copy)
        {
            Name = copy.Name; Label = copy.Label; DataMember = copy.DataMember; m_height = copy.m_height; Style = copy.Style;
            m_value = copy.m_value; LabelFont = copy.LabelFont; TextFont = copy.TextFont; LabelForeColor = copy.LabelForeColor;
            TextForeColor = copy.TextForeColor; LabelBackColor = copy.LabelBackColor; TextBackColor = copy.TextBackColor;
        }
        public virtual Item Clone() => new Item(this);

        #region Properties
        public DetailView Parent { get; internal set; }
        public int Index => Parent != null ? Parent.Items.IndexOf(this) : -1;
        public string Name { get; set; }
        public string Label { get; set; }
        public string DataMember { get; set; }
        public object Tag { get; set; }
        public System.ComponentModel.ISite Site { get; set; }
        public string ErrorMessage { get; set; }
        public string SupportingText { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get { return m_visible; } set { if (m_visible != value) { m_visible = value; Parent?.OnItemsChanged(); } } }
        public int Height { get { return m_height; } set { m_height = value; Parent?.OnItemsChanged(); } }
        public bool AutoHeight { get; set; }
        public bool LabelAutoHeight { get; set; }
        public int LabelHeight { get; set; }
        /// <summary>Width of the label column; -1 takes the width of the parent view.</summary>
        public int LabelWidth { get { return m_labelWidth >= 0 ? m_labelWidth : (Parent?.LabelWidth ?? 80); } set { m_labelWidth = value; Invalidate(); } }
        public RenvarenItemStyle Style { get; set; } = RenvarenItemStyle.LabelAndText;
        public ItemBorder ItemBorder { get; set; } = ItemBorder.Underline;
        public ErrorBackground ErrorBackground { get; set; } = ErrorBackground.Yes;
        public Color ErrorColor { get; set; } = Color.Red;
        public RoundedCornerStyles RoundedCorner { get; set; }
        public HorizontalAlignment LabelAlignment { get; set; } = HorizontalAlignment.Left;
        public HorizontalAlignment TextAlign { get; set; } = HorizontalAlignment.Left;
        public VerticalAlignment LineAlign { get; set; } = VerticalAlignment.Center;
        public Font LabelFont { get; set; } = Control.DefaultFont;
        public Font TextFont { get; set; } = Control.DefaultFont;
        public Font SupportingTextFont { get; set; } = Control.DefaultFont;
        public Color LabelForeColor { get; set; } = Color.Gray;
        public Color LabelBackColor { get; set; } = Color.Transparent;
        public Color TextForeColor { get; set; } = Color.Black;
        public Color TextBackColor { get; set; } = Color.Transparent;
        public Color SupportingTextForeColor { get; set; } = Color.Gray;
        public Color DisabledTextForeColor { get; set; } = Color.Gray;
        public HorizontalAlignment SupportingTextAlignment { get; set; }
        /// <summary>Where the supporting text goes; any enum whose value 0 is below the text and 2 is hidden.</summary>
        public Enum SupportingTextPosition { get; set; }
        /// <summary>Set while the item changes its value itself, so no change events go out.</summary>
        public bool DisabledEvents { get; set; }

        public int ItemHeight => Math.Max(Math.Max(m_height, GetMinimumHeight()), GetAutoLabelHeight());
        /// <summary>With LabelAutoHeight, the height of the label wrapped in its column.</summary>
        private int GetAutoLabelHeight()
        {
            if (!LabelAutoHeight || Style != RenvarenItemStyle.TextAndLabel || string.IsNullOrEmpty(Label) || Parent == null) return 0;
            using (Graphics g = Parent.CreateGraphics()) return (int)Math.Ceiling(g.MeasureString(Label, LabelFont, LabelWidth).Height) + 4;
        }
        protected virtual int GetMinimumHeight() => 0;

        public virtual object Value
        {
            get { return m_value; }
            set { SetValue(value, false); }
        }
        public virtual object EditValue { get { return Value; } set { Value = value; } }
        private string m_text;
        /// <summary>The shown text: the formatted value, unless a text was set after the value.</summary>
        public virtual string Text { get { return m_text ?? FormatValue(Value); } set { if (m_text != value) { m_text = value; Invalidate(); } } }

        public Alignment GetLabelAlignment()
        {
            var h = LabelAlignment == HorizontalAlignment.Right ? Alignment.Right : LabelAlignment == HorizontalAlignment.Center ? Alignment.Center : Alignment.Left;
            return (Alignment)((int)h | (int)Alignment.Top);
        }
        #endregion

        #region Value
        protected virtual string FormatValue(object value) => value == null ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);

        /// <summary>Validates and stores a new value, then reports the change.</summary>
        protected virtual void SetValue(object value, bool validated)
        {
            if (Equals(m_value, value)) return;
            if (!validated && Parent != null && !DisabledEvents)
            {
                var args = new ValidatingEventArgs(this, value, m_value);
                Parent.OnItemValidating(this, args);
                if (args.Cancel) { UpdateControl(m_value); return; }
                value = args.NewValue;
            }
            m_value = value;
            m_text = null;
            // A value set while the item's editor is open (the form shows another record) is shown in the editor too.
            if (Parent != null && Parent.SelectedItem == this && Control != null && Control.Visible && !Equals(ReadControl(), value)) UpdateControl(value);
            Invalidate();
            if (!DisabledEvents) OnChanged(this, new ItemEventArgs(this, Index, Name));
        }

        public virtual void ClearContents() { SetValue(null, false); }

        public virtual void OnChanged(object sender, ItemEventArgs e) { Parent?.OnItemChanged(sender, e); }
        public virtual void OnGotFocus(object sender, ItemEventArgs e) { if (!DisabledEvents) Parent?.OnItemGotFocus(sender, e); }
        public virtual void OnLostFocus(object sender, ItemEventArgs e) { if (!DisabledEvents) Parent?.OnItemLostFocus(sender, e); }
        protected void OnClicked(object sender, ItemEventArgs e) { Parent?.OnItemClick(sender, e); }
        protected void OnPropertyChanged() { Invalidate(); Parent?.OnItemsChanged(); }
        protected void Invalidate() { Parent?.Invalidate(); }
        #endregion

        #region Editing control
        /// <summary>The editor shown over the value while the item is selected, or null for none.</summary>
        public virtual Control Control => null;

        /// <summary>Writes a value into the editor control.</summary>
        protected virtual void UpdateControl(object value) { }
        /// <summary>Reads the edited value back from the editor control.</summary>
        protected virtual object ReadControl() => Value;

        internal void ShowEditor()
        {
            Control c = Control;
            if (c == null || !Enabled || Parent == null) return;
            UpdateControl(Value);
            PlaceEditor();
            c.Visible = true;
            c.BringToFront();
            // A press on the view gives the focus back to the editor's panel while it is hidden (Mono), so the panel
            // keeps it itself and its Focus() does nothing: the panel passes it on to its first control, the text box.
            if (c.Focus() && c is ContainerControl panel) panel.SelectNextControl(null, true, true, true, false);
        }

        internal void PlaceEditor()
        {
            Control c = Control;
            if (c == null || Parent == null || !c.Visible && Parent.SelectedItem != this) return;
            int top = Parent.GetItemTop(this);
            c.Bounds = GetActivePartBounds(top);
        }

        internal void CommitEditor()
        {
            Control c = Control;
            if (c != null && c.Visible) SetValue(ReadControl(), false);
        }

        internal void HideEditor()
        {
            Control c = Control;
            if (c == null || !c.Visible) return;
            SetValue(ReadControl(), false);
            Hide();
        }

        protected virtual void Hide() { Control c = Control; if (c != null) c.Visible = false; }
        protected virtual void MoveTop(int offset) { Control c = Control; if (c != null) c.Top += offset; }
        #endregion

        #region Geometry and drawing
        private Rectangle GetItemRect(int yOffset) => new Rectangle(0, yOffset, Parent != null ? Parent.ClientSize.Width : 0, ItemHeight);

        /// <summary>Bounds of the label part of the item at yOffset.</summary>
        protected Rectangle GetLabelBounds(int yOffset) => GetLabelBounds(yOffset, Parent != null ? Parent.ClientSize.Width : 0);
        protected Rectangle GetLabelBounds(int yOffset, int parentWidth)
        {
            int h = ItemHeight;
            switch (Style)
            {
                case RenvarenItemStyle.Text: return new Rectangle(0, yOffset, 0, h);
                case RenvarenItemStyle.LabelAndText:
                case RenvarenItemStyle.TextBelow:
                case RenvarenItemStyle.Line3D: return new Rectangle(4, yOffset, parentWidth - 8, LabelHeight > 0 ? LabelHeight : LabelFont.Height + 2);
                default: return new Rectangle(4, yOffset, LabelWidth, h);
            }
        }

        private int ContentWidth => Parent != null ? Parent.ClientSize.Width - (Parent.Controls.Count > 0 && Parent.Controls[0].Visible ? Parent.ScrollbarWidth : 0) : 100;

        /// <summary>Width of the value part; the same as GetActivePartBounds gives, without measuring the height.</summary>
        protected int GetActivePartWidth()
        {
            int w = ContentWidth;
            return Style == RenvarenItemStyle.Text || Style == RenvarenItemStyle.LabelAndText || Style == RenvarenItemStyle.TextBelow || Style == RenvarenItemStyle.Line3D
                ? w - 8 : Math.Max(0, w - (4 + LabelWidth) - 8);
        }

        /// <summary>Bounds of the value (the part that is clicked and edited).</summary>
        protected virtual Rectangle GetActivePartBounds(int yOffset)
        {
            int w = ContentWidth;
            int h = ItemHeight;
            Rectangle l = GetLabelBounds(yOffset, w);
            switch (Style)
            {
                case RenvarenItemStyle.Text: return new Rectangle(4, yOffset + 2, w - 8, h - 4);
                case RenvarenItemStyle.LabelAndText:
                case RenvarenItemStyle.TextBelow:
                case RenvarenItemStyle.Line3D: return new Rectangle(4, l.Bottom, w - 8, Math.Max(0, yOffset + h - l.Bottom - 2));
                default: return new Rectangle(l.Right + 4, yOffset + 2, Math.Max(0, w - l.Right - 8), h - 4);
            }
        }

        protected virtual Color GetTextForeColor() => Enabled && (Parent == null || Parent.Enabled) ? TextForeColor : DisabledTextForeColor;
        protected virtual Color GetTextBackColor() => TextBackColor;
        protected Brush GetTextForeBrush() => new SolidBrush(GetTextForeColor());

        internal void DrawAt(Graphics gr, int yOffset, int parentWidth) { Draw(gr, yOffset, parentWidth); }

        protected virtual void Draw(Graphics gr, int yOffset, int parentWidth) { DefaultDraw(gr, yOffset, parentWidth); }

        protected void DefaultDraw(Graphics gr, int yOffset, int parentWidth)
        {
            int h = ItemHeight;
            Rectangle label = GetLabelBounds(yOffset, parentWidth);
            Rectangle text = GetActivePartBounds(yOffset);
            DrawBackground(gr, 0, yOffset, parentWidth, h, text.X, text.Y, text.Width, text.Height);
            if (label.Width > 0) DrawItemLabelArea(gr, label);
            bool editing = Parent != null && Parent.SelectedItem == this && Control != null && Control.Visible;
            if (!editing) DrawItemTextArea(gr, ref text);
            if (!string.IsNullOrEmpty(ErrorMessage))
                using (var b = new SolidBrush(ErrorColor)) gr.DrawString(ErrorMessage, SupportingTextFont, b, new RectangleF(text.X, yOffset + h - SupportingTextFont.Height, text.Width, SupportingTextFont.Height));
            else if (!string.IsNullOrEmpty(SupportingText) && (SupportingTextPosition == null || Convert.ToInt32(SupportingTextPosition) != 2))
                using (var b = new SolidBrush(SupportingTextForeColor)) gr.DrawString(SupportingText, SupportingTextFont, b, new RectangleF(text.X, yOffset + h - SupportingTextFont.Height, text.Width, SupportingTextFont.Height));
        }

        protected virtual void DrawBackground(Graphics gr, int itemLeft, int itemTop, int itemWidth, int itemHeight, int textLeft, int textTop, int textWidth, int textHeight)
        {
            if (LabelBackColor.A != 0) using (var b = new SolidBrush(LabelBackColor)) gr.FillRectangle(b, itemLeft, itemTop, itemWidth, itemHeight);
            if (TextBackColor.A != 0) using (var b = new SolidBrush(TextBackColor)) gr.FillRectangle(b, textLeft, textTop, textWidth, textHeight);
            if (!string.IsNullOrEmpty(ErrorMessage) && ErrorBackground == ErrorBackground.Yes)
                using (var b = new SolidBrush(Color.FromArgb(40, ErrorColor))) gr.FillRectangle(b, itemLeft, itemTop, itemWidth, itemHeight);
            if (Parent != null && Parent.SelectedItem == this)
                using (var b = new SolidBrush(Color.FromArgb(30, SystemColors.Highlight))) gr.FillRectangle(b, itemLeft, itemTop, itemWidth, itemHeight);
            if (ItemBorder != ItemBorder.None && Parent != null)
                using (var pen = new Pen(Parent.SeparatorColor)) gr.DrawLine(pen, itemLeft, itemTop + itemHeight - 1, itemLeft + itemWidth, itemTop + itemHeight - 1);
        }

        protected virtual void DrawItemLabelArea(Graphics gr, Rectangle labelBounds)
        {
            using (var b = new SolidBrush(LabelForeColor))
                DrawAlignmentString(gr, Label, LabelFont, b, labelBounds, LabelAlignment, Style == RenvarenItemStyle.LabelAndText ? LineAlign : VerticalAlignment.Center, Style == RenvarenItemStyle.TextAndLabel);
        }

        protected virtual void DrawItemTextArea(Graphics gr, ref Rectangle textBounds) { DrawItemText(gr, textBounds); }

        protected virtual void DrawItemText(Graphics gr, Rectangle textBounds)
        {
            using (var b = GetTextForeBrush())
                DrawAlignmentString(gr, FormatValue(Value), TextFont, b, textBounds, TextAlign, LineAlign, false);
        }

        protected void DrawAlignmentString(Graphics gr, string text, Font font, Brush brush, Rectangle bounds, HorizontalAlignment align, VerticalAlignment lineAlign)
        {
            DrawAlignmentString(gr, text, font, brush, bounds, align, lineAlign, false);
        }

        protected void DrawAlignmentString(Graphics gr, string text, Font font, Brush brush, Rectangle bounds, HorizontalAlignment align, VerticalAlignment lineAlign, bool wordWrap)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (var sf = new StringFormat())
            {
                sf.Alignment = align == HorizontalAlignment.Right ? StringAlignment.Far : align == HorizontalAlignment.Center ? StringAlignment.Center : StringAlignment.Near;
                sf.LineAlignment = lineAlign;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                if (!wordWrap) sf.FormatFlags |= StringFormatFlags.NoWrap;
                // libgdiplus doesn't trim a line that is too long: it keeps the aligned side. Its start is shown, as trimming would.
                if (!wordWrap && gr.MeasureString(text, font).Width > bounds.Width) sf.Alignment = StringAlignment.Near;
                gr.DrawString(text, font, brush, bounds, sf);
            }
        }

        protected Size MeasureTextSize(Graphics gr, Font font, string text, int width, bool wordWrap)
        {
            SizeF s = wordWrap ? gr.MeasureString(text ?? string.Empty, font, width) : gr.MeasureString(text ?? string.Empty, font);
            return new Size((int)Math.Ceiling(s.Width), (int)Math.Ceiling(s.Height));
        }
        #endregion

        #region Mouse
        protected internal virtual void MouseDown(int yOffset, int parentWidth, MouseEventArgs e) { }
        protected internal virtual void MouseUp(int yOffset, int parentWidth, MouseEventArgs e) { }
        protected internal virtual void Click(int yOffset, int parentWidth) { OnClick(yOffset, parentWidth, true); }

        /// <summary>Selects the item (which starts its editor) and reports the click.</summary>
        /// <summary>Selects the item and moves the focus to its editor.</summary>
        public void SetFocus()
        {
            if (Parent == null) return;
            if (Parent.SelectedItem == this) { Control c = Control; if (c != null && c.Visible) c.Focus(); else Parent.Focus(); }
            else { if (!Parent.ContainsFocus) Parent.Focus(); Parent.SelectedItem = this; }
        }

        protected virtual void OnClick(int yOffset, int parentWidth, bool useClickVisualize)
        {
            if (Parent == null) return;
            if (Enabled) Parent.SelectedItem = this;
            OnClicked(this, new ItemEventArgs(this, Index, Name));
        }
        #endregion
    }
}
