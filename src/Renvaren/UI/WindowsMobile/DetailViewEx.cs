/*
 * Shows a scrolling form of items, styled from the platform app style, and binds those items to
 * the properties of a data source object. It handles keyboard input: Tab and Shift+Tab move
 * between items, Enter and Space activate them, Ctrl shortcuts work on numeric editors, and Ctrl+F
 * and F3 search multiline text. Data flows in when DataSource is set or the source raises
 * PropertyChanged, through UpdateItems and UpdateItem. It flows back when an item change reaches
 * OnItemChanged, which calls UpdateData and SetBoundItem; the InUpdate and InUpdateItem flags keep
 * the two directions from echoing into each other. CreateItem builds items by type and InsertItem
 * adds them, while SetupGroups, OnItemVisibilityChanged and LayoutMultiLineItems manage
 * rounded-corner groups and share out spare height. SetRedraw calls nest through a counter and
 * must be paired.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Renvaren.Controls.DetailView;
using Renvaren.Core.Drawing;

namespace Renvaren.UI.WindowsMobile
{
    public class DetailViewEx : Renvaren.Controls.DetailView.DetailView, IDetailView, IView, IFormTabView
    {
        internal const int DefaultTextFontHeight = 13;
        internal const int DefaultLabelFontHeight = 9;
        internal const int DefaultSupportingTextFontHeight = 9;

        /// <summary>
        /// Height, before BaseForm.ScaleCoord scaling, of the spacer item that SetupGroups inserts
        /// between groups; at 0 the spacers take no height.
        /// </summary>
        public static int GroupPadding = 0;

        /// <summary>
        /// Padding kept in a Rectangle: X is the left width, Width the right width, Y the top strip
        /// and Height the bottom strip, as OnPaint draws them.
        /// </summary>
        Rectangle m_padding;
        bool UseRoundedCorners;
        /// <summary>
        /// Set by OnItemGotFocus; HandleTabKeys clears it before moving focus and reads it
        /// afterwards to learn whether the focus handler already ran and decided on scrolling.
        /// </summary>
        bool m_gotFocus;

        public Rectangle Padding { get { return this.m_padding; } set { this.m_padding = value; } }

        /// <summary>
        /// Text of the last accepted search, reused by F3; it changes only when the search dialog
        /// returns OK with non-empty text.
        /// </summary>
        string m_lastSearchText;

        public DetailViewEx()
        {
            // The IsVisible property reads this field rather than base.Visible, so it starts out
            // true.
            m_isVisible = true;
            this.m_style = new DetailViewItemStyle<Color>
            {
                Height = 40,
                LabelForegroundColor = Platform.AppStyle.FormItemLabelForeground,
                EditorForegroundColor = Platform.AppStyle.FormItemForeground,
                LinkColor = Platform.AppStyle.FormItemLink,
                ButtonColor = Platform.AppStyle.TabSelForeground,
                BackgroundColor = Platform.AppStyle.FormItemBackground,
                SeparatorColor = Platform.AppStyle.FormItemSeparator,
                ErrorColor = Color.Red.ToArgb(),
                LabelFontWeight = FontWeight.Bold,
                LabelHorizontalAlignment = ContentAlignment.BottomLeft,
            };
            // Empty means ShowSeparators has nothing to restore until separators have been hidden
            // once.
            m_separatorColor = Color.Empty;
            this.Padding = new Rectangle(2, 0, 2, 6);
            LabelWidth = 110;
            base.BackColor = Platform.AppStyle.FormBackground;
            base.SeparatorColor = Platform.AppStyle.FormItemSeparator;
            this.ScrollbarWidth = FormFactory.ScrollbarWidth;
            this.IsEnabled = true;
            TouchScrolling = true;

            // Without rounded corners the top and bottom strips are zeroed, so Math.Max of both is
            // 0 in OnPaint and no corner bitmap is drawn.
            this.UseRoundedCorners = FormFactory.UseRoundedCorners;
            if (!this.UseRoundedCorners)
            {
                this.m_padding.Y = 0;
                this.m_padding.Height = 0;
            }

            // The DVTextBox editor control gets a focus-rectangle painter, and its inner text box
            // accepts Tab and follows the platform's right-to-left setting.
            var tc = GetControl(typeof(DVTextBox));
            tc.Paint += TextControlPaint;
            var textBox = tc.Controls.OfType<TextBoxBase>().FirstOrDefault();
            if (textBox != null)
            {
                textBox.AcceptsTab = true;
                if (Platform.IsRightToLeft)
                    textBox.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            }
                
            // The cast throws if GetControl returns something other than this NumericUpDown type.
            // Its border is removed, and its inner text box is hooked up for the Ctrl clipboard
            // shortcuts.
            var uc = (Renvaren.Controls.NumericUpDown.NumericUpDown)GetControl(typeof(Renvaren.Controls.NumericUpDown.NumericUpDown));
            uc.BorderStyle = System.Windows.Forms.BorderStyle.None;
            uc.BorderSize = 0;
            textBox = uc.Controls.OfType<TextBoxBase>().FirstOrDefault();
            if (textBox != null)
            {
                textBox.KeyDown += NumericControl_KeyDown;
                if (Platform.IsRightToLeft)
                    textBox.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            }
                
        }

        public string IconName { get; set; }
        public bool HideIcon { get; set; }

        string IFormTabView.TabLabel { get { return this.Text; } set { this.Text = value; } }

        /// <summary>
        /// Draws the focus rectangle around the whole editor only when its inner text box exists
        /// and is editable; read-only text boxes get no frame.
        /// </summary>
        static void TextControlPaint(object sender, PaintEventArgs e)
        {
            var tc = sender as DVTextBox;
            if (tc != null && tc.TextBox != null && !tc.TextBox.ReadOnly)
                ControlPaint.DrawFocusRectangle(e.Graphics, tc.ClientRectangle);
        }

        /// <summary>
        /// Provides Ctrl+A, Ctrl+C, Ctrl+X and Ctrl+V on the numeric editor's inner text box
        /// through the Clipboard. Ctrl+C and Ctrl+X are marked handled even with nothing selected,
        /// so nothing else processes them. Ctrl+V is handled only when the clipboard holds text;
        /// otherwise it falls through to default processing.
        /// </summary>
        void NumericControl_KeyDown(object sender, KeyEventArgs e)
        {
            if ((ModifierKeys & Keys.Control) != 0)
            {
                var code = e.KeyCode;
                var textBox = (TextBoxBase)sender;
                if (code == Keys.A)
                {
                    textBox.SelectAll();
                    e.Handled = true;
                }
                else if (code == Keys.C || code == Keys.X)
                {
                    if (!string.IsNullOrEmpty(textBox.SelectedText))
                    {
                        Clipboard.SetText(textBox.SelectedText);
                        if (code == Keys.X)
                            textBox.SelectedText = string.Empty;
                    }
                    e.Handled = true;
                }
                else if (code == Keys.V && Clipboard.ContainsText())
                {
                    var txt = Clipboard.GetText();
                    if (!string.IsNullOrEmpty(txt))
                        textBox.SelectedText = txt;
                    e.Handled = true;
                }
            }
        }

        public IForm Form { get; set; }

        /// <summary>
        /// Scales the padding by the same factor before the base scales the control, so the corner
        /// strips and side columns keep their proportion.
        /// </summary>
        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            ControlPadding.Scale(ref m_padding, factor);
            base.ScaleControl(factor, specified);
        }

        /// <summary>
        /// A wheel notch reports a Delta of 120, so one notch scrolls by DetailItem.MinHeight
        /// pixels; for example, a MinHeight of 30 and a Delta of 120 lower ScrollOffset by 30.
        /// Results between -1 and 1 are widened to ±1, so small deltas from fine-grained wheels
        /// still move the view.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            float delta = e.Delta * DetailItem.MinHeight / 120.0f;
            if (delta < 1 && delta > 0)
                delta = 1;
            if (delta > -1 && delta < 0)
                delta = -1;
            this.ScrollTo(this.ScrollOffset - (int)delta);
        }

        /// <summary>
        /// Only text and numeric items use the input panel; other item types return without
        /// touching the keyboard. When enabling, the layout (text or calculator) is set before the
        /// keyboard is shown. When disabling, only visibility changes. Nothing happens when no
        /// BaseForm is found.
        /// </summary>
        void TryEnableInputPanel(Renvaren.Controls.DetailView.Item item, bool bEnable)
        {
            BaseForm.KeyboardLayoutType keyboardLayout;

            if (item is ItemTextBox)
                keyboardLayout = BaseForm.KeyboardLayoutType.Text;
            else if (item is ItemNumeric)
                keyboardLayout = BaseForm.KeyboardLayoutType.Calculator;
            else
                return;

            BaseForm form = BaseForm.GetForm(this);
            if (form != null)
            {
                if (bEnable)
                    form.KeyboardLayout = keyboardLayout;
                form.SetKeyboardVisible(bEnable);
            }
        }

        /// <summary>
        /// Shows the matching on-screen keyboard before base focus handling. Records that focus
        /// arrived, so a Tab move in HandleTabKeys does not scroll a second time.
        /// </summary>
        protected override void OnItemGotFocus(object sender, ItemEventArgs e)
        {
            TryEnableInputPanel(e.item, true);
            base.OnItemGotFocus(sender, e);

            // Scrolls unless the selection is a multiline DetailItemTextBox whose HandlingClick is
            // set; any other item, single-line box or non-click focus is scrolled into view.
            if (!(SelectedItem is DetailItemTextBox multiline)  || !multiline.MultiLine || !multiline.HandlingClick)
                ScrollItemIntoView();

            m_gotFocus = true;
        }

        /// <summary>
        /// FocusedScrollPosition yields the caret area for a focused multiline box, otherwise the
        /// item bounds; with no selection it is null and nothing scrolls.
        /// </summary>
        void ScrollItemIntoView()
        {
            var position = FocusedScrollPosition;
            if (position != null)
                BaseForm.ScrollRectIntoView(this, position.Value);
        }

        protected override void OnItemLostFocus(object sender, ItemEventArgs e)
        {
            TryEnableInputPanel(e.item, false);
            base.OnItemLostFocus(sender, e);
        }
        /// <summary>
        /// Base handling runs first. An enabled DetailItemDateTime2 takes every character itself.
        /// For Enter and Space, a disabled hyperlink still performs its text click, enabled combo,
        /// check, date and hyperlink items are selected again, and Enter on a single-line text box
        /// clears the selection. Space on a text box stays unhandled, so it reaches the editor as
        /// typed text.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            var item = SelectedItem;
            if (item is DetailItemDateTime2 d && d.Enabled)
                e.Handled = d.HandleChar(e.KeyChar);
            else if (e.KeyChar == '\r' || e.KeyChar == ' ')
            {
                if (item != null)
                {
                    bool enabled = item.Enabled;
                    //don't change values when readonly or not enabled:
                    if (item is ItemHyperlink h && !h.IsEnabled)
                    {
                        h.PerformTextClick();
                        e.Handled = true;
                    }
                    else if (enabled && (item is DetailItemComboBox || item is DetailItemCheckBox ||
                        item is DetailItemDateTime || item is ItemHyperlink))
                    {
                        //open combo box and popup dialogs:
                        this.SelectedItem = null;
                        // Clearing the selection first makes this assignment differ from the
                        // current value, so the item is selected anew rather than left as it was.
                        this.SelectedItem = item;
                        e.Handled = true;
                    }
                    else if (e.KeyChar == '\r' && item is ItemTextBox textbox && !textbox.MultiLine)
                    {
                        this.SelectedItem = null;
                        e.Handled = true;
                    }
                }
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            // The first item is focused after the pending focus messages are processed, so that
            // its focus is not taken back by the Enter handling that is still running; an item that
            // the entering click selected meanwhile keeps the focus.
            if (!ContainsFocus)
                BeginInvoke(() => { if (SelectedItem == null) FocusItem(0, 1); });
        }

        /// <summary>
        /// Tab and Shift+Tab are intercepted here, before base command-key processing, so item
        /// navigation takes priority.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (HandleTabKeys(keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Keys.LButton | Keys.Back has the value 9, the Tab key code, so the second test is
        /// Shift+Tab. Direction comes from the live Shift state. With no selection, the first
        /// focusable item is chosen. Otherwise an INavigableItem may take the key itself; if it
        /// doesn't, focus moves to the next focusable item. Past either end, the selection is
        /// cleared and focus leaves to the next control in the parent form, wrapping. A disabled
        /// view returns false so Tab gets normal processing.
        /// </summary>
        bool HandleTabKeys(Keys keyCode)
        {
            if (keyCode == Keys.Tab || keyCode == (Keys.LButton | Keys.Back | Keys.Shift)) // back TAB
            {
                if (IsEnabled)
                {
                    bool isForward = (Control.ModifierKeys & Keys.Shift) == 0;
                    var item = SelectedItem;
                    if (item == null)
                        return FocusItem(0, 1);
                    else if (item is INavigableItem ni && ni.HandleKeyNavigation(isForward))
                        return true;
                    else if (item != null)
                    {
                        int add = isForward ? 1 : -1;
                        int index = item.Index + add;
                        // Cleared so a true value after FocusItem shows that OnItemGotFocus ran
                        // and already handled scrolling; items that raise no focus event are
                        // scrolled here instead.
                        m_gotFocus = false;
                        if (FocusItem(index, add))
                        {
                            if (!m_gotFocus)
                                ScrollItemIntoView();
                            return true;
                        }
                        else
                        {
                            SelectedItem = null;
                            ParentForm.SelectNextControl(this, isForward, true, true, true);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks from index in steps of add (1 or -1) until it leaves the list, skipping items that
        /// are not IDetailItem, are disabled (hyperlinks excepted), are invisible or are
        /// separators. For example, index 3 with add -1, where item 3 is a separator and item 2 is
        /// disabled, selects item 1. A start index outside the list returns false at once.
        /// QuickChange is turned off only while the selection is assigned and is set to true
        /// afterwards.
        /// </summary>
        bool FocusItem(int index, int add)
        {
            for (; index >= 0 && index < this.Items.Count; index += add)
            {
                if (this.Items[index] is IDetailItem item && (item.IsEnabled || item is ItemHyperlink) && item.IsVisible && !(item is DetailItemSeparator))
                {
                    var itm = this.Items[index];
                    var s = itm as ISelectableItem;
                    if (s != null)
                        s.QuickChange = false;
                    SelectedItem = itm;
                    if (s != null)
                        s.QuickChange = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A selected item implementing IDetailItemKeyFilter can consume the key, in which case
        /// base handling is skipped too. Otherwise Ctrl+A selects all, Ctrl+F opens search in a
        /// multiline box, and F3 repeats the last search from the end of the current selection. All
        /// of these act only on a TextBoxEx inside a DVTextBox.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            var filter = SelectedItem as IDetailItemKeyFilter;
            if (filter != null && filter.OnKeyUp(e.KeyCode))
                return;
            if (((ModifierKeys & Keys.Control) != 0) || e.KeyCode == Keys.F3)
            {	//handle search and select all
                if (SelectedItem != null)
                {
                    if (SelectedItem.Control is DVTextBox control && control.TextBox is Renvaren.Controls.DetailView.DetailViewInternal.TextBoxEx textBox)
                    {
                        if ((ModifierKeys & Keys.Control) != 0)
                        {
                            if (e.KeyCode == Keys.A)
                                textBox.SelectAll();
                            else if (e.KeyCode == Keys.F && textBox.Multiline)
                                ShowSearchDialog(textBox);
                        }
                        else if (e.KeyCode == Keys.F3 && !string.IsNullOrEmpty(m_lastSearchText) && textBox.Multiline)
                            SelectSearchText(textBox, textBox.SelectionStart + textBox.SelectionLength, m_lastSearchText);
                    }
                }
            }
            base.OnKeyUp(e);
        }

        /// <summary>
        /// The search start is taken from the selection before the dialog opens, because the dialog
        /// closes the editor. The original item is reselected afterwards whether the dialog was
        /// confirmed or not. A cancelled dialog or empty text leaves m_lastSearchText unchanged.
        /// </summary>
        void ShowSearchDialog(TextBox textBox)
        {
            Item origItem = SelectedItem;
            int searchStart = textBox.SelectionStart + textBox.SelectionLength;
            SearchDialog dlg = new SearchDialog();
            dlg.SearchText = m_lastSearchText;
            DialogResult res = dlg.ShowDialog();	//this closes also active(entered) text editor
            this.SelectedItem = origItem;				//so select active(entered) control again
            if (res == DialogResult.OK && !string.IsNullOrEmpty(dlg.SearchText))
            {
                m_lastSearchText = dlg.SearchText;
                SelectSearchText(textBox, searchStart, dlg.SearchText);
            }
            dlg.Dispose();
        }

        /// <summary>
        /// Searches forward from searchStart, then wraps to look in the first searchStart - 1
        /// characters. For example, in "abcabc" with "abc" and searchStart 6, the forward search
        /// fails, and IndexOf("abc", 0, 5) finds 0, so the first match is selected and scrolled to.
        /// If neither finds a match, the asterisk system sound plays. IndexOf(string) compares with
        /// the current culture.
        /// </summary>
        void SelectSearchText(TextBox textBox, int searchStart, string searchText)
        {
            string text = textBox.Text;
            if (!string.IsNullOrEmpty(searchText) && !string.IsNullOrEmpty(text))
            {
                int index = searchStart;
                index = text.IndexOf(searchText, index);
                if (index < 0 && searchStart > 0)
                    index = text.IndexOf(searchText, 0, searchStart - 1);
                if (index >= 0)
                {
                    textBox.SelectionStart = index;
                    textBox.SelectionLength = searchText.Length;
                    textBox.ScrollToCaret();
                }
                else
                    System.Media.SystemSounds.Asterisk.Play();
            }
        }

        /// <summary>
        /// Enabled combo and advanced combo items open their drop-down list on click, before base
        /// click handling runs.
        /// </summary>
        protected override void OnItemClick(object sender, ItemEventArgs e)
        {
            if (e.item.Enabled)
            {
                if (e.item is ItemComboBox combo)
                    combo.DroppedDown = true;
                else if (e.item is ItemAdvancedComboBox advCombo)
                    advCombo.DroppedDown = true;
            }
            base.OnItemClick(sender, e);
        }

        /// <summary>
        /// Nesting depth of SetRedraw(false) calls not yet matched by SetRedraw(true); InsertItem
        /// defers multiline layout while it is non-zero.
        /// </summary>
        int m_redrawCount;

        /// <summary>
        /// Only the outermost pair acts. The first false suspends painting, layout and auto
        /// refresh, and the true that brings the count back to 0 lays out multiline items and
        /// resumes them. For example, false, false, true, true suspends at the first call and
        /// resumes at the last. An unmatched true leaves the count below zero, and no later call
        /// resumes.
        /// </summary>
        public void SetRedraw(bool bAllowPaint)
        {
            if (bAllowPaint)
            {
                if (--m_redrawCount == 0)
                {
                    LayoutMultiLineItems();
                    ResumeLayout();
                    ResumeRedraw();
                    this.AutoRefresh = true;
                }
            }
            else if (m_redrawCount++ == 0)
            {
                SuspendRedraw();
                SuspendLayout();
                this.AutoRefresh = false;
            }
        }

        /// <summary>
        /// Each entry of fields is the item count of one group. The first item gets top corners and
        /// the last gets bottom corners, then a spacer is inserted after each group boundary. For
        /// example, with items A B C D E and fields (2, 2), a spacer goes in at 2 after A B, then
        /// at 5 after C D, giving A B S C D S E. A boundary at or past the end stops the loop, so
        /// the last group gets no spacer. The index++ steps over each inserted spacer.
        /// </summary>
        public void SetupGroups(params int[] fields)
        {
            StopWatch watch = new StopWatch();
            if (this.Items.Count > 0 && this.UseRoundedCorners)
            {
                Items[0].RoundedCorner = RoundedCornerStyles.TopLeft | RoundedCornerStyles.TopRight;
                Items[this.Items.Count - 1].RoundedCorner = RoundedCornerStyles.BottomLeft | RoundedCornerStyles.BottomRight;
            }
            if (fields != null)
            {
                int padding = BaseForm.ScaleCoord(GroupPadding);
                int index = 0;
                foreach (int field in fields)
                {
                    index += field;
                    if (index >= this.Items.Count)
                        break;
                    if (this.UseRoundedCorners)
                    {
                        Items[index - 1].RoundedCorner |= RoundedCornerStyles.BottomLeft | RoundedCornerStyles.BottomRight;
                        Items[index].RoundedCorner |= RoundedCornerStyles.TopLeft | RoundedCornerStyles.TopRight;
                    }
                    Items.Insert(index, new DetailItem { Height = padding, ItemBorder = ItemBorder.None, ErrorBackground = ErrorBackground.No });
                    index++;
                }
            }
        }

        /// <summary>
        /// Steps from currentIndex in the given direction and returns the first visible item, or
        /// null at either end; currentIndex itself is not tested.
        /// </summary>
        Renvaren.Controls.DetailView.Item GetNextVisibleItem(int currentIndex, int direction)
        {
            int count = Items.Count;
            for (int i = currentIndex + direction; i >= 0 && i < count; i += direction)
            {
                var item = Items[i];
                if (item.Visible)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// With rounded corners, it keeps corners on the visible ends of each group, treating a
        /// missing neighbour or one with a null or empty Name as a group boundary. A shown item
        /// takes top or bottom corners where it borders a boundary. Otherwise it toggles the
        /// neighbour's facing corners with XOR, which removes them when that neighbour was the
        /// group's visible end. A hidden item passes its top corners to the next visible item and
        /// its bottom corners to the previous one; its own style is left as it is. The form is
        /// notified in every case.
        /// </summary>
        internal void OnItemVisibilityChanged(Renvaren.Controls.DetailView.Item item)
        {
            int index = Items.IndexOf(item);
            if (index >= 0 && UseRoundedCorners)
            {
                if (item.Visible)
                {
                    RoundedCornerStyles style = RoundedCornerStyles.None;
                    var prev = GetNextVisibleItem(index, -1);
                    if (prev == null || string.IsNullOrEmpty(prev.Name))
                        style |= RoundedCornerStyles.TopLeft | RoundedCornerStyles.TopRight;
                    else
                        prev.RoundedCorner ^= RoundedCornerStyles.BottomLeft | RoundedCornerStyles.BottomRight;
                    var next = GetNextVisibleItem(index, 1);
                    if (next == null || string.IsNullOrEmpty(next.Name))
                        style |= RoundedCornerStyles.BottomLeft | RoundedCornerStyles.BottomRight;
                    else
                        next.RoundedCorner ^= RoundedCornerStyles.TopLeft | RoundedCornerStyles.TopRight;
                    item.RoundedCorner = style;
                }
                else
                {
                    var style = item.RoundedCorner;
                    if ((style & (RoundedCornerStyles.TopLeft | RoundedCornerStyles.TopRight)) != 0)
                    {
                        var next = GetNextVisibleItem(index, 1);
                        if (next != null && !string.IsNullOrEmpty(next.Name))
                            next.RoundedCorner |= RoundedCornerStyles.TopLeft | RoundedCornerStyles.TopRight;
                    }
                    if ((style & (RoundedCornerStyles.BottomLeft | RoundedCornerStyles.BottomRight)) != 0)
                    {
                        var prev = GetNextVisibleItem(index, -1);
                        if (prev != null && !string.IsNullOrEmpty(prev.Name))
                            prev.RoundedCorner |= RoundedCornerStyles.BottomLeft | RoundedCornerStyles.BottomRight;
                    }
                }
            }
            BaseForm.NotifyChildVisibleChanged(this);
        }

        /// <summary>
        /// The ForeColor getter reports from IsEnabled, so the colour assigned here is stored only
        /// in base.ForeColor.
        /// </summary>
        public void SetReadOnly(bool bReadOnly)
        {
            foreach (Item item in this.Items)
                item.Enabled = !bReadOnly;
            this.ForeColor = bReadOnly ? Platform.AppStyle.FormItemDisabled : Platform.AppStyle.FormItemForeground;
        }

        public bool IsDirty { get; set; }

        bool m_isVisible;
        /// <summary>
        /// Keeps the requested visibility in its own field, because base.Visible also reports false
        /// while a parent is hidden; each set notifies the form.
        /// </summary>
        public new bool IsVisible { get { return m_isVisible; } set { base.Visible = m_isVisible = value; BaseForm.NotifyChildVisibleChanged(this); } }

        /// <summary>
        /// Reads the colour from IsEnabled rather than from the stored value, so the setter affects
        /// only what the base class keeps.
        /// </summary>
        public override Color ForeColor { get { return IsEnabled ? Platform.AppStyle.FormItemForeground : Platform.AppStyle.FormItemDisabled; } set { base.ForeColor = value; } }

        #region data sources and data source

        /// <summary>
        /// Looks the property up through TypeDescriptor, ignoring case. When the item or field is
        /// missing, the property is not found, or the read throws, the item itself is returned
        /// unchanged rather than null.
        /// </summary>
        internal static object GetBoundItem(object item, string strField)
        {
            if (item != null && strField != null && strField.Length > 0)
            {
                try
                {
                    PropertyDescriptor prop = TypeDescriptor.GetProperties(item).Find(strField, true);
                    if (prop != null)
                    {
                        item = prop.GetValue(item);
                    }
                }
                catch (Exception)
                { }
            }
            return item;
        }

        /// <summary>
        /// First writes the value after ConvertWithNullable. If that throws, it retries once with
        /// IConvertible.ToType to the property type in the current culture. For example, the string
        /// "12" written to an int property fails the first SetValue, then converts to 12. Failures
        /// of the retry are swallowed, so the property silently keeps its old value.
        /// </summary>
        internal static void SetBoundItem(object item, string strField, object value)
        {
            PropertyDescriptor prop = null;
            if (item != null && strField != null && strField.Length > 0)
            {
                try
                {
                    prop = TypeDescriptor.GetProperties(item).Find(strField, true);
                    if (prop != null)
                        prop.SetValue(item, ConvertWithNullable(value, prop.PropertyType));
                }
                catch (Exception)
                {
                    try
                    {
                        IConvertible convert = value as IConvertible;
                        if (convert != null && prop != null)
                            prop.SetValue(item, convert.ToType(prop.PropertyType, CultureInfo.CurrentCulture));
                    }
                    catch (Exception) { }
                }
            }
        }
        static bool IsNullable(Type t)
        {
            if (!t.IsGenericType) return false;
            return t.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
        }
        /// <summary>
        /// Converts only for Nullable&lt;T&gt; targets; other targets get the value as it is. Null
        /// stays null, and a value already of the underlying type passes through. Anything else
        /// goes through Convert.ChangeType, first in the current culture and, if that throws, in
        /// the invariant culture. For example, an int 3 written to a double? property becomes 3.0.
        /// </summary>
        static object ConvertWithNullable(object value, Type T)
        {
            if (!IsNullable(T))
                return value;
            if (value == null)
                return null;
            Type S = Nullable.GetUnderlyingType(T);
            if (value.GetType() == S)
                return value;
            try
            {
                return Convert.ChangeType(value, S, CultureInfo.CurrentCulture);
            }
            catch
            {
                return Convert.ChangeType(value, S, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns typeof(object) for every member name.
        /// </summary>
        internal Type GetBoundItemType(string member)
        {
            return typeof(object);
        }

        /// <summary>
        /// Skips the item whose value is being written back to the source, so a PropertyChanged
        /// raised by that write cannot overwrite the editor. Items without a DataMember are left as
        /// they are, and DBNull is shown as null.
        /// </summary>
        void UpdateItem(Item item)
        {
            if (InUpdateItem != item)
            {
                string member = item.DataMember;
                if (!string.IsNullOrEmpty(member))
                {
                    object val = GetBoundItem(_dataSource, member);
                    item.Value = val == DBNull.Value ? null : val;
                }
            }
        }
        /// <summary>
        /// Returns when there is no source, during a bulk load, or when this item is already being
        /// written. InUpdateItem marks the item for the length of SetBoundItem and is reset in
        /// finally, even if the write throws.
        /// </summary>
        internal void UpdateData(Item itemChanged)
        {   //from item editor, update data source
            if (_dataSource == null || InUpdate || InUpdateItem == itemChanged)
                return;
            if (!string.IsNullOrEmpty(itemChanged.DataMember))
            {
                this.InUpdateItem = itemChanged;
                try
                {
                    object value = itemChanged.Value;
                    SetBoundItem(_dataSource, itemChanged.DataMember, value);
                }
                finally { this.InUpdateItem = null; }
            }
        }
        /// <summary>
        /// True while UpdateItems loads every item, so UpdateData does not write the values being
        /// loaded straight back.
        /// </summary>
        bool InUpdate;
        internal Item InUpdateItem;
        void UpdateItems()
        {
            if (InUpdate)
                return;
            InUpdate = true;
            try
            {
                foreach (Item item in Items)
                    UpdateItem(item);
            }
            finally { InUpdate = false; }
        }

        /// <summary>
        /// Detaching the source removes the PropertyChanged subscription, so the source no longer
        /// calls into this view after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_dataSource != null)
                ClearDataSource();
            ClearContents();
            base.Dispose(disposing);
        }

        /// <summary>
        /// While non-zero, OnItemChanged and OnItemValidating ignore item events, so clearing does
        /// not mark the view dirty or write empty values back.
        /// </summary>
        int m_ignoreItemChanged;
        /// <summary>
        /// With onlyDataBound, only items that have a DataMember are cleared; the counter is
        /// restored in finally.
        /// </summary>
        public void ClearContents(bool onlyDataBound)
        {
            m_ignoreItemChanged++;
            try
            {
                foreach (Item item in Items)
                {
                    if (!onlyDataBound || !string.IsNullOrEmpty(item.DataMember))
                        item.ClearContents();
                }
            }
            finally { m_ignoreItemChanged--; }
        }
        public void ClearContents()
        {
            ClearContents(false);
        }
        /// <summary>
        /// The field is nulled before unsubscribing and clearing, so any UpdateData reached during
        /// the clear finds no source and writes nothing.
        /// </summary>
        void ClearDataSource()
        {
            if (_dataSource != null)
            {
                System.ComponentModel.INotifyPropertyChanged view = _dataSource as System.ComponentModel.INotifyPropertyChanged;
                this._dataSource = null;
                if (view != null)
                    view.PropertyChanged -= DataSource_PropertyChanged;
                ClearContents(true);
            }
        }
        /// <summary>
        /// Refreshes only the first item whose DataMember equals PropertyName exactly,
        /// case-sensitively. A null or empty PropertyName matches no item, so nothing is refreshed.
        /// </summary>
        void DataSource_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {	//data source item was changed (from outside of this view)
            foreach (Item item in this.Items)
            {
                string dataMember = item.DataMember;
                if (!string.IsNullOrEmpty(dataMember) && dataMember == e.PropertyName)
                {
                    UpdateItem(item);
                    return;
                }
            }
        }

        /// <summary>
        /// Starts false; the constructor's IsEnabled = true therefore runs the setter's loop.
        /// </summary>
        bool m_isEnabled;

        /// <summary>
        /// Setting the same value again does nothing. A change makes every item recompute its
        /// enabled state and makes hyperlinks redraw their text, which depends on the view's state.
        /// </summary>
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                if (m_isEnabled != value)
                {
                    m_isEnabled = value;
                    foreach (Item item in this.Items)
                    {
                        item.UpdateEnabled();
                        if (item is ItemHyperlink h)
                            h.UpdateText();
                    }
                }
            }
        }

        object _dataSource;

        /// <summary>
        /// The order matters: detach the old source, clear bound items, scroll to the top, assign,
        /// load the values, then subscribe. Subscribing after loading keeps PropertyChanged from
        /// firing into a half-loaded view. IsDirty is reset in finally, which undoes any dirty
        /// marking raised while values were loaded, even if loading throws.
        /// </summary>
        public object DataSource
        {
            get { return _dataSource; }
            set
            {
                try
                {
                    ClearDataSource();
                    ClearContents(true);
                    this.ScrollTo(0);
                    _dataSource = value;
                    if (_dataSource != null)
                    {
                        UpdateItems();
                        System.ComponentModel.INotifyPropertyChanged view = _dataSource as System.ComponentModel.INotifyPropertyChanged;
                        if (view != null)
                            view.PropertyChanged += DataSource_PropertyChanged;
                    }
                }
                finally { this.IsDirty = false; }
            }
        }

        public event System.EventHandler<DetailViewItemArgs> ItemChanged;

        /// <summary>
        /// Raised only while a data source is attached.
        /// </summary>
        void OnDetailItemChanged(IDetailItem item)
        {
            var c = this.ItemChanged;
            if (_dataSource != null && c != null)
            {
                DetailViewItemArgs a = new DetailViewItemArgs(item);
                c(this, a);
            }
        }

        /// <summary>
        /// Ignored while contents are being cleared. Otherwise the view is marked dirty, the base
        /// runs, the value is written to the source, and then ItemChanged fires, so handlers
        /// already see the updated source.
        /// </summary>
        protected override void OnItemChanged(object sender, ItemEventArgs e)
        {
            if (m_ignoreItemChanged == 0)
            {
                this.IsDirty = true;
                base.OnItemChanged(sender, e);
                this.UpdateData(e.item);
                OnDetailItemChanged((IDetailItem)e.item);
            }
        }

        public event System.EventHandler<DetailViewItemValidatingArgs> ItemValidating;

        /// <summary>
        /// Handlers run only with a data source and outside clearing; their Cancel is copied into
        /// the base arguments, and base validation always runs afterwards.
        /// </summary>
        protected override void OnItemValidating(object sender, ValidatingEventArgs e)
        {
            if (m_ignoreItemChanged == 0 && _dataSource != null)
            {
                var c = this.ItemValidating;
                if (c != null)
                {
                    DetailViewItemValidatingArgs a = new DetailViewItemValidatingArgs((IDetailItem)e.item, e.NewValue, e.OldValue);
                    c(this, a);
                    e.Cancel = a.Cancel;
                }
            }
            base.OnItemValidating(sender, e);
        }

        #endregion

        /// <summary>
        /// Fills the left and right padding columns with BackColor between the top and bottom
        /// strips. It then draws each strip as a rounded shape against the parent's BackColor in an
        /// offscreen bitmap as tall as the larger strip. For example, padding (2, 6, 2, 6) on a
        /// 200x100 control fills columns 2 wide from y 6 to 94, and copies a 200x6 strip to y 0 and
        /// to y 94.
        /// </summary>
        protected override void OnPaint(PaintEventArgs evt)
        {
            Graphics gr = evt.Graphics;
            Size rect = this.ClientRectangle.Size;
            using (Brush brush = new SolidBrush(this.BackColor))
            {
                int padHeight = rect.Height - m_padding.Height - m_padding.Y;
                gr.FillRectangle(brush, 0, m_padding.Y, m_padding.X, padHeight);
                gr.FillRectangle(brush, rect.Width - m_padding.Width, m_padding.Y, m_padding.Width, padHeight);
                var prect = new Rectangle(0, 0, rect.Width, Math.Max(m_padding.Y, m_padding.Height));
                if (prect.Height > 0)
                {
                    using (Bitmap img = new Bitmap(prect.Width, prect.Height))
                    {
                        using (Graphics imgGr = Graphics.FromImage(img))
                        using (Brush parBrush = new SolidBrush(base.Parent.BackColor))
                        {
                            if (m_padding.Y > 0)
                            {
                                prect.Height = m_padding.Y;
                                // true draws the top strip's shape and false the bottom one; the
                                // same bitmap is drawn over and copied each time.
                                ExtendDraw.DrawRoundRect(imgGr, prect, brush, parBrush, true);
                                gr.DrawImage(img, 0, 0, prect, GraphicsUnit.Pixel);
                            }
                            if (m_padding.Height > 0)
                            {
                                prect.Height = m_padding.Height;
                                ExtendDraw.DrawRoundRect(imgGr, prect, brush, parBrush, false);
                                gr.DrawImage(img, 0, rect.Height - prect.Height, prect, GraphicsUnit.Pixel);
                            }
                        }
                    }
                }
            }
            base.OnPaint(evt);
        }

        /// <summary>
        /// Adjusts the base client rectangle by m_padding through ControlPadding.Apply, so items
        /// are placed relative to the padding that OnPaint draws.
        /// </summary>
        protected override Rectangle CalculateClientRect()
        {
            var rect = base.CalculateClientRect();
            ControlPadding.Apply(ref rect, ref m_padding);
            return rect;
        }

        private IDetailViewItemStyle m_style;

        public IDetailViewItemStyle ItemStyle
        {
            get
            {
                return this.m_style;
            }
            set
            {
                m_style = value;
            }
        }

        /// <summary>
        /// Static and shared by all views; fonts are created once per key and kept for the life of
        /// the process.
        /// </summary>
        static Dictionary<string, Font> m_fontCache;

        /// <summary>
        /// The key is the font name followed by the decimal form of size | style &lt;&lt; 16. For
        /// example, size 9 in Bold (1) gives 9 | 65536 = 65545 after the name. The first request
        /// builds the dictionary.
        /// </summary>
        internal static Font GetFont(int size, FontStyle style, string fontName)
        {
            if (m_fontCache == null)
                m_fontCache = new Dictionary<string, Font>();
            var key = fontName + (size | ((int)style << 16)).ToString();
            Font font;
            if (!m_fontCache.TryGetValue(key, out font))
                m_fontCache[key] = font = BaseForm.CreateFont2(size, style, fontName, false);
            return font;
        }

        /// <summary>
        /// Each item is laid out again, spare height is shared among multiline boxes, and the
        /// selected item is kept in view at the new size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            foreach (Item item in this.Items)
                item.Layout();
            LayoutMultiLineItems();
            Item selItem = base.SelectedItem;
            if (selItem != null)
                this.EnsureVisible(selItem, false);
        }

        /// <summary>
        /// Guards LayoutMultiLineItems against re-entry while it is changing item heights.
        /// </summary>
        bool m_inMultiLineLayout;
        /// <summary>
        /// With SizeToFit, multiline boxes grow with their text and lose scrollbars. Otherwise the
        /// height of every item is summed, using MinimumHeight for multiline boxes, plus
        /// ItemSpacing per item. The remaining view height is split evenly, by integer division,
        /// among the multiline boxes, and a negative remainder counts as 0. For example, Height
        /// 400, two multiline boxes of 60, three other items of 40 and spacing 2 give 250, so each
        /// box becomes 60 + 75 = 135. TextBelow items give up their LabelHeight.
        /// </summary>
        public void LayoutMultiLineItems()
        {
            if (!m_inMultiLineLayout)
            {
                try
                {
                    m_inMultiLineLayout = true;
                    if (this.SizeToFit)
                    {
                        foreach (Item item in this.Items)
                        {
                            if (item is DetailItemTextBox multiline && multiline.NumberOfLines > 1)
                            {
                                multiline.AutoHeight = true;
                                multiline.ScrollBars = ScrollBars.None;
                            }
                        }
                        return;
                    }
                    int totalHeight = 0;
                    int multiLineMinHeight = 0;
                    int numMultiLines = 0;
                    foreach (Item item in this.Items)
                    {
                        if (item is DetailItemTextBox multiline && multiline.NumberOfLines > 1)
                        {
                            totalHeight += multiline.MinimumHeight;
                            numMultiLines++;
                        }
                        else
                            totalHeight += item.ItemHeight;
                        totalHeight += Renvaren.Controls.DetailView.Item.ItemSpacing;
                    }
                    if (numMultiLines == 0)
                        return;
                    int viewHeight = this.Height - totalHeight;
                    int add = viewHeight / numMultiLines;
                    if (add < 0)
                        add = 0;
                    foreach (Item item in this.Items)
                    {
                        if (item is DetailItemTextBox multiline && multiline.NumberOfLines > 1)
                        {
                            item.Height = multiline.MinimumHeight + add;
                            if (item.Style == RenvarenItemStyle.TextBelow)
                                item.Height -= item.LabelHeight;
                        }
                    }
                }
                finally { m_inMultiLineLayout = false; }
            }
        }
        public bool SizeToFit { get; set; }
        /// <summary>
        /// Built on first use by MakeTypeMap and then shared by all instances.
        /// </summary>
        static Dictionary<Type, Func<IDetailItem>> ItemTypes;
        static RenvarenItemStyle[] LabelPositionMap;
        static HorizontalAlignment[] ContentAlignmentToHorizontal;
        #region Multi-Line Support
        /// <summary>
        /// Null when nothing is selected, otherwise the item bounds. For a focused multiline box,
        /// it is a 10-pixel-wide rectangle at the character before the caret (the first character
        /// at position 0), converted from the text box's coordinates to this view's. Its height is
        /// twice that character's measured height, or 10 when the text is empty. For example, with
        /// SelectionStart 5, character 4 is measured.
        /// </summary>
        public Rectangle? FocusedScrollPosition
        {
            get
            {
                var item = SelectedItem;
                if (item != null)
                {
                    var rect = GetItemBounds(item);
                    if (item is DetailItemTextBox textBox && textBox.MultiLine && textBox.Control != null)
                    {
                        var tb = ((DVTextBox)textBox.Control).TextBox;
                        if (tb != null && tb.Focused)
                        {
                            int pos = tb.SelectionStart > 0 ? tb.SelectionStart - 1 : 0;
                            var loc = tb.GetPositionFromCharIndex(pos);

                            int height = 10;
                            if (!string.IsNullOrEmpty(tb.Text))
                            {
                                using (var gr = tb.CreateGraphics())
                                    height = (int)gr.MeasureString(tb.Text.Substring(pos, 1), tb.Font).Height * 2;
                            }

                            var caretRect = new Rectangle(loc.X, loc.Y, 10, height);
                            caretRect = tb.RectangleToScreen(caretRect);
                            rect = RectangleToClient(caretRect);
                        }
                    }
                    return rect;
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Maps item interfaces and plain CLR types to factories. string, decimal, double, float,
        /// bool, DateTime and TimeSpan reuse the interface factories, and int gets a numeric item
        /// with no decimal places. Types not listed, such as long or int?, have no entry.
        /// </summary>
        static void MakeTypeMap()
        {
            var dict = new Dictionary<Type, Func<IDetailItem>>();
            dict[typeof(IDetailItem)] = () => { return new DetailItem(); };
            dict[typeof(IDetailItemTextBox)] = () => { return new DetailItemTextBox(); };
            dict[typeof(IDetailItemNumeric)] = () => { return new DetailItemNumeric(); };
            dict[typeof(IDetailItemCheckBox)] = () => { return new DetailItemCheckBox(); };
            dict[typeof(IDetailItemDateTime)] = () => { return new DetailItemDateTime2(); };
            dict[typeof(IDetailItemTimeSpan)] = () => { return new DetailItemTimeSpan(); };
            dict[typeof(IDetailItemDuration)] = () => { return new DetailItemDuration(); };
            dict[typeof(IDetailItemComboBox)] = () => { return new DetailItemComboBox(); };
            dict[typeof(IDetailItemLink)] = () => { return new ItemHyperlink(); };
            dict[typeof(IDetailItemImage)] = () => { return new DetailViewItemImage(); };
            dict[typeof(IDetailItemSeparator)] = () => { return new DetailItemSeparator(); };
            dict[typeof(IDetailItemButton)] = () => { return new DetailItemButton(); };
            dict[typeof(string)] = dict[typeof(IDetailItemTextBox)];
            dict[typeof(decimal)] = dict[typeof(IDetailItemNumeric)];
            dict[typeof(double)] = dict[typeof(IDetailItemNumeric)];
            dict[typeof(float)] = dict[typeof(IDetailItemNumeric)];
            dict[typeof(int)] = () => { return new DetailItemNumeric() { DecimalPlaces = 0 }; };
            dict[typeof(bool)] = dict[typeof(IDetailItemCheckBox)];
            dict[typeof(DateTime)] = dict[typeof(IDetailItemDateTime)];
            dict[typeof(TimeSpan)] = dict[typeof(IDetailItemTimeSpan)];
            ItemTypes = dict;
        }

        /// <summary>
        /// Returns null for a type without an entry. Each created item gets the app-style label and
        /// text colours, no border, a pink circle error background, and a link side that follows
        /// right-to-left; separators alone keep a fixed height.
        /// </summary>
        public IDetailItem CreateItem(Type itemType)
        {
            if (ItemTypes == null)
                MakeTypeMap();
            if (ItemTypes.TryGetValue(itemType, out Func<IDetailItem> t))
            {
                var item = t();
                Item i = (Item)item;
                i.AutoHeight = true;
                i.LabelBackColor = Platform.AppStyle.FormItemBackground;
                i.LabelForeColor = Platform.AppStyle.FormItemLabelForeground;
                i.TextForeColor = Color.Transparent;
                i.TextBackColor = Platform.AppStyle.FormItemBackground;
                i.ItemBorder = ItemBorder.None;
                i.ErrorColor = Color.Pink;
                i.ErrorBackground = ErrorBackground.Circle;
                if (i is ItemLink link)
                    link.LinkLocation = Platform.IsRightToLeft ? RenvarenLinkLocation.ItemTextLeft : RenvarenLinkLocation.ItemTextRight;
                if (itemType == typeof(IDetailItemSeparator))
                    i.AutoHeight = false;
                return item;
            }
            return null;
        }
        /// <summary>
        /// A negative or too-large index appends, and the actual position is returned. An item
        /// style is assigned only when the item has none, falling back to the view's ItemStyle.
        /// Multiline layout waits while redraw is suspended, because the matching SetRedraw(true)
        /// lays them out.
        /// </summary>
        public int InsertItem(int index, IDetailItem item, IDetailViewItemStyle style)
        {
            if (index < 0 || index >= Items.Count)
                index = Items.Count;
            Item i = (Item)item;
            var mlItem = item as IDetailItemTextBox;
            if (item.ItemStyle == null)
            {
                if (style == null)
                    style = ItemStyle;
                item.ItemStyle = style;
            }
            Items.Insert(index, i);
            if (mlItem != null && mlItem.NumberOfLines > 1 && m_redrawCount == 0)
                LayoutMultiLineItems();
            i.Layout();
            return index;
        }

        public void RemoveItem(int index)
        {
            Items.RemoveAt(index);
        }
        /// <summary>
        /// The casts throw if an item in the list does not implement IDetailItem.
        /// </summary>
        public IDetailItem this[int index] { get { return (IDetailItem)Items[index]; } }
        public IDetailItem this[string name] { get { return (IDetailItem)Items[name]; } }
        public int Count { get { return this.Items.Count; } }

        public event EventHandler<DetailViewItemTextClickArgs> TextButtonClick;

        /// <summary>
        /// The longPress flag is passed on to the handlers through the event arguments.
        /// </summary>
        public void OnTextButtonClick(IDetailItem item, bool longPress)
        {
            var a = TextButtonClick;
            if (a != null)
                a(this, new DetailViewItemTextClickArgs(item) { LongPress = longPress });
        }

        public void StartEditItem(int index)
        {
            var item = Items[index];
            // Before the view sits in a top-level window, focus is set later through BeginInvoke,
            // once the control has its window and can take focus.
            Action focus = () => item.SetFocus();
            if (TopLevelControl != null)
                focus();
            else if (IsHandleCreated)
                BeginInvoke(focus);
            else
            {
                // The handler removes itself on its first call, so the focus is posted only once.
                EventHandler created = null;
                created = (s, e) => { HandleCreated -= created; BeginInvoke(focus); };
                HandleCreated += created;
            }
        }

        /// <summary>
        /// The unsigned ARGB value is reinterpreted as a signed int; for example, 0xFF0000FF
        /// becomes -16776961, which is opaque blue.
        /// </summary>
        void IDetailView.SetBackgroundColor(uint color) { this.BackColor = System.Drawing.Color.FromArgb((int)color); }

        /// <summary>
        /// Separator colour saved when ShowSeparators is set to false, restored when it is set back
        /// to true.
        /// </summary>
        Color m_separatorColor;
        /// <summary>
        /// Hiding saves the current colour and switches to Transparent; showing restores the saved
        /// colour only if one was stored. The getter reports false exactly when the colour is
        /// Transparent.
        /// </summary>
        public bool ShowSeparators
        {
            set
            {
                if (value && m_separatorColor != Color.Empty)
                    base.SeparatorColor = m_separatorColor;
                else if (!value)
                {
                    m_separatorColor = base.SeparatorColor;
                    base.SeparatorColor = Color.Transparent;
                }
            }
            get { return base.SeparatorColor != Color.Transparent; }
        }
        /// <summary>
        /// A link item that acts as disabled when it or its parent DetailViewEx is disabled. In
        /// that case it draws in the default way, ignores clicks and omits the link glyph, and its
        /// text area reclaims the glyph's LinkWidth + 1 pixels.
        /// </summary>
        public class ItemLinkEx : ItemLink, ISpecialDetailItem
        {
            #region ISpecialDetailItem Members
            protected bool ShowAsSegmentButtons { get; set; }
            protected override void Draw(Graphics gr, int yOffset, int parentWidth)
            {
                if (IsItemAndParentEnabled)
                    base.Draw(gr, yOffset, parentWidth);
                else
                    base.DefaultDraw(gr, yOffset, parentWidth);
            }
            protected override void Click(int yOffset, int parentWidth)
            {
                if (IsItemAndParentEnabled)
                    OnClicked(this, new ItemEventArgs(this, 0, this.Name));
            }
            protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
            {
                if (!ButtonLike && !IsItemAndParentEnabled)
                {
                    // For example, with LinkWidth 20 a 100-pixel text area grows to 121; when the
                    // link sits at the left, X also moves left by 21 to cover it.
                    textBounds.Width += LinkWidth + 1;
                    if (LinkLocation == RenvarenLinkLocation.ItemTextLeft)
                        textBounds.X -= LinkWidth + 1;
                }
                base.DrawItemTextArea(gr, ref textBounds);
            }
            /// <summary>
            /// The clickable area takes in the link space when the item is disabled or shown as
            /// segment buttons, moving left for a left-side link.
            /// </summary>
            protected override Rectangle GetActivePartBounds(int yOffset)
            {
                Rectangle r = base.GetActivePartBounds(yOffset);
                if (!IsItemAndParentEnabled || ShowAsSegmentButtons)
                {
                    r.Width += LinkWidth + 1;
                    if (LinkLocation == RenvarenLinkLocation.ItemTextLeft)
                        r.X -= LinkWidth + 1;
                }
                return r;
            }
            /// <summary>
            /// The link space counts toward the active width unless the item is ButtonLike.
            /// </summary>
            protected override int GetActiveWidth()
            {
                var width = base.GetActiveWidth();
                if (!ButtonLike)
                    width += LinkWidth + 1;
                return width;
            }
            protected override void DrawLink(Graphics gr, Rectangle rect)
            {
                if (IsItemAndParentEnabled)
                    base.DrawLink(gr, rect);
            }
            #endregion
            /// <summary>
            /// A parent that is not a DetailViewEx counts as enabled, so only the item's own
            /// Enabled decides.
            /// </summary>
            protected bool IsItemAndParentEnabled
            {
                get
                {
                    var parent = Parent as DetailViewEx;
                    return Enabled && (parent == null || parent.IsEnabled);
                }
            }

            public new bool Enabled { get { return base.Enabled; } set { base.Enabled = value; } }

            public void OverrideSetIsEnabled(bool enable)
            { }
        }
        /// <summary>
        /// Exposes the control's Name through the IView interface.
        /// </summary>
        string IView.Name => Name;
    }
}
