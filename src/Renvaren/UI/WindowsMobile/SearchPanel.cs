/*
 * Wraps a text box element as a search bar. SearchPanel is a thin control that forwards its
 * properties, methods and events to the UISearchPanel element it hosts. Typing restarts a 300 ms
 * timer, so FilterChanged fires once after input pauses; Enter, the clear button and SetText with
 * raiseChangeEvent raise it at once. A pool of hidden text-box buttons mirrors the SearchButtons
 * list by index, and widths are recalculated on every list change, button change and resize.
 * Double-clicks arrive through the hosting container, so that handler is moved whenever the parent
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Renvaren.UIElements;

using Renvaren.UIElements.Controls;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Search bar with a clear button and optional filter buttons.
	/// </summary>
	public class SearchPanel : UIElementControl
	{
		/// <summary>
		/// Initializes the control
		/// </summary>
		public SearchPanel()
            : base(new UISearchPanel())
		{
            // The filter button widths depend on the control width, so a resize has to repaint the
            // whole control.
            ResizeRedraw = true;
		}

        /// <summary>
        /// The element passed to the base constructor, cast back so the forwarding members can
        /// reach its search-specific API.
        /// </summary>
        private UISearchPanel Control { get { return (UIControl as UISearchPanel); } }

		/// <summary>
		/// The filter group associated with the control
		/// </summary>
		public FilterGroup FilterGroup
        {
            get { return Control.FilterGroup;  }
            set { Control.FilterGroup = value; }
		}
		/// <summary>
		/// This handler is used together with FilterGroup
		/// </summary>
        public event EventHandler<FilterChangedEventArgs> FilterChanged
        {
            add { Control.FilterChanged += value; }
            remove { Control.FilterChanged -= value; }
        }

        /// <summary>
        /// Sets or gets text shown as Placeholder
        /// </summary>
        public string PlaceHolderText
        {
            get { return Control.PlaceHolderText; }
            set { Control.PlaceHolderText = value; }
        }
        /// <summary>
        /// Set or get a text to the search control
        /// </summary>
        public override string Text
        {
            get { return Control.Text; }
            set { Control.Text = value; }
        }

        /// <summary>
        /// Sets a text to the search control
        /// </summary>
        /// <param name="text">The text </param>
        /// <param name="raiseChangeEvent">Generates a change event if true </param>
        public void SetText(string text, bool raiseChangeEvent)
        {
            Control.SetText(text, raiseChangeEvent);
        }

        /// <summary>
        /// Assigning a list makes the element rebuild, show and resize its filter buttons.
        /// </summary>
        public List<IListSearchButton> SearchButtons
        {
            get { return Control.SearchButtons; }
            set { Control.SearchButtons = value; }
        }

        /// <summary>
        /// Raised with the clicked entry of SearchButtons and its index.
        /// </summary>
        public event EventHandler<SearchButtonClickEventArgs> SearchButtonClick
        {
            add { Control.SearchButtonClick += value; }
            remove { Control.SearchButtonClick -= value; }
        }

		/// <summary>
		/// Reset control colors according to current style
		/// </summary>
		internal void ResetColors()
        {
            Control.ResetColors();
        }
	}

    /// <summary>
    /// Search text box with a clear button and optional filter buttons.
    /// </summary>
	public class UISearchPanel : UITextBox, IListSearchButtons
    {
        /// <summary>
        /// Side length of the clear button, scaled for the display; it is also the height of every
        /// filter button.
        /// </summary>
        readonly int ClearButtonWidth = BaseForm.ScaleCoord(30);
        /// <summary>
        /// Created lazily on the first typed change and discarded after each raised FilterChanged,
        /// so every new debounce round starts with an empty Tag.
        /// </summary>
        Timer m_textChangeTimer;

        /// <summary>
        /// The container whose MouseDoubleClick is currently hooked; it is tracked so the handler
        /// can be removed from the same object.
        /// </summary>
        UIElementControl m_ownerControl;
        /// <summary>
        /// Initializes the control
        /// Properties Border set to None, Font set to bold 11f, colors taken from the application style, Size set to 240,40
        /// </summary>
        public UISearchPanel()
        {
			// Layout is suspended while the many properties below are set, and resumed once at the
			// end.
			SuspendLayout();

			Size = new System.Drawing.Size(240, 40);
            ResetColors();
            Font = BaseForm.CreateFont2(11f, FontStyle.Bold);
			TextAlignment = Renvaren.Drawing.Alignment.MiddleCenter;

            // The placeholder reuses the bold text font rather than a separate one.
            DefaultText = "Search";
            DefaultTextFont = Font;
            // Typed text goes through the debounced path; programmatic text set through SetText is
            // muted by m_bDisabledEvents.
            TextChanged += UISearchPanel_TextChanged;
			// Focus changes switch the alignment between centered placeholder and left or right
			// aligned input, and show or hide the on-screen keyboard.
			GotFocus += delegate(object e, EventArgs a) { EnableInputControl(true); };
			LostFocus += delegate(object e, EventArgs a) { EnableInputControl(false); };
            // Enter bypasses the debounce timer and reports a ChangedSearch immediately; marking
            // it handled keeps the carriage return out of the text.
            KeyPress += delegate(object o, KeyPressEventArgs e)
            {
                if (e.KeyChar == '\r')
                {
                    OnFilterChanged(FilterChangeKind.ChangedSearch);
                    e.Handled = true;
                };
            };
            TextSelectionMode = UITextBoxSelectionMode.SelectByMouse;
            Margin = new Thickness(7, 4, 7, 4);
            BorderThickness = 0;
            // With the border colour equal to the background and a zero thickness, no visible
            // frame is drawn.
            BorderColor = this.BackColor;
            RoundedCornerRadius = 2;
            FocusedBackground.MakeNULL();

            UITextBoxButton clearButton = new UITextBoxButton();
            clearButton.Image = BaseForm.ImageProvider.GetImage("Buttons", "Delete", (int)Platform.AppStyle.SearchSelForeground);
            // AutoClear leaves the text box in charge of showing this button.
            clearButton.VisibleMode = UITextBoxButtonVisibleMode.AutoClear;
            clearButton.Size = new Size(ClearButtonWidth, ClearButtonWidth);
            // In right-to-left layouts the clear button moves to the left edge, mirroring the text
            // alignment.
            clearButton.HorizontalAlignment = Platform.IsRightToLeft ? HAlignment.Left : HAlignment.Right;
            clearButton.Click += OnButtonClick;
            clearButton.BorderThickness = 0;
            clearButton.BackColor = System.Drawing.Color.Transparent;
            clearButton.PressedBackground.BackColor = clearButton.BackColor;
            clearButton.PressedContentOffset = 0;
            // The clear button is added before the filter pool, so it comes first in Buttons.
            this.Buttons.Add(clearButton);

            // A pool of four hidden filter buttons is created up front. SearchButtons maps
            // onto them by index and adds more buttons to the pool when needed.
            m_filterButtons = new List<UITextBoxButton>();
            for (int i = 0; i < 4; i++)
            {
                UITextBoxButton b = CreateButton();
                b.Click += FilterButtonClick;
                b.Text = "Sort";
                // Inserting at index 0 reverses creation order: the last button created ends up at
                // index 0 of the pool.
                m_filterButtons.Insert(0, b);
            }

			ResumeLayout();
        }

        /// <summary>
        /// Reset control colors according to current style
        /// </summary>
        internal void ResetColors()
        {
            ForeColor = Platform.AppStyle.SearchSelForeground;
            BackColor = Platform.AppStyle.SearchBackground;
            DefaultTextColor = Platform.AppStyle.SearchForeground;
        }

        /// <summary>
        /// Every pooled button starts hidden and in Manual mode; SearchButtons switches the ones it
        /// uses to Visible. The 140 width is only a starting value that UpdateButtonWidths
        /// replaces.
        /// </summary>
        UITextBoxButton CreateButton()
        {
            UITextBoxButton b = new UITextBoxButton();
            b.Visible = false;
            b.VisibleMode = UITextBoxButtonVisibleMode.Manual;
            b.Size = new Size(140, ClearButtonWidth);
            b.HorizontalAlignment = Platform.IsRightToLeft ? HAlignment.Left : HAlignment.Right;
            b.BorderThickness = 0;
            b.BackColor = System.Drawing.Color.Transparent;
            b.PressedBackground.BackColor = b.BackColor;
            b.PressedContentOffset = 0;
            b.Font = Font;
            // The button is registered with the text box here, so callers only need to hook Click
            // and keep it in the pool.
            this.Buttons.Add(b);
            return b;
        }

        /// <summary>
        /// Unhooks the double-click handler so the container does not keep calling into a disposed
        /// element.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (m_ownerControl != null))
                m_ownerControl.MouseDoubleClick -= OnMouseDoubleClick;
            m_ownerControl = null;
            base.Dispose(disposing);
        }

        protected override void OnParentChanged(EventArgs e)
        {
            // The element can be moved to another container; the handler follows it so only the
            // current owner is hooked.
            UIElementControl newOwner = ElementContainer;
            if (m_ownerControl != newOwner)
            {
                if (m_ownerControl != null)
                    m_ownerControl.MouseDoubleClick -= OnMouseDoubleClick;
                m_ownerControl = newOwner;
                if (m_ownerControl != null)
                    m_ownerControl.MouseDoubleClick += OnMouseDoubleClick;
            }
            base.OnParentChanged(e);
        }

        protected internal override void OnMouseMove(UIMouseEventArgs e)
        {
            // Shows a text cursor while the pointer is over the search field.
            Cursor.Current = Cursors.IBeam;
            base.OnMouseMove(e);
        }

        protected internal override void OnMouseUp(UIMouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A right-click opens a context menu with Cut, Copy, Paste and Delete; Paste is
            // enabled by clipboard text, the others only by a selection.
            if (e.Button == MouseButtons.Right)
            {
                bool hasSelection = !string.IsNullOrEmpty(SelectedText);

                ContextMenu cm = new ContextMenu();

                MenuItem cutItem = cm.MenuItems.Add(Platform.GetLocalizedString("Cmd.Cut"));
                cutItem.Click += delegate(object a, EventArgs b) { this.Cut(); };
                cutItem.Enabled = hasSelection;

                MenuItem copyItem = cm.MenuItems.Add(Platform.GetLocalizedString("Cmd.Copy"));
                copyItem.Click += delegate(object a, EventArgs b) { this.Copy(); };
                copyItem.Enabled = hasSelection;

                MenuItem pasteItem = cm.MenuItems.Add(Platform.GetLocalizedString("Cmd.Paste"));
                pasteItem.Click += delegate(object a, EventArgs b) { this.Paste(); };
                pasteItem.Enabled = Clipboard.ContainsText();

                MenuItem deleteItem = cm.MenuItems.Add(Platform.GetLocalizedString("Cmd.Delete"));
                // Delete replaces the selection with an empty string.
                deleteItem.Click += delegate(object a, EventArgs b) { this.SelectedText = string.Empty; };
                deleteItem.Enabled = hasSelection;

                // The event location is relative to this element; adding ActualLocation turns it
                // into container coordinates, because the menu is shown on the owner control.
                Point pt = e.Location;
                pt.Offset(this.ActualLocation);
                cm.Show(m_ownerControl, pt);
            }
        }

        /// <summary>
        /// Receives container double-clicks; a left double-click selects all text only when it
        /// lands inside this element's content area.
        /// </summary>
        void OnMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Point pt = ContentFromContainer(new Point(e.X, e.Y));
                if (ContentRectangle.Contains(pt))
                    this.SelectAll();
            }
        }

        #region SetText
        /// <summary>
        /// Sets a text to the search control
        /// </summary>
        /// <param name="text">The text </param>
        /// <param name="raiseChangeEvent">Generates a change event if true </param>
        public void SetText(string text, bool raiseChangeEvent)
        {
            // Muting events stops the TextChanged raised by the assignment below from starting the
            // debounce timer.
            m_bDisabledEvents = true;
            // A null argument is stored as an empty string; the Text setter also stops any pending
            // timer.
            Text = text ?? string.Empty;
            // Moving focus to the parent fires LostFocus, which hides the keyboard and lets the
            // alignment return to centered when the text is empty.
            if (this.Focused && Parent != null)
                Parent.Focus();
            // Places the caret after the last character of the new text.
            if (!string.IsNullOrEmpty(text))
                SelectionStart = text.Length;
            m_bDisabledEvents = false;
            // When requested, the change is reported at once as ChangedList rather than
            // ChangedText.
            if (raiseChangeEvent)
                OnSearchTextChanged(true, FilterChangeKind.ChangedList);
            // Runs last because focus may have changed above.
            UpdateTextAlignment();
        }

        /// <summary>
        /// Input is aligned left, or right in right-to-left layouts, while focused or holding text;
        /// an empty unfocused box centers its placeholder.
        /// </summary>
        private void UpdateTextAlignment()
        {
            this.TextAlignment = (Focused || !string.IsNullOrEmpty(base.Text)) ?
                (Platform.IsRightToLeft ? Renvaren.Drawing.Alignment.MiddleRight : Renvaren.Drawing.Alignment.MiddleLeft) : Renvaren.Drawing.Alignment.MiddleCenter;
        }
        #endregion
		/// <summary>
		/// Updates the text alignment and shows or hides the input keyboard
		/// </summary>
		private void EnableInputControl(bool bEnable)
		{
            UpdateTextAlignment();
            // The form is looked up from the current container; without one, only the alignment
            // changes.
            BaseForm f = BaseForm.GetForm(ElementContainer);
            if (f != null)
            {
                // The text keyboard layout is chosen before the keyboard is shown; hiding leaves
                // the layout as it is.
                if (bEnable)
                    f.KeyboardLayout = BaseForm.KeyboardLayoutType.Text;
                f.SetKeyboardVisible(bEnable);
            }
		}

        /// <summary>
        /// Stops and drops the debounce timer, which also discards the change kinds accumulated in
        /// its Tag.
        /// </summary>
        void ResetTextChangeTimer()
        {
            if (m_textChangeTimer != null)
            {
                m_textChangeTimer.Stop();
                m_textChangeTimer = null;
            }
        }

        #region FilterChanged
		/// <summary>
		/// The filter group associated with the control
		/// </summary>
		public FilterGroup FilterGroup { get; set; }

		/// <summary>
		/// Sets or gets text shown as Placeholder
		/// </summary>
		public string PlaceHolderText
		{
            get { return DefaultText; }
            set { DefaultText = value; }
		}

		/// <summary>
		/// Set or get a text to the search control
		/// </summary>
		public override string Text
		{
			get
			{
                return base.Text;
			}
			set
			{
                // Setting text from code cancels a pending debounced notification from earlier
                // typing.
                ResetTextChangeTimer();
				base.Text = value;
			}
		}
		/// <summary>
		/// This handler is used together with FilterGroup
		/// </summary>
		public event EventHandler<FilterChangedEventArgs> FilterChanged;
        /// <summary>
        /// The timer is cleared only when there are subscribers, and nothing is raised while the
        /// element is hidden.
        /// </summary>
        void OnFilterChanged(FilterChangeKind kind)
        {
            if (FilterChanged != null)
            {
                ResetTextChangeTimer();
                if (this.Visible)
                    FilterChanged(this, new FilterChangedEventArgs(kind));
            }
        }

        /// <summary>
        /// Repaints on every change; when events are muted nothing else happens. Immediate changes
        /// go straight to OnFilterChanged, others restart the timer.
        /// </summary>
        void OnSearchTextChanged(bool immediate, FilterChangeKind changeKind)
        {
            Invalidate();
            if (m_bDisabledEvents)
                return;
            if (immediate)
                OnFilterChanged(changeKind);
            else
            {
                if (m_textChangeTimer == null)
                {
                    m_textChangeTimer = new Timer();
                    m_textChangeTimer.Interval = 300;
                    m_textChangeTimer.Tick += TextChangeTimer_Tick;
                }

                // The Tag holds the bitwise OR of every kind queued since this timer was created.
                int timerVlue = m_textChangeTimer.Tag as int? ?? 0;
                m_textChangeTimer.Tag = timerVlue | (int)changeKind;	// let others know what change has been made since last tick

                // Stop followed by Start restarts the 300 ms interval, so typing a, b and c 100 ms
                // apart yields one notification about 300 ms after c.
                m_textChangeTimer.Stop();
                m_textChangeTimer.Start();
            }
        }

        void TextChangeTimer_Tick(object sender, EventArgs e)
        {
            // A timer with no Tag reports kind 0.
            FilterChangeKind chkind = (FilterChangeKind)((sender as Timer).Tag as int?).GetValueOrDefault();
            OnFilterChanged(chkind);
        }

		void UISearchPanel_TextChanged(object sender, EventArgs e)
		{
            OnSearchTextChanged(false, FilterChangeKind.ChangedText);
		}
        #endregion
        #region SearchButtons

        /// <summary>
        /// Setting the list unhooks the old entries, grows the pool to at least one button per
        /// entry, and binds entry i to pool button i.
        /// </summary>
        public List<IListSearchButton> SearchButtons
        {
            get { return m_searchButtons; }
            set
            {
                if (m_searchButtons != null)
                {
                    foreach (IListSearchButton button in m_searchButtons)
                        button.Changed -= button_Changed;
                    // Switching every pooled button back to Manual undoes the Visible mode that
                    // the previous list set.
                    m_filterButtons.ForEach(delegate(UITextBoxButton b) { b.VisibleMode = UITextBoxButtonVisibleMode.Manual; });
                }
                m_searchButtons = value;

                if (m_searchButtons != null)
                {
                    // New buttons are inserted at index 0, shifting the existing ones up, and the
                    // bindings below are redone for every index afterwards.
                    while (m_filterButtons.Count < m_searchButtons.Count)
                    {
                        UITextBoxButton extra = CreateButton();
                        extra.Click += FilterButtonClick;
                        m_filterButtons.Insert(0, extra);
                    }
                    for (int i = 0; i < m_searchButtons.Count; i++)
                    {
                        IListSearchButton btn = m_searchButtons[i];
                        btn.Changed += button_Changed;
                        // The pool has been grown above to hold one button per search button.
                        m_filterButtons[i].VisibleMode = UITextBoxButtonVisibleMode.Visible;
                        UpdateButton(i, btn);
                    }
                }
                // Runs even when the list is set to null, in which case it returns at once.
                UpdateButtonWidths();
            }
        }

        /// <summary>
        /// Refreshes the one pool button bound to the entry that raised Changed, then rebalances
        /// all widths because its content may have changed size.
        /// </summary>
        void button_Changed(object sender, EventArgs e)
        {
            IListSearchButton b = (IListSearchButton)sender;
            int i = m_searchButtons.IndexOf(b);
            UpdateButton(i, b);
            UpdateButtonWidths();
        }

        /// <summary>
        /// Copies label and colour to the pool button and loads the entry's image tinted with that
        /// colour, or clears the image when the entry has none.
        /// </summary>
        void UpdateButton(int index, IListSearchButton button)
        {
            UITextBoxButton b = m_filterButtons[index];
            b.Text = button.Label;
            AppColor<System.Drawing.Color> color = button.GetColor<System.Drawing.Color>();
            b.ForeColor = color;
            if (!string.IsNullOrEmpty(button.Image))
                b.Image = BaseForm.ImageProvider.GetImage(button.Image, (int)color);
            else
                b.Image = null;
        }
        /// <summary>
        /// Recalcs button's width based on button's content and the available width
        /// </summary>
        private void UpdateButtonWidths()
        {
            if (m_searchButtons == null)
                return;

            int availableWidth = this.Width;

            int manualWidthButtons = m_searchButtons.Count(s => !s.AutoWidth);
            // One extra share is kept back for the text. Example: width 300 and 2 buttons give 300
            // / 3 = 100 per share.
            int equalWidth = availableWidth / (m_searchButtons.Count + 1);

            using (UIGraphics g = CreateGraphicsEx())
            {
                for (int i = 0; i < m_searchButtons.Count; i++)
                {
                    UITextBoxButton b = m_filterButtons[i];
                    if (m_searchButtons[i].AutoWidth)
                    {
                        // Ten pixels of padding plus the image width and the measured text width,
                        // rounded up. Example: 10 + 16 + 40 = 66, below the 100 cap, leaving 234.
                        int buttonWidth = 10;
                        if (b.Image != null)
                            buttonWidth += b.Image.Width;

                        if (!string.IsNullOrEmpty(b.Text))
                        {
                            SizeF size = g.Graphics.MeasureString(b.Text, b.Font);
                            buttonWidth += (int)Math.Ceiling(size.Width);
                        }
                        if (buttonWidth > equalWidth)
                            buttonWidth = equalWidth;
                        b.Width = buttonWidth;
                        availableWidth -= buttonWidth;
                    }
                }
            }

            // second pass - set widths to manual width buttons
            if (manualWidthButtons > 0)
            {
                // The extra 1 again keeps a share for the text. Continuing the example, 234 / 2 =
                // 117 for the single manual-width button.
                int manualWidth = availableWidth / (manualWidthButtons + 1);
                for (int i = 0; i < m_searchButtons.Count; i++)
                {
                    UITextBoxButton b = m_filterButtons[i];
                    if (!m_searchButtons[i].AutoWidth)
                        b.Width = manualWidth;
                }
            }
        }
        #endregion
        protected override void OnResize(Size newCtrlSize)
        {
            base.OnResize(newCtrlSize);
            // The widths depend on this.Width, so they are recalculated after every resize.
            UpdateButtonWidths();
        }

		/// <summary>
		/// Handles the clear button: nonempty text is cleared and the change is reported
		/// immediately as ChangedList.
		/// </summary>
		private void OnButtonClick(object sender, UIMouseEventArgs e)
		{
			if (!string.IsNullOrEmpty(Text))
				SetText(string.Empty, true);
		}

        /// <summary>
        /// Entries supplied by the caller; index i is bound to m_filterButtons[i].
        /// </summary>
        private List<IListSearchButton> m_searchButtons;
        /// <summary>
        /// Pool of text-box buttons; it only grows, and entries past the current list length are
        /// unused.
        /// </summary>
        private List<UITextBoxButton> m_filterButtons;

		/// <summary>
		/// Set by SetText while it assigns text, so that change is not debounced.
		/// </summary>
		private bool m_bDisabledEvents;
        #region Events
        #region SearchButtonClick
        public event EventHandler<SearchButtonClickEventArgs> SearchButtonClick;

        /// <summary>
        /// Finds the clicked button's index in the pool and reports the search entry at the same
        /// index.
        /// </summary>
        void FilterButtonClick(object sender, UIMouseEventArgs e)
        {
            EventHandler<SearchButtonClickEventArgs> handler = SearchButtonClick;
            if (handler != null)
            {
                int index = m_filterButtons.IndexOf(sender as UITextBoxButton);
                SearchButtonClickEventArgs args = new SearchButtonClickEventArgs() { Button = m_searchButtons[index], Index = index };
                handler(this, args);
            }
        }
        #endregion
        #endregion
    }
}
