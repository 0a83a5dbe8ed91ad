// Stand-in for the Renvaren.UIElements toolkit library: text box and numeric up-down elements. While focused,
// the text is edited in a WinForms TextBox that the host control lays over the element.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Renvaren.Drawing;

namespace Renvaren.UIElements
{
    public enum UITextBoxCharacterCasing { Normal, Upper, Lower }
    public enum UITextBoxDefaultTextVisibleMode { Always, WhenNotFocused }
    public enum UITextBoxSelectionMode { Default, SelectByMouse }
    public enum UITextBoxButtonVisibleMode { Visible, Manual, AutoClear, Hidden }
    public enum UpDownAlignment { Right, Left, RightLeft }

    public class UITextBoxButtonEventArgs : EventArgs
    {
        public UITextBoxButtonEventArgs(UITextBoxButton button) { Button = button; }
        public UITextBoxButton Button { get; }
    }
    public delegate void UITextBoxButtonEventHandler(object sender, UITextBoxButtonEventArgs e);

    /// <summary>A button drawn at the right end of a text box.</summary>
    public class UITextBoxButton : UIButton
    {
        public UITextBoxButtonVisibleMode VisibleMode { get; set; } = UITextBoxButtonVisibleMode.Visible;
        internal new void PerformClick() { OnClick(EventArgs.Empty); }
    }

    public class UITextBoxButtonCollection : Collection<UITextBoxButton>
    {
        private readonly UITextBox m_owner;
        internal UITextBoxButtonCollection(UITextBox owner) { m_owner = owner; }
        protected override void InsertItem(int index, UITextBoxButton item) { base.InsertItem(index, item); m_owner.Invalidate(); }
    }

    public class UITextBox : UIScrollView
    {
        private string m_text = string.Empty;
        private int m_selStart, m_selLength;

        public UITextBox()
        {
            Buttons = new UITextBoxButtonCollection(this);
            IsFocusable = true;
            BackColor = SystemColors.Window;
            BorderThickness = 1;
            TextAlignment = Alignment.MiddleLeft;
        }

        public override string Text
        {
            get { return m_text; }
            set
            {
                value = value ?? string.Empty;
                if (MaxLength > 0 && value.Length > MaxLength) value = value.Substring(0, MaxLength);
                if (CharacterCasing == UITextBoxCharacterCasing.Upper) value = value.ToUpper(CultureInfo.CurrentCulture);
                else if (CharacterCasing == UITextBoxCharacterCasing.Lower) value = value.ToLower(CultureInfo.CurrentCulture);
                if (m_text == value) return;
                m_text = value;
                if (m_selStart > value.Length) m_selStart = value.Length;
                Host?.SyncEditorText(this);
                OnTextChanged(EventArgs.Empty);
                Invalidate();
            }
        }

        public bool AcceptsReturn { get; set; }
        public bool Multiline { get; set; }
        public bool WordWrap { get; set; } = true;
        public bool ReadOnly { get; set; }
        public int MaxLength { get; set; }
        public char PasswordChar { get; set; }
        public bool HideSelection { get; set; } = true;
        public UITextBoxCharacterCasing CharacterCasing { get; set; }
        public Color SelectedBackColor { get; set; } = SystemColors.Highlight;
        public Color SelectedForeColor { get; set; } = SystemColors.HighlightText;
        public string DefaultText { get; set; }
        public UITextBoxDefaultTextVisibleMode DefaultTextVisibleMode { get; set; }
        public Color DefaultTextColor { get; set; } = SystemColors.GrayText;
        public Font DefaultTextFont { get; set; }
        public int CaretWidth { get; set; } = 1;
        public Color CaretColor { get; set; } = Color.Black;
        public UITextBoxButtonCollection Buttons { get; }
        public int ButtonSpace { get; set; } = 2;
        public int ButtonTextSpace { get; set; } = 2;
        public UIButton AcceptButton { get; set; }
        public UITextBoxSelectionMode TextSelectionMode { get; set; }
        public bool IsTextSelection { get; private set; }
        public event UITextBoxButtonEventHandler ButtonClick;

