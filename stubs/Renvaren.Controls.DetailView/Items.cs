// Stand-in for the Renvaren.Controls.DetailView toolkit library: the item kinds (text, number, check box,
// combo box, date/time, time span, link).
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Renvaren.Controls.DetailView
{
    public enum RenvarenDateTimePickerStyle { DateTime, DateOnly, TimeOnly, DateTimePair }
    public enum RenvarenComboBoxStyle { DropDown, DropDownList }

    public class ItemTextBox : Item
    {
        public bool MultiLine { get; set; }
        public ScrollBars ScrollBars { get; set; }
        public int MaxLength { get; set; }
        public char PasswordChar { get; set; }
        public bool WordWrap { get; set; } = true;
        private int m_selectionStart;
        public int SelectionStart
        {
            get { return Control is DVTextBox d && d.Visible ? d.TextBox.SelectionStart : m_selectionStart; }
            set { m_selectionStart = value; if (Control is DVTextBox d) d.TextBox.SelectionStart = Math.Min(value, d.TextBox.TextLength); }
        }

        public override Control Control => Parent?.GetControl(typeof(DVTextBox));

        protected override void UpdateControl(object value)
        {
            var tb = ((DVTextBox)Control).TextBox;
            tb.Multiline = MultiLine;
            tb.ScrollBars = ScrollBars;
            tb.WordWrap = WordWrap;
            tb.MaxLength = MaxLength > 0 ? MaxLength : 32767;
            tb.PasswordChar = PasswordChar;
            tb.Font = TextFont;
            tb.TextAlign = TextAlign;
            // The same text with other line breaks (a value read back while it is typed) keeps the caret where it is.
            string text = FormatValue(value);
            if (tb.Text.Replace("\r\n", "\n") != text.Replace("\r\n", "\n")) tb.Text = text;
        }

        // An empty field left empty keeps its empty value (null), so opening and leaving it changes nothing.
        protected override object ReadControl()
        {
            string text = ((DVTextBox)Control).TextBox.Text;
            return text.Length == 0 && Value == null ? null : text;
        }

        protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
            string t = FormatValue(Value);
            if (PasswordChar != '\0') t = new string(PasswordChar, t.Length);
            using (var b = GetTextForeBrush()) DrawAlignmentString(gr, t, TextFont, b, textBounds, TextAlign, LineAlign, MultiLine);
        }
    }

    public class ItemNumeric : Item
    {
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 100;
        public decimal Increment { get; set; } = 1;
        public int DecimalPlaces { get; set; }
        public string DisplayFormat { get; set; }
        public bool AllowNoneValue { get; set; }
        public string NoneText { get; set; } = string.Empty;
        public bool ShowArrows { get; set; } = true;

        public override Control Control => Parent?.GetControl(typeof(Renvaren.Controls.NumericUpDown.NumericUpDown));

        protected override string FormatValue(object value)
        {
            if (value == null) return AllowNoneValue ? NoneText : string.Empty;
            if (!string.IsNullOrEmpty(DisplayFormat)) return string.Format(CultureInfo.CurrentCulture, DisplayFormat, value);
            return Convert.ToDecimal(value, CultureInfo.CurrentCulture).ToString("N" + DecimalPlaces, CultureInfo.CurrentCulture);
        }

        protected override void UpdateControl(object value)
        {
            var n = (Renvaren.Controls.NumericUpDown.NumericUpDown)Control;
            n.Minimum = Minimum; n.Maximum = Maximum; n.DecimalPlaces = DecimalPlaces; n.Increment = Increment;
            n.Font = TextFont;
            n.AllowNoneValue = AllowNoneValue;
            n.Value = value == null ? (decimal?)null : Convert.ToDecimal(value, CultureInfo.CurrentCulture);
        }

        protected override object ReadControl()
        {
            decimal? v = ((Renvaren.Controls.NumericUpDown.NumericUpDown)Control).Value;
            if (v == null) return null;
            return Value == null || Value is decimal ? (object)v.Value : Convert.ChangeType(v.Value, Value.GetType(), CultureInfo.CurrentCulture);
        }
    }

    public class ItemCheckBox : Item
    {
        public bool ThreeState { get; set; }
        /// <summary>When set, a click toggles the value at once.</summary>
        public bool QuickChange { get; set; } = true;

        /// <summary>The box is drawn, not written: the value has no text of its own.</summary>
        protected override string FormatValue(object value) => string.Empty;

        protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
            if (Value == null) return;
            using (var b = GetTextForeBrush())
                DrawAlignmentString(gr, true.Equals(Value) ? "\u2611" : "\u2610", TextFont, b, textBounds, TextAlign, LineAlign, false);
        }

        protected override void OnClick(int yOffset, int parentWidth, bool useClickVisualize)
        {
            base.OnClick(yOffset, parentWidth, useClickVisualize);
            if (!Enabled || !QuickChange) return;
            object v = Value;
            if (ThreeState) Value = v == null ? (object)true : true.Equals(v) ? (object)false : null;
            else Value = !true.Equals(v);
        }
    }

    public class ItemComboBox : Item
    {
        private int m_selectedIndex = -1;
        public object DataSource { get; set; }
        public string DisplayMember { get; set; }
        public string ValueMember { get; set; }
        public bool DroppedDown { get; set; }

        private IList List => DataSource as IList ?? (DataSource as IListSource)?.GetList();

        private static object GetMember(object o, string member)
        {
            if (o == null || string.IsNullOrEmpty(member)) return o;
            var pd = TypeDescriptor.GetProperties(o).Find(member, true);
            return pd != null ? pd.GetValue(o) : o;
        }

        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                IList l = List;
                if (l == null || value < 0 || value >= l.Count) { m_selectedIndex = -1; Value = null; return; }
                m_selectedIndex = value;
                Value = GetMember(l[value], ValueMember);
            }
        }

        protected override void SetValue(object value, bool validated)
        {
            base.SetValue(value, validated);
            UpdatePosition(Value, ValueMember);
        }

        /// <summary>Finds the list position of the item whose value member equals value.</summary>
        protected virtual void UpdatePosition(object value, string bindingMember)
        {
            IList l = List;
            m_selectedIndex = -1;
            if (l == null) return;
            for (int i = 0; i < l.Count; i++)
                if (Equals(GetMember(l[i], bindingMember), value)) { m_selectedIndex = i; break; }
        }

        protected override string FormatValue(object value)
        {
            IList l = List;
            if (l != null && m_selectedIndex >= 0 && m_selectedIndex < l.Count)
                return Convert.ToString(GetMember(l[m_selectedIndex], DisplayMember), CultureInfo.CurrentCulture);
            return base.FormatValue(value);
        }
    }

    /// <summary>A combo box item edited in a drop-down list control.</summary>
    public class ItemAdvancedComboBox : ItemComboBox
    {
        private Renvaren.Controls.AdvancedComboBox.AdvancedComboBox Combo => (Renvaren.Controls.AdvancedComboBox.AdvancedComboBox)Parent?.GetControl(typeof(Renvaren.Controls.AdvancedComboBox.AdvancedComboBox));
        public override Control Control => Combo;

        /// <summary>Opens the list: selects the item, which shows its editor, and drops it down.</summary>
        public new bool DroppedDown
        {
            get { return Combo != null && Combo.DroppedDown; }
            set
            {
                if (Parent == null) return;
                if (value && Parent.SelectedItem != this) Parent.SelectedItem = this;
                if (Combo.Visible) Combo.DroppedDown = value;
            }
        }

        protected override void UpdateControl(object value)
        {
            var c = Combo;
            c.Font = TextFont;
            c.DisplayMember = DisplayMember ?? string.Empty;
            c.ValueMember = ValueMember ?? string.Empty;
            c.DataSource = DataSource;
            c.SelectedIndex = SelectedIndex < c.Items.Count ? SelectedIndex : -1;
        }

        protected override object ReadControl()
        {
            var c = Combo;
            if (c.SelectedIndex < 0) return Value;
            return string.IsNullOrEmpty(ValueMember) ? c.SelectedItem : c.SelectedValue;
        }
    }

    public class ItemUIDateTime : Item
    {
        public RenvarenDateTimePickerStyle DateTimeStyle { get; set; }
        public RenvarenComboBoxStyle DropDownStyle { get; set; }
        public string Format { get; set; } = "g";
        public DateTime MinDate { get; set; } = DateTime.MinValue;
        public DateTime MaxDate { get; set; } = DateTime.MaxValue;
        public bool AllowNoneDate { get; set; }
        public string NoneText { get; set; } = string.Empty;
        public DateTime NoneDateTime { get; set; } = DateTime.MinValue;
        /// <summary>The value as a date; NoneDateTime when there is none.</summary>
        public DateTime DateTime { get { return Value is DateTime d ? d : NoneDateTime; } set { Value = value; } }

        public override Control Control => Parent?.GetControl(typeof(DateTimePicker));

        protected override string FormatValue(object value)
        {
            if (!(value is DateTime d) || d == NoneDateTime) return NoneText;
            return d.ToString(Format, CultureInfo.CurrentCulture);
        }

        protected override void UpdateControl(object value)
        {
            var p = (DateTimePicker)Control;
            p.Format = DateTimePickerFormat.Custom;
            p.CustomFormat = Format;
            p.ShowCheckBox = AllowNoneDate;
            DateTime d = value is DateTime v && v != NoneDateTime ? v : DateTime.Now;
            p.Value = d < DateTimePicker.MinimumDateTime ? DateTimePicker.MinimumDateTime : d;
            if (AllowNoneDate) p.Checked = value is DateTime dv && dv != NoneDateTime;
        }

        protected override object ReadControl()
        {
            var p = (DateTimePicker)Control;
            if (AllowNoneDate && !p.Checked) return null;
            return p.Value;
        }
    }

    public class ItemTouchTimeSpan : Item
    {
        public bool AllowNoneTime { get; set; }
        public string NoneText { get; set; } = string.Empty;
        protected override string FormatValue(object value) => value is TimeSpan t ? t.ToString(@"hh\:mm", CultureInfo.CurrentCulture) : NoneText;
    }

    public class ItemTimeSpan : ItemTouchTimeSpan { }

    public class ItemLink : Item
    {
        public RenvarenLinkLocation LinkLocation { get; set; } = RenvarenLinkLocation.ItemTextRight;
        public static int LinkWidth { get; set; } = 24;
        public bool WordWrap { get; set; }
        public bool MultiLine { get; set; }
        /// <summary>When set, the whole item acts as a button.</summary>
        public bool ButtonLike { get; set; }

        /// <summary>A release of the left button on the value part (text or link glyph) clicks the link.</summary>
        protected internal override void MouseUp(int yOffset, int parentWidth, MouseEventArgs e)
        {
            base.MouseUp(yOffset, parentWidth, e);
            if (e.Button == MouseButtons.Left && GetActivePartBounds(yOffset).Contains(e.Location)) OnClick(yOffset, parentWidth, true);
        }

        /// <summary>Enter or Space on the selected link clicks it, without the click feedback.</summary>
        internal void KeyClick(int yOffset, int parentWidth) { OnClick(yOffset, parentWidth, false); }

        /// <summary>Width of the active part: the text and the link glyph.</summary>
        protected virtual int GetActiveWidth() => GetActivePartWidth();

        /// <summary>Bounds of the link glyph beside the text.</summary>
        protected Rectangle GetActivePartBoundsLink(int yOffset)
        {
            Rectangle r = base.GetActivePartBounds(yOffset);
            int w = LinkWidth;
            return LinkLocation == RenvarenLinkLocation.ItemTextLeft ? new Rectangle(r.X, r.Y, w, r.Height) : new Rectangle(r.Right - w, r.Y, w, r.Height);
        }

        protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
            Rectangle link = GetActivePartBoundsLink(textBounds.Y - 2);
            DrawLink(gr, link);
            int w = LinkWidth;
            if (LinkLocation == RenvarenLinkLocation.ItemTextLeft) textBounds.X += w;
            textBounds.Width -= w;
            using (var b = GetTextForeBrush()) DrawAlignmentString(gr, FormatValue(Value), TextFont, b, textBounds, TextAlign, LineAlign, WordWrap);
        }

        protected virtual void DrawLink(Graphics g, Rectangle r)
        {
            using (var pen = new Pen(GetTextForeColor(), 2))
            {
                int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                g.DrawLines(pen, new[] { new Point(cx - 3, cy - 6), new Point(cx + 3, cy), new Point(cx - 3, cy + 6) });
            }
        }
    }
}

