/*
 * Provides three editors for a detail view: a text box, a numeric field and a check box. Each one
 * subclasses a base item type and implements the detail-item interfaces, mostly by forwarding to
 * inherited members. The text box can draw an image button at the right of its text area. The
 * position recorded while painting is used by its mouse handlers to send button presses to the
 * parent DetailViewEx instead of the editor. It also rewrites line breaks between the bound value
 * and the editor, filters keys for numeric keyboards, and can hold change notifications back until
 * focus is lost. The numeric item clamps assigned values to its range. The check box paints either
 * a toggle switch or two segment buttons, chosen from its style and texts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using Renvaren.Controls;
using Renvaren.Controls.DetailView;
using Renvaren.Controls.CommonControls;
using Renvaren.Controls.OutlookControls;
using System.Runtime.Serialization;
using Renvaren.Controls.DetailView.DetailViewInternal;

namespace Renvaren.UI.WindowsMobile
{
	#region Textbox
	/// <summary>
	/// Text editor item. DrawItemTextArea and the mouse handlers share _ButtonPos and
	/// _MouseDownOnButton, so hit-testing uses the geometry of the last paint.
	/// </summary>
	internal class DetailItemTextBox : ItemTextBox, IDetailItemTextBox, IDetailItem, ISpecialDetailItem, IDetailItemBindingTrigger, IDetailItem2
	{
		/// <summary>
		/// Left edge of the image button drawn in the last paint. With no image drawn, it is the
		/// right edge of the text area.
		/// </summary>
		private int _ButtonPos;
		/// <summary>
		/// Set by MouseDown and read by MouseUp and OnClick, so that a press which started on the
		/// button is never handled as an editor click. It is cleared only when a button click
		/// fires.
		/// </summary>
		private bool _MouseDownOnButton;

        public DetailItemTextBox()
            :base()
        {
            // With OnChange, every change goes straight to base.OnChanged. Only OnLostFocus makes
            // OnChanged defer.
            this.BindingTrigger = BindingTrigger.OnChange;
        }

		#region IDetailItem Members

        public void EnsureVisible()
        {
            // Scroll until the whole textbox is visible
            // (includes its label if not of Style=None,
            // includes line label if Style=Label3D).
            Parent.SelectedItem = this;
            Parent.EnsureVisible(this);
        }

        /// <summary>
        /// Setting the label through the interface also calls Layout, so the item geometry is
        /// recomputed for the new text.
        /// </summary>
        string IDetailItem.Label
		{
			get { return this.Label; }
			set
			{
				this.Label = value;
				this.Layout();
			}
		}

		public bool IsVisible
		{
			get { return this.Visible; }
			set { this.SetVisible(value); }
		}

        public bool Validate
        {
            get { return this.GetValidate(); }
            set { this.SetValidate(value); }
        }

        private bool m_isEnabled = true;
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                m_isEnabled = value;
                // UpdateEnabled runs on every assignment, even when the value is unchanged.
                this.UpdateEnabled();
            }
        }

		public bool IsNullable { get; set; }


		private int m_numberOfLines = 1;
		/// <summary>
		/// Values below 1 become 1, and assigning the current count does nothing. A real change
		/// switches multiline mode, scroll bars and word wrap together. It turns off auto height,
		/// forces a centered label and Line3D style, and asks a DetailViewEx parent to re-layout.
		/// For example, 5 gives a multiline box with a vertical scroll bar, while 0 is treated as
		/// 1.
		/// </summary>
		public int NumberOfLines
		{
			get { return m_numberOfLines; }

			set
			{
				if (value < 1)
					value = 1;

				if (value != m_numberOfLines)
				{
					m_numberOfLines = value;
					MultiLine = value > 1;
					ScrollBars = value > 1 ? ScrollBars.Vertical : ScrollBars.None;
					WordWrap = value > 1;
                    AutoHeight = false;
					UpdateLineAlign();
					LabelAlignment = HorizontalAlignment.Center;
					Style = RenvarenItemStyle.Line3D;

					DetailViewEx viewEx = Parent as DetailViewEx;
					if (viewEx != null)
						viewEx.LayoutMultiLineItems();
				}

			}
		}

		/// <summary>
		/// Text is top-aligned when the style is Line3D or there is more than one line; otherwise
		/// it is centered.
		/// </summary>
		void UpdateLineAlign()
		{
			LineAlign = (Style == RenvarenItemStyle.Line3D || m_numberOfLines > 1) ? VerticalAlignment.Top : VerticalAlignment.Center;
		}

        /// <summary>
        /// A password char of '\x0' means no masking, so true masks with a bullet and false
        /// restores plain text.
        /// </summary>
        public bool IsPassword
        {
            get
            {
                return PasswordChar != '\x0';
            }
            set
            {
                PasswordChar = value ? '●' : '\x0';
            }
        }

        private ItemTextBoxKind m_kind = ItemTextBoxKind.None;
		/// <summary>
		/// None clears the image. Any other kind uses its enum name as the image name. Keyboard
		/// always shows the button, while other kinds use Autoamtic, which DrawItemTextArea shows
		/// only when there is text.
		/// </summary>
		public ItemTextBoxKind Kind
		{
			get { return m_kind; }
			set
			{
                if (m_kind != value)
                {
                    m_kind = value;

                    if (m_kind == ItemTextBoxKind.None)
                    {
                        ImageName = null;
                    }
                    else
                    {
                        ImageName = m_kind.ToString();
                        ImageButtonMode = (m_kind == ItemTextBoxKind.Keyboard) ? ItemButtonMode.Always : ItemButtonMode.Autoamtic;
                    }
                }
            }
		}

        private string m_imageName;
		public string ImageName
		{
			get { return m_imageName; }
			set
			{
                // Only a real change repaints. The parent is invalidated because the parent paints
                // its items.
                if (m_imageName != value)
                {
                    m_imageName = value;
                    InvalidateItem();
                }
            }
		}

        private ItemButtonMode m_imageButtonMode = ItemButtonMode.Autoamtic;
        public ItemButtonMode ImageButtonMode
        {
            get { return m_imageButtonMode; }
            set
            {
                if (m_imageButtonMode != value)
                {
                    m_imageButtonMode = value;
                    InvalidateItem();
                }
            }
        }

		/// <summary>
		/// Separate from Kind. The Number value turns on the digit filter that OnGotFocus attaches.
		/// </summary>
		public ItemTextBoxKind KeyboardType { get; set; }

		/// <summary>
		/// Does nothing while the item has no parent.
		/// </summary>
		void InvalidateItem()
		{
			if (Parent != null)
				Parent.Invalidate();
		}

        protected override void DrawItemLabelArea(System.Drawing.Graphics gr, System.Drawing.Rectangle labelBounds)
        {
            // DrawAsteriskLabel takes the bounds by ref, so the base label drawing gets whatever
            // area it leaves.
            this.DrawAsteriskLabel(gr, ref labelBounds);
            base.DrawItemLabelArea(gr, labelBounds);
        }

        protected override void DrawItemTextArea(System.Drawing.Graphics gr, ref System.Drawing.Rectangle textBounds)
        {
            // Starts at the text area's right edge and moves left by the image width if an image
            // is drawn.
            _ButtonPos = textBounds.Right;

            if (!string.IsNullOrEmpty(ImageName))
            {
                bool hasText = !string.IsNullOrEmpty(Text);

                // Always shows the button unconditionally, WhenEmpty shows it only with empty
                // text, and Autoamtic shows it only with non-empty text.
                if (ImageButtonMode == ItemButtonMode.Always ||
                    (ImageButtonMode == ItemButtonMode.WhenEmpty && !hasText) ||
                    (ImageButtonMode == ItemButtonMode.Autoamtic && hasText))
                {
                    // This reads m_style, so ItemStyle must be assigned before an item with an
                    // image name is painted.
                    var image = BaseForm.ImageProvider.GetImage("DetailView", ImageName, (int)m_style.ButtonColor);
                    if (image != null)
                    {
                        // The image is vertically centered with margin m, and the text area gives
                        // up the image width plus min(width, margin) plus 2. For example, a 20x20
                        // image in a 30-high area gives m = 5 and d = 27. The button is drawn 20
                        // px left of the right edge, and the caller's textBounds, passed by ref,
                        // shrinks by 27.
                        int w = image.Size.Width;
                        int m = (textBounds.Height - image.Size.Height) / 2;
                        int d = w + Math.Min(w, m) + 2;

                        _ButtonPos -= w;
                        gr.DrawImage(image, _ButtonPos, textBounds.Top + m);
                        textBounds.Width -= d;
                    }
                }
            }

            // The insets below apply to a copy, so the placeholder is drawn in textBounds as
            // narrowed by the button but without these text offsets.
            var itemTextBounds = textBounds;
            if (MultiLine)
            {
                // Multiline text moves 5 px right and loses 16 px of width when a vertical scroll
                // bar is shown, or 12 px otherwise. A single line only moves 1 px right.
                itemTextBounds.X += 5;
                if ((this.ScrollBars & ScrollBars.Vertical) != 0)
                    itemTextBounds.Width -= 16;
                else
                    itemTextBounds.Width -= 12;
            }
            else
            {
                const int smallBoundsAdjust = 1;
                itemTextBounds.X += smallBoundsAdjust;
            }

            // text in DetailItemTextBox doesn't look vertically centered so adjust it
            if (LineAlign == VerticalAlignment.Center)
                itemTextBounds.Y -= 3;

            // Changes the base makes to itemTextBounds are not carried back to textBounds.
            base.DrawItemTextArea(gr, ref itemTextBounds);

            //
            //if text is empty, then we would like to show placeholder
            //
            if (String.IsNullOrEmpty(Text) && !String.IsNullOrEmpty(m_placeholderText))
            {
                using (var placeHolderFont = new Font(TextFont, FontStyle.Italic))
                {
                    using (var placeHolderBrush = new SolidBrush(Color.Gray))
                    {
                        DrawAlignmentString(gr, m_placeholderText, placeHolderFont, placeHolderBrush, textBounds, TextAlign, LineAlign);
                    }
                }
            }
        }

        /// <summary>
        /// Set only by OverrideSetIsEnabled. It forces the disabled text color here and read-only
        /// mode on the hosted text box in the Control getter.
        /// </summary>
        bool m_isReadOnly;
        protected override Color GetTextForeColor()
        {
            if (m_isReadOnly)
                return DisabledTextForeColor;

            return base.GetTextForeColor();
        }

        protected override void MouseDown(int yOffset, int parentWidth, MouseEventArgs e)
        {
            // Presses at or right of _ButtonPos are kept from the base handler, so the editor does
            // not start editing.
            _MouseDownOnButton = (e.X >= _ButtonPos);

            if (!_MouseDownOnButton)
                base.MouseDown(yOffset, parentWidth, e);
        }

        protected override void MouseUp(int yOffset, int parentWidth, MouseEventArgs e)
        {
            // The button click fires only when both press and release are on the button. The
            // right-button flag is passed to the view. Any other release goes to the base handler,
            // and _MouseDownOnButton stays as it was.
            if (_MouseDownOnButton && (e.X >= _ButtonPos))
            {
                _MouseDownOnButton = false;
                DetailViewEx view = this.Parent as DetailViewEx;
                if (view != null)
                    view.OnTextButtonClick(this, e.Button == System.Windows.Forms.MouseButtons.Right);
            }
            else
            {
                base.MouseUp(yOffset, parentWidth, e);
            }
        }

        public bool HandlingClick { get; set; }

        /// <summary>
        /// Does nothing for a press that began on the button. HandlingClick is true only while
        /// base.OnClick runs, so code it reaches can tell it is inside this click.
        /// </summary>
        protected override void OnClick(int yOffset, int parentWidth, bool useClickVisualize)
        {
            if (!_MouseDownOnButton)
            {
                // Move cursor to start to prevent automatic scrolling to end
                SelectionStart = 0;

                HandlingClick = true;
                base.OnClick(yOffset, parentWidth, useClickVisualize);
                HandlingClick = false;

                // Place cursor to the right place
                if (Control != null)
                {
                    // Cursor.Position is in screen coordinates, and each control maps it to its
                    // own client coordinates. If the pointer is outside the hosted control, the
                    // caret goes to the end of the text.
                    Point pt = Cursor.Position;

                    DVTextBox dvb = (DVTextBox)Control;
                    TextBoxEx tb = dvb.TextBox;

                    int charIndex = tb.TextLength;
                    if (dvb.ClientRectangle.Contains(dvb.PointToClient(pt)))
                    {
                        pt = tb.PointToClient(pt);
                        charIndex = tb.GetCharIndexFromPosition(pt);

                        // GetCharIndexFromPosition returns the nearest character, so a tap past
                        // the last glyph would land before it. For example, with "abc", index 2
                        // whose glyph starts at X = 20, and a tap at X = 30: since 30 > 25 the
                        // index becomes 3 and the caret goes after "c".
                        if (charIndex == tb.TextLength - 1)
                        {
                            var glyphPos = tb.GetPositionFromCharIndex(charIndex);
                            if (glyphPos.X + 5 < pt.X)
                                charIndex++;
                        }
                    }

                    tb.SelectionStart = 0;
                    tb.SelectionStart = charIndex;
                }
            }
        }

		/// <summary>
		/// A single line uses DetailItem.MinHeight. Multiline uses ceil(font height × lines) + 2,
		/// plus the label height under Line3D, but never less than MinHeight. For example, a 13.3
		/// px font with 5 lines gives 67 + 2 = 69 before the label height is added.
		/// </summary>
		public int MinimumHeight
		{
			get
			{
				int lineHeight = 0;
				if (m_numberOfLines > 1)
				{
					lineHeight = (int)Math.Ceiling(TextFont.GetHeight() * m_numberOfLines) + 2;
					if (Style == RenvarenItemStyle.Line3D)
						lineHeight += LabelHeight;
				}

				return Math.Max(DetailItem.MinHeight, lineHeight);
			}
		}

		protected override int GetMinimumHeight()
		{
			return MinimumHeight;
		}
		#endregion
		#region IDetailItem2 Members

        /// <summary>
        /// Index 0 is "\n" and index 1 is "\r\n". ConvertLineBreaks reads the entry at 1 -
        /// breakType as its target.
        /// </summary>
        static string[] LineBreaks = { "\n", "\r\n" };
		/// <summary>
		/// The getter passes breakType 1, whose target "\n" skips the replacement, so the stored
		/// value is returned unchanged. The setter passes 0, which rewrites every break as "\r\n".
		/// </summary>
		object IDetailItem.Value
		{
			get
			{
				// return value in the selected storage kind
				return ConvertLineBreaks(Value, 1);
			}
			set
			{
				// save in Environment.NewLine convention
				Value = ConvertLineBreaks(value, 0);
			}
		}

		/// <summary>
		/// The value is cast to string, so any non-string, non-null value throws
		/// InvalidCastException. Null and empty strings are returned as they are. For example,
		/// "a\rb\r\nc" with breakType 0 becomes "a\nb\nc" and then "a\r\nb\r\nc".
		/// </summary>
		private static object ConvertLineBreaks(object value, int breakType)
		{
			string str = (string)value;
			if (!string.IsNullOrEmpty(str))
			{
				// must convert all line break types first
				if (str.IndexOf("\r\n") >= 0)
					str = str.Replace("\r\n", "\n");

				// Lone CRs are handled after CRLF has been collapsed; otherwise each CRLF would
				// become two breaks.
				if (str.IndexOf("\r") >= 0)
					str = str.Replace("\r", "\n");

				string otherBreak = LineBreaks[1 - breakType];

				// When the target is "\n", value is not reassigned, so the normalized string is
				// dropped and the original object is returned.
				if (str.IndexOf("\n") >= 0 && otherBreak != "\n")
					value = str.Replace("\n", otherBreak);
			}

			return value;
		}
		#endregion

        #region IDetailItemTextBox Members

        int IDetailItemTextBox.MaxLength
        {
            get { return MaxLength; }
            set { MaxLength = value; }
        }
        #endregion

        #region IDetailItem Members

        private string m_placeholderText;
        /// <summary>
        /// gets/sets the text shown when the item is empty
        /// </summary>
        public string PlaceholderText
        {
            get
            {
                return m_placeholderText;
            }
            set
            {
                // OnPropertyChanged is raised on every assignment, even when the text is
                // unchanged.
                m_placeholderText = value;
                this.OnPropertyChanged();
            }
        }

		/// <summary>
		/// Stays null until ItemStyle is assigned.
		/// </summary>
		DetailViewItemStyle<Color> m_style;
        public IDetailViewItemStyle ItemStyle
        {
            get { return m_style; }
            set { InternalSetStyle(value.ToPlatformStyle()); }
        }

        /// <summary>
        /// A multiline style means 5 lines, and anything else means 1. ApplyStyle runs after
        /// NumberOfLines, so what it applies lands on top of the Line3D style and alignment that
        /// NumberOfLines set. UpdateLineAlign then recomputes the line alignment from the final
        /// Style.
        /// </summary>
        void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
			m_style = style;

            NumberOfLines = m_style.IsMultiLine ? 5 : 1;
            this.ApplyStyle(m_style);
            UpdateLineAlign();
        }
        #endregion

        #region IDetailItemBindingTrigger

        /// <summary>
        /// Every access pushes the read-only flag, the text color and the back color onto the
        /// hosted TextBoxEx, so the focus handlers reapply them each time they read Control. A
        /// partly transparent back color is made opaque, so ARGB(128,255,0,0) becomes
        /// ARGB(255,255,0,0), while Color.Transparent passes through unchanged.
        /// </summary>
        public override Control Control
        {
            get
            {
                var ctrl = base.Control;
                if(ctrl is DVTextBox)
                {
                    var tb = ((DVTextBox)ctrl).TextBox;
                    tb.ReadOnly = m_isReadOnly;
                    tb.ForeColor = GetTextForeColor();
                    var bc = base.TextBackColor;
                    if (bc != Color.Transparent && bc.A != byte.MaxValue)
                        bc = Color.FromArgb(byte.MaxValue, bc.R,bc.G,bc.B);
                    tb.BackColor = bc;
                }
                return ctrl;
            }
        }

        public BindingTrigger BindingTrigger { get; set; }

        /// <summary>
        /// Changes only the read-only flag, not IsEnabled. It takes effect the next time Control is
        /// read or the text is painted.
        /// </summary>
        public void OverrideSetIsEnabled(bool enable)
        {
            m_isReadOnly = !enable;
        }

        /// <summary>
        /// Records a change held back while focused under the OnLostFocus trigger, so OnLostFocus
        /// can report it once.
        /// </summary>
        bool m_changedWhileFocused;
        bool m_focused;

        /// <summary>
        /// The flags are reset before the base handler runs. The key filter is attached only when
        /// KeyboardType is Number.
        /// </summary>
        public override void OnGotFocus(object sender, ItemEventArgs e)
        {
            m_changedWhileFocused = false;
            m_focused = true;
            base.OnGotFocus(sender, e);

            if (Control != null && KeyboardType == ItemTextBoxKind.Number)
                Control.KeyPress += new KeyPressEventHandler(Control_KeyPress);
        }

        public override void OnLostFocus(object sender, ItemEventArgs e)
        {
            // Removing with a new delegate works because delegates compare equal by target and
            // method.
            if (Control != null && KeyboardType == ItemTextBoxKind.Number)
                Control.KeyPress -= new KeyPressEventHandler(Control_KeyPress);

            m_focused = false;

            base.OnLostFocus(sender, e);

            // m_focused is already false at this point, so this OnChanged call passes straight to
            // the base instead of being deferred again. It runs after base.OnLostFocus.
            if (m_changedWhileFocused)
                this.OnChanged(sender, e);
            m_changedWhileFocused = false;
        }
		
        void Control_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (m_focused)
            {
                //HACK - we need to filter-out all non-digits except backspace.
                if (KeyboardType == ItemTextBoxKind.Number)
                {
                    // Only '0' to '9' (0x30–0x39) and backspace (8) get through. Any other key,
                    // including a minus sign or a decimal point, is marked handled and dropped.
                    if (!(e.KeyChar >= 0x30 && e.KeyChar <= 0x39) && e.KeyChar != 8)
                        e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Under the OnLostFocus trigger, changes made while focused are only recorded here and are
        /// reported once from OnLostFocus. Every other change goes straight to the base.
        /// </summary>
        public override void OnChanged(object sender, ItemEventArgs e)
        {
            if (m_focused && BindingTrigger == BindingTrigger.OnLostFocus)
            {
                m_changedWhileFocused = true;
            }
            else
                base.OnChanged(sender, e);
        }

        #endregion

        #region IDetailItem Members


        /// <summary>
        /// The explicit IDetailItem members below simply forward to the inherited members.
        /// </summary>
        string IDetailItem.Name
        {
            get
            {
                return this.Name;
            }
            set
            {
                this.Name = value;
            }
        }

        string IDetailItem.DataMember
        {
            get
            {
                return base.DataMember;
            }
            set
            {
                base.DataMember = value;
            }
        }

        string IDetailItem.ErrorMessage
        {
            get
            {
                return base.ErrorMessage;
            }
            set
            {
                base.ErrorMessage = value;
            }
        }
        string IDetailItem.SupportingText
        {
            get
            {
                return base.SupportingText;
            }
            set
            {
                base.SupportingText = value;
            }
        }
        #endregion


    }
	#endregion
    #region NumericUpDown
    /// <summary>
    /// Numeric editor item. New instances have 2 decimals, no arrows, a range of 0 to
    /// 1,000,000,000, and empty text for no value.
    /// </summary>
    internal class DetailItemNumeric : ItemNumeric, IDetailItemNumeric
    {
        public DetailItemNumeric()
            : base()
        {
            // This goes through the DecimalPlaces defined below, which also sets DisplayFormat,
            // but only when 2 differs from base.DecimalPlaces.
            this.DecimalPlaces = 2;
            this.ShowArrows = false;
            this.Minimum = 0;
            this.Maximum = 1000000000;

            this.NoneText = string.Empty;
        }
        #region IDetailItem Members

        string IDetailItem.Label
        {
            get { return this.Label; }
            set
            {
                this.Label = value;
                this.Layout();
            }
        }

        public void EnsureVisible()
        {
            // Scroll until the whole textbox is visible
            // (includes its label if not of Style=None,
            // includes line label if Style=Label3D).
            Parent.SelectedItem = this;
            Parent.EnsureVisible(this);
        }

        public bool IsVisible
        {
            get { return this.Visible; }
            set { this.SetVisible(value); }
        }

        public bool Validate
        {
            get { return this.GetValidate(); }
            set { this.SetValidate(value); }
        }

        private bool m_isEnabled = true;
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                m_isEnabled = value;
                this.UpdateEnabled();
            }
        }

        /// <summary>
        /// Nullability maps to the base AllowNoneValue, and NullText maps to NoneText.
        /// </summary>
        public bool IsNullable
        {
            get { return this.AllowNoneValue; }
            set { this.AllowNoneValue = value; }
        }

        public string NullText
        {
            get { return this.NoneText; }
            set { this.NoneText = value; }
        }

        public bool UpDownVisible
        {
            get { return this.ShowArrows; }
            set { this.ShowArrows = value; }
        }

        /// <summary>
        /// Negative values become 0. A change also rebuilds the display format, so 2 gives "{0:N2}"
        /// (the doubled braces are literal braces).
        /// </summary>
        public int DecimalPlaces
        {
            get { return base.DecimalPlaces; }
            set
            {
                if (value < 0)
                    value = 0;

                if (base.DecimalPlaces != value)
                {
                    base.DecimalPlaces = value;
                    base.DisplayFormat = String.Format("{{0:N{0}}}", value);
                }
            }
        }

        /// <summary>
        /// A non-null value that Convert.ToDecimal accepts is clamped to [Minimum, Maximum], so
        /// with the defaults -5 is stored as 0 and 2e9 as 1,000,000,000. A clamped value is stored
        /// as a decimal limit. Values that fail conversion pass to the base unchanged, as does
        /// null.
        /// </summary>
        public object Value
        {
            get { return base.Value; }
            set
            {
                object args = value;

                if (args != null)
                {
                    try
                    {
                        decimal val = Convert.ToDecimal(args);

                        if (val < base.Minimum)
                            args = base.Minimum;

                        else if (val > base.Maximum)
                            args = base.Maximum;
                    }

                    catch
                    { }
                }

                base.Value = args;
            }
        }

        protected override void MouseUp(int yOffset, int parentWidth, MouseEventArgs e)
        {
            // The copy menu is tried before the base release handling runs.
            this.TryShowCopyMenu(e);
            base.MouseUp(yOffset, parentWidth, e);
        }

        protected override int GetMinimumHeight()
		{
			return DetailItem.MinHeight;
		}
        #endregion

        #region IDetailItem Members

        DetailViewItemStyle<Color> m_style;
        public IDetailViewItemStyle ItemStyle
        {
            get { return m_style; }
            set { InternalSetStyle(value.ToPlatformStyle()); }
        }

        void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
            m_style = style;
            this.ApplyStyle(m_style);
        }
        #endregion

        /// <summary>
        /// Repaints the parent, then selects all the text of the hosted NumericUpDown. A null Text
        /// gives a selection length of 0.
        /// </summary>
        public override void OnGotFocus(object sender, ItemEventArgs e)
        {
            base.OnGotFocus(sender, e);
            this.Parent.Invalidate();

            Renvaren.Controls.NumericUpDown.NumericUpDown nud = this.Control as Renvaren.Controls.NumericUpDown.NumericUpDown;
            if (nud != null)
            {
                nud.SelectionStart = 0;
                nud.SelectionLength = nud.Text != null ? nud.Text.Length : 0;
            }
        }

        protected override Rectangle GetActivePartBounds(int yOffset)
        {
            Rectangle rect = base.GetActivePartBounds(yOffset);
            // Inflate(-1, -1) moves each edge in by 1 px, so the width and height shrink by 2.
            rect.Inflate(-1, -1);
            return rect;
        }

        protected override void  DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
	        base.DrawItemTextArea(gr, ref textBounds);
            // The focus rectangle is drawn over the text the base has just drawn.
            ItemSegmentButton.DrawFocusRectangle(this, gr, ref textBounds);
        }

        protected override void DrawItemLabelArea(System.Drawing.Graphics gr, System.Drawing.Rectangle labelBounds)
        {
            this.DrawAsteriskLabel(gr, ref labelBounds);
            base.DrawItemLabelArea(gr, labelBounds);
        }

        #region IDetailItemNumeric Members

        /// <summary>
        /// The explicit IDetailItemNumeric members forward to the inherited range, step and format.
        /// </summary>
        decimal IDetailItemNumeric.Minimum
        {
            get { return base.Minimum; }
            set { base.Minimum = value; }
        }

        decimal IDetailItemNumeric.Maximum
        {
            get { return base.Maximum; }
            set { base.Maximum = value; }
        }

        decimal IDetailItemNumeric.Increment
        {
            get { return base.Increment; }
            set { base.Increment = value; }
        }

        string IDetailItemNumeric.DisplayFormat
        {
            get { return base.DisplayFormat; }
            set { base.DisplayFormat = value; }
        }

        #endregion

        #region IDetailItem Members


        string IDetailItem.Name
        {
            get
            {
                return this.Name;
            }
            set
            {
                this.Name = value;
            }
        }

        string IDetailItem.DataMember
        {
            get
            {
                return base.DataMember;
            }
            set
            {
                base.DataMember = value;
            }
        }

        string IDetailItem.ErrorMessage
        {
            get
            {
                return base.ErrorMessage;
            }
            set
            {
                base.ErrorMessage = value;
            }
        } 
        string IDetailItem.SupportingText
        {
            get
            {
                return base.SupportingText;
            }
            set
            {
                base.SupportingText = value;
            }
        }
        #endregion

    }
    #endregion NumericUpDown
    #region Checkbox
    /// <summary>
    /// DetailViewEx Checkbox
    /// </summary>
    internal class DetailItemCheckBox : ItemCheckBox, IDetailItemCheckBox, ISelectableItem, ISegmentControlContainer
    {
        /// <summary>
        /// Computed only in InternalSetStyle. Changing TextChecked or TextUnchecked later has no
        /// effect until a style is assigned again.
        /// </summary>
        private bool ShowAsSegmentButtons { get; set; }
        public void EnsureVisible()
        {
            // Scroll until the whole checkbox is visible
            // (includes its label if not of Style=None,
            // includes line label if Style=Label3D).
            Parent.SelectedItem = this;
            Parent.EnsureVisible(this);
        }

        private bool m_isEnabled = true;
        public DetailItemCheckBox()
            : base()
        {
            // Turned on by default. Click checks it before acting on a segment tap.
            QuickChange = true;
        }

        #region IDetailItem Members

        string IDetailItem.Label
        {
            get { return this.Label; }
            set
            {
                this.Label = value;
                this.Layout();
            }
        }

        public bool IsVisible
        {
            get { return this.Visible; }
            set { this.SetVisible(value); }
        }

        public bool Validate
        {
            get { return this.GetValidate(); }
            set { this.SetValidate(value); }
        }

        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                m_isEnabled = value;
                this.UpdateEnabled();
            }
        }

        public bool IsNullable
        {
            // Nullability maps to ThreeState, which lets the value be null as well as true or
            // false.
            get { return this.ThreeState; }
            set { this.ThreeState = value; }
        }

        /// <summary>
        /// True and false are shown with the custom texts when those are set. A null value, or a
        /// missing text, falls back to the base formatting.
        /// </summary>
        protected override string FormatValue(object value)
        {
            if (true.Equals(value) && TextChecked != null)
                return TextChecked;
            if (false.Equals(value) && TextUnchecked != null)
                return TextUnchecked;

            return base.FormatValue(value);
        }

        private string m_textChecked;
        public string TextChecked
        {
            get { return m_textChecked; }
            set
            {
                m_textChecked = value;
                OnPropertyChanged();
            }
        }

        private string m_textUnchecked;
        public string TextUnchecked
        {
            get { return m_textUnchecked; }
            set
            {
                m_textUnchecked = value;
                OnPropertyChanged();
            }
        }

        protected override int GetMinimumHeight()
		{
			return DetailItem.MinHeight;
		}
        #endregion

        #region IDetailItem Members
        /// <summary>
        /// Cached so the parent is invalidated only when a new style brings a different image base
        /// path.
        /// </summary>
        string m_imageBasePath;
        DetailViewItemStyle<Color> m_style;
        public IDetailViewItemStyle ItemStyle
        {
            get { return m_style; }
            set
            {
                InternalSetStyle(value.ToPlatformStyle());
                if (m_style != null && m_imageBasePath != m_style.ImageBasePath)
                {
                    m_imageBasePath = m_style.ImageBasePath;
                    if (this.Parent != null)
                        this.Parent.Invalidate();
                }
            }
        }
        #endregion

        protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
        {
            if (ShowAsSegmentButtons)
            {
                // Segment 0 shows TextUnchecked and segment 1 shows TextChecked, which matches
                // IsSelected: 0 means false and 1 means true.
                ItemSegmentButton.DrawSegmentControl(this, new[] { TextUnchecked, TextChecked }, gr, ref textBounds);
            }
            else
            {
                var text = FormatValue(this.Value);
                DrawCheckBox(gr, ref textBounds, this.Value as bool?, text);
                ItemSegmentButton.DrawFocusRectangle(this, gr, ref textBounds);
            }
        }

        protected override void DrawItemLabelArea(System.Drawing.Graphics gr, System.Drawing.Rectangle labelBounds)
        {
            this.DrawAsteriskLabel(gr, ref labelBounds);
            base.DrawItemLabelArea(gr, labelBounds);
        }

        /// <summary>
        /// The switch is 44x20 (scaled), placed 4 px in from the left and vertically centered. The
        /// text takes what remains after a 4 px gap, less 8 px. For example, with bounds X = 0,
        /// width 200 and scale 1, the switch spans 4 to 48 and the text area starts at 52 with
        /// width 144.
        /// </summary>
        private void DrawCheckBox(Graphics g, ref Rectangle textBounds, bool? value, string text = null)
        {
            Rectangle csRect = new Rectangle(textBounds.Left, textBounds.Top, BaseForm.ScaleCoord(44), BaseForm.ScaleCoord(20));
            csRect.X += 4;
            csRect.Y += (textBounds.Height - csRect.Height) / 2;

            Rectangle txtRect = new Rectangle(csRect.Right + 4, textBounds.Y, textBounds.Width - (csRect.Right - textBounds.X) - 2 * 4, textBounds.Height);

            int txtWidth = string.IsNullOrEmpty(text) ? 0 : MeasureTextSize(g, TextFont, text, txtRect.Width, false).Width;

            // Without a style the layout is BottomLeft, and only BottomCenter and BottomRight move
            // anything. With a width of 200 and text 60 wide, BottomCenter puts the switch at 4 +
            // (200-44-8-60)/2 = 48 and the text at 92. BottomRight right-aligns shorter text and
            // puts the switch 4 px to its left.
            switch (m_style != null ? m_style.EditorHorizontalAlignment : ContentAlignment.BottomLeft)
            {
                case ContentAlignment.BottomCenter:
                    csRect.X = csRect.X + (textBounds.Width - csRect.Width - 2 * 4 - txtWidth) / 2;
                    txtRect.X = csRect.Right + 4; txtRect.Width = txtWidth;
                    break;
                case ContentAlignment.BottomRight:
                    if (txtWidth < txtRect.Width) { txtRect.X = txtRect.Right - txtWidth; txtRect.Width = txtWidth; }
                    csRect.X = txtRect.X - 4 - csRect.Width;
                    break;
            }

            using (GraphicsPath path = RoundedRect(csRect, 8))
            {
                // The smoothing mode is saved so it can be restored after the antialiased drawing.
                SmoothingMode tmp = g.SmoothingMode;

                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The knob diameter is half the height plus 2, inset evenly. With a height of 20
                // that gives a knob of size 11 starting 28 px from the left, the checked position.
                // An unchecked knob moves to 4 px from the left, and a null value on a nullable
                // item is centered.
                int offsetRect = (csRect.Height / 2) + 2;
                int offset = (csRect.Height - offsetRect) / 2;
                Rectangle ellipseRect = new Rectangle(csRect.Left + csRect.Width - offset - offsetRect, csRect.Top + offset, offsetRect - 1, offsetRect - 1);

                var isEnabled = this.IsItemAndParentEnabled();
                Color disabled = Color.Gray;
                Color background = Color.White;
                Color link = Color.Blue;
                Color foreground = Color.Black;
                if (m_style != null)
                {
                    disabled = m_style.EditorDisabledColor;
                    background = m_style.BackgroundColor;
                    link = m_style.LinkColor;
                    foreground = m_style.EditorForegroundColor;
                }

                // With an image base path, an image named "1" or "0" (checked or not) is centered
                // in the switch instead of the drawn shape. If no image is returned, no switch is
                // drawn.
                if (!string.IsNullOrEmpty(m_imageBasePath))
                {
                    var image = BaseForm.ImageProvider.GetImage(m_imageBasePath, value == true ? "1" : "0", link.ToArgb());
                    if (image != null)
                    {
                        //center it
                        var r = csRect;
                        int dif1 = (r.Width - image.Width) / 2;
                        int dif2 = (r.Height - image.Height) / 2;
                        using (System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes())
                        {
                            Rectangle dest = new Rectangle(r.X + dif1, r.Y + dif2, image.Width, image.Height);
                            g.DrawImage(image, dest, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
                        }
                    }
                }
                else
                {
                    // A checked switch is filled with the link color, or the disabled color when
                    // disabled. The knob is drawn in the background color.
                    if (value == true)
                    {
                        using (SolidBrush brush = new SolidBrush(isEnabled ? link : disabled))
                        {
                            g.FillPath(brush, path);
                        }
                    }
                    else
                    {
                        // Reassigning background makes the unchecked knob the same color as the 2
                        // px outline.
                        background = isEnabled ? foreground : disabled;

                        using (Pen p = new Pen(background, 2))
                        {
                            g.DrawPath(p, path);
                        }


                        if (value == null && IsNullable) /* null */
                            ellipseRect.X = csRect.X + (csRect.Width - ellipseRect.Width) / 2;
                        else
                            ellipseRect.X = csRect.X + offset;
                    }

                    using (SolidBrush brush = new SolidBrush(background))
                    {
                        g.FillEllipse(brush, ellipseRect);
                    }
                }


                if (!string.IsNullOrEmpty(text))
                {
                    // The text is vertically centered inside the text area computed above.
                    DrawAlignmentString(g, text, TextFont, GetTextForeBrush(), txtRect, TextAlign, VerticalAlignment.Center);
                }

                g.SmoothingMode = tmp;
            }
        }

        /// <summary>
        /// Builds a rounded rectangle from four 90° arcs, clockwise from the top-left (180°). The
        /// height is reduced by 1 so the bottom edge stays inside the bounds. A radius of 0 gives a
        /// plain rectangle.
        /// </summary>
        private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            bounds.Height -= 1;
            int diameter = radius * 2;
            Size size = new Size(diameter, diameter);
            Rectangle arc = new Rectangle(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();

            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            // top left arc
            path.AddArc(arc, 180, 90);

            // top right arc
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            // bottom right arc
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            // bottom left arc 
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure(); return path;
        }



        /// <summary>
        /// Segment mode needs a CheckBoxSegment style or a RadioButtonMaxCount of at least 2, and
        /// both texts must be non-empty. The style is dereferenced, so it must not be null.
        /// </summary>
        private void InternalSetStyle(DetailViewItemStyle<Color> style)
        {
            m_style = style;
            this.ApplyStyle(m_style);

            ShowAsSegmentButtons = (style.ComponentType == ComponentType.CheckBoxSegment || style.RadioButtonMaxCount >= 2) &&
                !string.IsNullOrEmpty(this.TextChecked) && !string.IsNullOrEmpty(this.TextUnchecked);
        }

        #region ISegmentControlContainer Members

        public string DisplayMember
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Index 0 is selected when the value is false, and index 1 when it is true. A null or
        /// non-bool value selects neither, and any other index returns false.
        /// </summary>
        public bool IsSelected(int index)
        {
            switch (index)
            {
                case 0: return false.Equals(Value);
                case 1: return true.Equals(Value);
                default: return false;
            }
        }

        /// <summary>
        /// Tapping the selected segment clears the value to null only on a nullable item; otherwise
        /// nothing changes. Tapping the other segment sets true for index 1 and false for index 0.
        /// </summary>
        public void ToggleSelection(int index)
        {
            if (IsSelected(index))
            {
                if (IsNullable)
                    Value = null;
            }
            else
            {
                Value = (index == 1);
            }
        }

        /// <summary>
        /// In segment mode, a tap is ignored when the item or its parent is disabled or QuickChange
        /// is off. Otherwise the active-part bounds and the two-segment count go to OnSegmentClick,
        /// with the single-line flag coming from the style.
        /// </summary>
        protected override void Click(int yOffset, int parentWidth)
        {
            if (ShowAsSegmentButtons)
            {  
                //double check enabled state - maybe it changed via onchange handler
                if (!this.IsItemAndParentEnabled() || !base.QuickChange)
                    return;

                var bounds = GetActivePartBounds(yOffset);
                ItemSegmentButton.OnSegmentClick(this, 2, m_style != null && m_style.SegmentedButtonsLayout == SegmentedButtonsLayout.SingleLine, bounds);
            }
            else
                base.Click(yOffset, parentWidth);
        }

        /// <summary>
        /// Exposes the protected color getters through the segment container interface.
        /// </summary>
        Color ISegmentControlContainer.GetTextForeColor()
        {
            return GetTextForeColor();
        }

        Color ISegmentControlContainer.GetTextBackColor()
        {
            return GetTextBackColor();
        }

        #endregion

        #region IDetailItem Members


        string IDetailItem.Name
        {
            get
            {
                return this.Name;
            }
            set
            {
                this.Name = value;
            }
        }

        string IDetailItem.DataMember
        {
            get
            {
                return base.DataMember;
            }
            set
            {
                base.DataMember = value;
            }
        }

        string IDetailItem.ErrorMessage
        {
            get
            {
                return base.ErrorMessage;
            }
            set
            {
                base.ErrorMessage = value;
            }
        } 
        string IDetailItem.SupportingText
        {
            get
            {
                return base.SupportingText;
            }
            set
            {
                base.SupportingText = value;
            }
        }
        #endregion

        #region ISelectableItem Members

        /// <summary>
        /// Forwards to the base QuickChange, which the constructor turns on.
        /// </summary>
        bool ISelectableItem.QuickChange
        {
            get
            {
                return base.QuickChange;
            }
            set
            {
                base.QuickChange = value;
            }
        }

        #endregion
    }
    #endregion
}
