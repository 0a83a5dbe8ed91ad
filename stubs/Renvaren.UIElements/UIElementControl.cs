// Stand-in for the Renvaren.UIElements toolkit library: the WinForms control that hosts an element tree,
// paints it double-buffered, routes mouse and keys to its elements and edits text boxes in place.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.UIElements
{
    public class UIElementControl : Control
    {
        private UIElement m_root;
        private UIElement m_focused;
        private UIElement m_captured;
        private Editor m_editor;
        private UITextBox m_edited;
        private bool m_syncing;
        private bool m_painting;

        /// <summary>Repaints the control, except for changes made by painting itself (row templates being bound).</summary>
        internal void RequestRepaint() { if (!m_painting) Invalidate(); }

        public UIElementControl(UIElement root)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            m_root = root;
            m_root.m_host = this;
            Size s = root.DefaultSize;
            if (s.Width > 0 && s.Height > 0) Size = s;
            LayoutRoot();
        }

        /// <summary>The root element of the hosted tree.</summary>
        public UIElement UIControl
        {
            get { return m_root; }
            set { m_root.m_host = null; m_root = value; m_root.m_host = this; m_focused = null; LayoutRoot(); Invalidate(); }
        }
        public UIElement FocusedElement => m_focused;

        public Renvaren.Drawing.GradientColor BackgroundGradient { get; set; }
        public ImageBrushProperties BackgroundImageProperties { get; set; } = new ImageBrushProperties();
        public UIBrush DisabledBackground => m_root.DisabledBackground;
        public UIBrush FocusedBackground => m_root.FocusedBackground;
        private Thickness m_padding;
        public new Thickness Padding { get { return m_padding; } set { m_padding = value; LayoutRoot(); } }

        public override string Text
        {
            get { return (m_root as UIControl)?.Text ?? base.Text; }
            set { if (m_root is UIControl c) c.Text = value; else base.Text = value; }
        }

        private void LayoutRoot()
        {
            Rectangle r = ClientRectangle;
            m_root.SetBounds(new Rectangle(r.X + m_padding.Left, r.Y + m_padding.Top, Math.Max(0, r.Width - m_padding.Horizontal), Math.Max(0, r.Height - m_padding.Vertical)));
            m_root.PerformLayout();
            if (m_edited != null) PlaceEditor();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutRoot(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (BackgroundGradient != null) BackgroundGradient.Fill(e.Graphics, ClientRectangle);
            var args = new UIPaintEventArgs(e.Graphics, e.ClipRectangle);
            m_painting = true;
            try { m_root.Paint(args, m_root.Bounds.Location); }
            finally { m_painting = false; }
            base.OnPaint(e);
        }

        public virtual void EnsureVisible(UIElement element)
        {
            for (UIElement p = element?.Parent; p != null; p = p.Parent)
                if (p is UIScrollView sv) { sv.EnsureVisible(element); return; }
        }
        public virtual void EnsureVisibleFocusedElement() { EnsureVisible(m_focused); }

        #region Mouse and keyboard routing
        /// <summary>The deepest element under a host point.</summary>
        public UIElement HitTest(Point pt)
        {
            UIElement e = m_root;
            if (!e.Bounds.Contains(pt)) return null;
            Point local = new Point(pt.X - e.Left, pt.Y - e.Top);
            for (; ; )
            {
                UIElement c = e.GetChildAtPoint(local);
                if (c == null) return e;
                if (e is UIScrollView sv) local.Offset(sv.ScrollPosition);
                local.Offset(-c.Left, -c.Top);
                e = c;
            }
        }

        private static UIMouseEventArgs Local(UIElement el, MouseEventArgs e)
        {
            Point p = el.ContentFromContainer(e.Location);
            return new UIMouseEventArgs(e.Button, e.Clicks, p.X, p.Y, e.Delta);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!Focused && !ContainsFocus) Focus();
            UIElement el = HitTest(e.Location);
            m_captured = el;
            if (el == null) return;
            UIElement f = el;
            while (f != null && !f.IsFocusable) f = f.Parent;
            if (f != null && f != m_focused && !(f is UITextBox)) SetFocusedElement(f);
            el.RaiseMouseDown(Local(el, e));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            UIElement el = m_captured ?? HitTest(e.Location);
            el?.OnMouseMove(Local(el, e));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            UIElement el = m_captured ?? HitTest(e.Location);
            m_captured = null;
            el?.OnMouseUp(Local(el, e));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Mono turns the wheel of the focused control, Windows that of the control under the pointer: a turn
            // over another control goes to that one (and from there to its parents, as an unused turn does).
            Point pt = Cursor.Position;
            Control under = TopLevelControl;
            for (Control child; under != null && (child = under.GetChildAtPoint(under.PointToClient(pt), GetChildAtPointSkip.Invisible)) != null; )
                under = child;
            if (under != null && under != this && !Contains(under))
            {
                Point p = under.PointToClient(pt);
                Message m = Message.Create(under.Handle, 0x020A, (IntPtr)(e.Delta << 16), (IntPtr)((p.Y << 16) | (p.X & 0xFFFF)));
                ReflectMessage(under.Handle, ref m);
                return;
            }
            UIElement el = HitTest(e.Location);
            el?.OnMouseWheel(Local(el, e));
        }

        /// <summary>Passes a wheel turn to the element under the mouse.</summary>
        public void SendMouseWheel(MouseEventArgs e) { OnMouseWheel(e); }

        /// <summary>The arrow keys go to the focused element (a list moves its selection) rather than to the next control.</summary>
        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            return k == Keys.Up || k == Keys.Down || k == Keys.Left || k == Keys.Right || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (!e.Handled) m_focused?.OnKeyDown(e); }
        protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (!e.Handled) m_focused?.OnKeyUp(e); }
        protected override void OnKeyPress(KeyPressEventArgs e) { base.OnKeyPress(e); if (!e.Handled) m_focused?.OnKeyPress(e); }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (m_focused == null) SetFocusedElement(FirstFocusable(m_root));
            else m_focused.Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            if (m_editor == null || !m_editor.Focused) m_focused?.Invalidate();
        }

        private static UIElement FirstFocusable(UIElement e)
        {
            if (e.IsFocusable && e.Visible) return e;
            foreach (UIElement c in e.Children) { var f = FirstFocusable(c); if (f != null) return f; }
            return null;
        }

        internal void SetFocusedElement(UIElement e)
        {
            if (m_focused == e) return;
            UIElement old = m_focused;
            m_focused = e;
            old?.OnLostFocus(EventArgs.Empty);
            e?.OnGotFocus(EventArgs.Empty);
        }
        #endregion

        #region In-place text editing
        internal bool IsEditing(UITextBox tb) => m_edited == tb && m_editor != null && m_editor.Visible;

        internal void ShowEditor(UITextBox tb)
        {
            if (m_editor == null)
            {
                m_editor = new Editor { BorderStyle = BorderStyle.None, Visible = false };
                m_editor.TextChanged += (s, e) => { if (!m_syncing && m_edited != null) m_edited.SetTextFromEditor(m_editor.Text); if (m_edited != null) PlaceEditor(); };
                m_editor.KeyDown += (s, e) => m_edited?.RaiseKeyDown(e);
                m_editor.KeyUp += (s, e) => m_edited?.RaiseKeyUp(e);
                m_editor.KeyPress += (s, e) => m_edited?.RaiseKeyPress(e);
                m_editor.LostFocus += (s, e) => { if (!ContainsFocus && m_focused == m_edited) SetFocusedElement(null); };
                Controls.Add(m_editor);
            }
            m_edited = tb;
            m_editor.Box = tb;
            m_syncing = true;
            m_editor.Multiline = tb.Multiline;
            m_editor.WordWrap = tb.WordWrap;
            m_editor.AcceptsReturn = tb.AcceptsReturn;
            m_editor.ReadOnly = tb.ReadOnly;
            m_editor.MaxLength = tb.MaxLength > 0 ? tb.MaxLength : 32767;
            m_editor.PasswordChar = tb.PasswordChar;
            m_editor.Font = tb.Font;
            m_editor.ForeColor = tb.ForeColor;
            m_editor.BackColor = tb.BackColor.A == 255 ? tb.BackColor : SystemColors.Window;
            m_editor.CharacterCasing = (CharacterCasing)(int)tb.CharacterCasing;
            int h = (int)tb.TextAlignment & 3;
            m_editor.TextAlign = h == 3 ? HorizontalAlignment.Right : h == 0 ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            m_editor.Text = tb.Text;
            m_syncing = false;
            PlaceEditor();
            m_editor.Visible = true;
            m_editor.Focus();
            m_editor.SelectionStart = m_editor.Text.Length;
        }

        /// <summary>The editor of a text box; while empty it shows the box's default text when the box shows it always.</summary>
        private class Editor : TextBox
        {
            internal UITextBox Box;

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == 0x000F && TextLength == 0 && !string.IsNullOrEmpty(Box?.DefaultText) && Box.DefaultTextVisibleMode == UITextBoxDefaultTextVisibleMode.Always)
                    using (Graphics g = CreateGraphics())
                        TextRenderer.DrawText(g, Box.DefaultText, Box.DefaultTextFont ?? Font, ClientRectangle, Box.DefaultTextColor,
                            TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter : TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : TextFormatFlags.Left);
            }
        }

        private void PlaceEditor()
        {
            Rectangle r = m_edited.TextArea;
            Point p = r.Location;
            for (UIElement e = m_edited; e != null; e = e.Parent)
            {
                p.Offset(e.Left, e.Top);
                if (e.Parent is UIScrollView sv) p.Offset(-sv.ScrollPosition.X, -sv.ScrollPosition.Y);
            }
            int eh = m_edited.Multiline ? r.Height : Math.Min(r.Height, m_editor.PreferredHeight);
            m_editor.Bounds = new Rectangle(p.X, p.Y + (r.Height - eh) / 2, r.Width, eh);
        }

        internal void HideEditor(UITextBox tb)
        {
            if (m_edited != tb || m_editor == null) return;
            bool hadFocus = m_editor.Focused;
            m_editor.Visible = false;
            m_edited = null;
            if (hadFocus) Focus();
            tb.Invalidate();
        }

        internal void SyncEditorText(UITextBox tb)
        {
            if (m_edited != tb || m_editor == null || m_editor.Text == tb.Text) return;
            m_syncing = true;
            m_editor.Text = tb.Text;
            m_syncing = false;
        }

        internal Point? GetEditorSelection(UITextBox tb) => IsEditing(tb) ? new Point(m_editor.SelectionStart, m_editor.SelectionLength) : (Point?)null;
        internal void SetEditorSelection(UITextBox tb, int start, int length)
        {
            if (!IsEditing(tb)) return;
            m_editor.Select(Math.Min(start, m_editor.TextLength), length);
            m_editor.ScrollToCaret();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_root.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Hosts a combo box element; the drop-down opens below the control.</summary>
    public class UIBaseComboBoxControl : UIElementControl
    {
        protected internal UIBaseComboBox m_comboBox;
        public UIBaseComboBoxControl(UIBaseComboBox comboBox) : base(comboBox) { m_comboBox = comboBox; }
        public bool DroppedDown { get { return m_comboBox.DroppedDown; } set { m_comboBox.DroppedDown = value; } }
    }

    /// <summary>Design-time behaviour of element controls.</summary>
    public class UIElementControlDesigner : System.Windows.Forms.Design.ControlDesigner
    {
        protected System.ComponentModel.Design.IDesignerHost DesignerHost => GetService(typeof(System.ComponentModel.Design.IDesignerHost)) as System.ComponentModel.Design.IDesignerHost;
    }
}

namespace Renvaren.UIElements.Design
{
    /// <summary>Edits the rollers of a roller panel at design time.</summary>
    public class UIRollerCollectionEditor : System.ComponentModel.Design.CollectionEditor
    {
        public UIRollerCollectionEditor(Type type) : base(type) { }
        public Type ItemType => CollectionItemType;
    }
}