namespace Renvaren.Controls.NumericUpDown
{
    /// <summary>A numeric editor that can be empty (none value) when allowed.</summary>
    public class NumericUpDown : UserControl
    {
        private sealed class Box : System.Windows.Forms.NumericUpDown { public void ShowValue() { UpdateEditText(); } }
        private readonly Box m_inner = new Box { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        private bool m_none;

        public NumericUpDown()
        {
            Controls.Add(m_inner);
            m_inner.TextChanged += (s, e) => m_none = AllowNoneValue && string.IsNullOrEmpty(m_inner.Text);
        }

        public new BorderStyle BorderStyle { get { return m_inner.BorderStyle; } set { m_inner.BorderStyle = value; } }
        public int BorderSize { get { return Padding.All; } set { Padding = new Padding(value); } }
        public decimal Minimum { get { return m_inner.Minimum; } set { m_inner.Minimum = value; } }
        public decimal Maximum { get { return m_inner.Maximum; } set { m_inner.Maximum = value; } }
        public decimal Increment { get { return m_inner.Increment; } set { m_inner.Increment = value; } }
        public int DecimalPlaces { get { return m_inner.DecimalPlaces; } set { m_inner.DecimalPlaces = value; } }
        public bool AllowNoneValue { get; set; }
        private TextBoxBase Edit { get { foreach (Control c in m_inner.Controls) if (c is TextBoxBase t) return t; return null; } }
        public int SelectionStart { get { return Edit?.SelectionStart ?? 0; } set { if (Edit != null) Edit.SelectionStart = value; } }
        public int SelectionLength { get { return Edit?.SelectionLength ?? 0; } set { if (Edit != null) Edit.SelectionLength = value; } }
        public override string Text { get { return m_inner.Text; } set { m_inner.Text = value; } }

        public decimal? Value
        {
            get { return m_none ? (decimal?)null : m_inner.Value; }
            set
            {
                // Setting the value the box already holds leaves a cleared text empty, so it is shown anew.
                if (value != null) { m_inner.Value = Math.Max(Minimum, Math.Min(Maximum, value.Value)); if (m_inner.Text.Length == 0) m_inner.ShowValue(); }
                else m_inner.Text = string.Empty;
                m_none = value == null; // after the text, whose change event sets it by AllowNoneValue alone
            }
        }
        public override Font Font { get { return base.Font; } set { base.Font = value; m_inner.Font = value; } }
    }
}