        public int SelectionStart
        {
            get { return Host?.GetEditorSelection(this)?.X ?? m_selStart; }
            set { m_selStart = Math.Max(0, Math.Min(value, m_text.Length)); Host?.SetEditorSelection(this, m_selStart, SelectionLength); }
        }
        public int SelectionLength
        {
            get { return Host?.GetEditorSelection(this)?.Y ?? m_selLength; }
            set { m_selLength = Math.Max(0, Math.Min(value, m_text.Length - m_selStart)); Host?.SetEditorSelection(this, m_selStart, m_selLength); }
        }
        public string SelectedText
        {
            get { int s = SelectionStart, l = SelectionLength; return s + l <= m_text.Length ? m_text.Substring(s, l) : string.Empty; }
            set { Paste(value, false); }
        }

        public void Select(int start, int length) { m_selStart = Math.Max(0, Math.Min(start, m_text.Length)); m_selLength = Math.Max(0, Math.Min(length, m_text.Length - m_selStart)); Host?.SetEditorSelection(this, m_selStart, m_selLength); Invalidate(); }
        public void SelectAll() { Select(0, m_text.Length); }
        public void BeginTextSelection() { IsTextSelection = true; }
        public void EndTextSelection() { IsTextSelection = false; }
        public void Paste() { if (Clipboard.ContainsText()) Paste(Clipboard.GetText()); }
        public void Paste(string str) { Paste(str, false); }
        public void Paste(string str, bool selectStr)
        {
            if (ReadOnly) return;
            int s = SelectionStart, l = SelectionLength;
            str = str ?? string.Empty;
            Text = m_text.Substring(0, s) + str + m_text.Substring(s + l);
            if (selectStr) Select(s, str.Length); else Select(s + str.Length, 0);
        }
        public void Copy() { if (SelectionLength > 0) Clipboard.SetText(SelectedText); }
        public void Cut() { if (SelectionLength > 0 && !ReadOnly) { Copy(); Paste(string.Empty); } }
        public void ScrollToCaret() { Host?.SetEditorSelection(this, SelectionStart, SelectionLength); }

        internal void OnButtonClick(UITextBoxButton b) { ButtonClick?.Invoke(this, new UITextBoxButtonEventArgs(b)); }

        private bool IsButtonVisible(UITextBoxButton b)
        {
            switch (b.VisibleMode)
            {
                case UITextBoxButtonVisibleMode.Hidden: return false;
                case UITextBoxButtonVisibleMode.AutoClear: return m_text.Length > 0;
                case UITextBoxButtonVisibleMode.Manual: return b.Visible;
                default: return b.Visible;
            }
        }

        /// <summary>Lays out the visible buttons from the right edge; returns the width left for text.</summary>
        internal Rectangle LayoutButtons()
        {
            Rectangle r = ContentRectangle;
            int right = r.Right;
            for (int i = Buttons.Count - 1; i >= 0; i--)
            {
                UITextBoxButton b = Buttons[i];
                if (!IsButtonVisible(b)) continue;
                int w = b.Width > 0 ? b.Width : r.Height;
                b.SetBounds(new Rectangle(right - w, r.Y, w, r.Height));
                right -= w + ButtonSpace;
            }
            return new Rectangle(r.X + ButtonTextSpace, r.Y, Math.Max(0, right - r.X - ButtonTextSpace), r.Height);
        }

        /// <summary>The text area in host coordinates, where the editor is placed.</summary>
        internal Rectangle TextArea => LayoutButtons();

        protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
        {
            Rectangle tr = LayoutButtons();
            tr.Offset(rect.Location);
            foreach (UITextBoxButton b in Buttons)
                if (IsButtonVisible(b)) b.Paint(e, new Point(rect.X + b.Bounds.X, rect.Y + b.Bounds.Y));
            if (Host != null && Host.IsEditing(this)) return;
            string t = PasswordChar != '\0' ? new string(PasswordChar, m_text.Length) : m_text;
            var opt = DrawStringOptions.NoPrefix | (Multiline && WordWrap ? DrawStringOptions.WordWrap : DrawStringOptions.SingleLine | DrawStringOptions.EllipsisEnd);
            if (t.Length == 0 && !string.IsNullOrEmpty(DefaultText) && (DefaultTextVisibleMode == UITextBoxDefaultTextVisibleMode.Always || !Focused))
                using (var b = new SolidBrush(DefaultTextColor)) e.Graphics.DrawAlignedString(DefaultText, DefaultTextFont ?? Font, b, null, tr, TextAlignment, opt);
            else
                using (var b = new SolidBrush(Enabled ? ForeColor : SystemColors.GrayText)) e.Graphics.DrawAlignedString(t, Font, b, null, tr, TextAlignment, opt);
        }

        protected internal override void OnMouseUp(UIMouseEventArgs e)
        {
            foreach (UITextBoxButton b in Buttons)
                if (IsButtonVisible(b) && b.Bounds.Contains(e.Location))
                {
                    IsPressed = false;
                    b.PerformClick();
                    OnButtonClick(b);
                    if (b.VisibleMode == UITextBoxButtonVisibleMode.AutoClear) Text = string.Empty;
                    return;
                }
            base.OnMouseUp(e);
            if (!ReadOnly && Enabled) Focus();
        }

        protected internal override void OnGotFocus(EventArgs e)
        {
            if (!ReadOnly && Enabled) Host?.ShowEditor(this);
            base.OnGotFocus(e);
        }

        protected internal override void OnLostFocus(EventArgs e)
        {
            Host?.HideEditor(this);
            base.OnLostFocus(e);
        }

        internal void RaiseKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && AcceptButton != null && !AcceptsReturn) { AcceptButton.PerformClick(); e.Handled = true; return; }
            OnKeyDown(e);
        }
        internal void RaiseKeyUp(KeyEventArgs e) { OnKeyUp(e); }
        internal void RaiseKeyPress(KeyPressEventArgs e) { OnKeyPress(e); }
        internal void SetTextFromEditor(string text) { m_text = text ?? string.Empty; OnTextChanged(EventArgs.Empty); }
    }

    /// <summary>A text box for a decimal number within limits; an empty text is the none value when allowed.</summary>
    public class UINumericUpDown : UITextBox
    {
        private decimal? m_value;
        public UINumericUpDown() { TextAlignment = Alignment.MiddleRight; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 100;
        public int DecimalPlaces { get; set; }
        public decimal Increment { get; set; } = 1;
        public bool AllowNoneValue { get; set; }
        public string NoneText { get; set; } = string.Empty;
        /// <summary>True while the box holds no number (shows the none text).</summary>
        public bool NoneValue { get { return m_value == null; } set { if (value) { m_value = null; base.Text = NoneText; } else if (m_value == null) Value = Math.Max(Minimum, Math.Min(Maximum, 0)); } }
        public string FormatString { get; set; }
        public UpDownAlignment UpDownAlign { get; set; }
        public event EventHandler ValueChanged;

        public decimal Value
        {
            get { return m_value ?? 0; }
            set
            {
                if (AllowNoneValue && m_value == null && value == 0) { base.Text = NoneText; return; }
                decimal? v = Math.Max(Minimum, Math.Min(Maximum, Math.Round(value, DecimalPlaces)));
                m_value = v;
                base.Text = Format(v);
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private string Format(decimal? v)
        {
            if (v == null) return NoneText;
            return string.IsNullOrEmpty(FormatString) ? v.Value.ToString("F" + DecimalPlaces, CultureInfo.CurrentCulture) : v.Value.ToString(FormatString, CultureInfo.CurrentCulture);
        }

        public override string Text
        {
            get { return base.Text; }
            set
            {
                if (string.IsNullOrEmpty(value) || value == NoneText) { if (AllowNoneValue) { m_value = null; base.Text = NoneText; return; } value = "0"; }
                if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal d)) { m_value = Math.Max(Minimum, Math.Min(Maximum, d)); }
                base.Text = value;
            }
        }

        protected internal override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            base.Text = Format(m_value);
        }
    }
}
