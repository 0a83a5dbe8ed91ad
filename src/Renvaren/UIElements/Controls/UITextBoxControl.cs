using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;

namespace Renvaren.UIElements.Controls
{

	/// <summary>
	/// Provides a Windows text-box control for editing single-line or multi-line text.
	/// </summary>
	[Docking(DockingBehavior.Never)]
	public class UITextBoxControl : UIElementControl
	{
		#region variables & properties

		/// <summary>
		/// The inner text box that owns all edit state. This wrapper keeps no copy of any value, so
		/// reads and writes always reach the inner control.
		/// </summary>
		private UITextBox m_textBox;
		/// <summary>
		/// Initializes a new instance of the <see cref="UITextBoxControl"/> class.
		/// </summary>
		public UITextBoxControl() : base(new UITextBox())
		{
			// The base constructor stores the UITextBox passed to it as UIControl, so this cast
			// always succeeds. Every property below forwards to this one instance, which the
			// control holds for its whole lifetime.
			this.m_textBox = (UITextBox) this.UIControl;
		}

		/// <summary>
		/// Indicates if return characters are accepted as input for multiline edit controls.
		/// </summary>
		[Category("Behavior"), Description("Indicates if return characters are accepted as input for multiline edit controls."), DefaultValue(true)]
		public bool AcceptsReturn
		{
			get { return this.m_textBox.AcceptsReturn; }
			set { this.m_textBox.AcceptsReturn = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating the selection start.
		/// </summary>
		/// <value>The start of the selection.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionStart
		{
			get { return this.m_textBox.SelectionStart; }
			set { this.m_textBox.SelectionStart = value; }
		}
		/// <summary>
		/// Gets or sets a value indicating the length of selection.
		/// </summary>
		/// <value>The length of the selection.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectionLength
		{
			get { return this.m_textBox.SelectionLength; }
			set { this.m_textBox.SelectionLength = value; }
		}
		/// <summary>
		/// Gets or sets a value indicating the selected text content of the edit control.
		/// </summary>
		/// <value>The selected text.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string SelectedText
		{
			get { return this.m_textBox.SelectedText; }
			set { this.m_textBox.SelectedText = value; }
		}

		/// <summary>
		/// Indicates that the selection should be hidden when the edit control loses focus.
		/// </summary>
		[Category("Behavior"), Description("Indicates that the selection should be hidden when the edit control loses focus."), DefaultValue(true)]
		public bool HideSelection
		{
			get { return this.m_textBox.HideSelection; }
			set { this.m_textBox.HideSelection = value; }
		}

		/// <summary>
		/// The background color used to display selected text in the control.
		/// </summary>
		[Category("Appearance"), Description("The background color used to display selected text in the control."), DefaultValue(typeof(Color), "Highlight")]
		public Color SelectedBackColor
		{
			get { return this.m_textBox.SelectedBackColor; }
			set { this.m_textBox.SelectedBackColor = value; }
		}

		/// <summary>
		/// The foreground color used to display selected text in the control.
		/// </summary>
		[Category("Appearance"), Description("The foreground color used to display selected text in the control."), DefaultValue(typeof(Color), "HighlightText")]
		public Color SelectedForeColor
		{
			get { return this.m_textBox.SelectedForeColor; }
			set { this.m_textBox.SelectedForeColor = value; }
		}

		/// <summary>
		/// The default text contained in the control when the Text is empty.
		/// </summary>
		[Category("Appearance"), Description("The default text contained in the control when the Text is empty."), DefaultValue("")]
		public virtual string DefaultText
		{
			get { return this.m_textBox.DefaultText; }
			set { this.m_textBox.DefaultText = value; }
		}
		/// <summary>
		/// Determines whether the default text is visible or hidden.
		/// </summary>
		[Category("Appearance"), Description("Determines whether the default text is visible or hidden.")]
		public UITextBoxDefaultTextVisibleMode DefaultTextVisibleMode
		{
			get { return this.m_textBox.DefaultTextVisibleMode; }
			set { this.m_textBox.DefaultTextVisibleMode = value; }
		}

		/// <summary>
		/// The color used to display default text in the control.
		/// </summary>
		[Category("Appearance"), Description("The color used to display default text in the control."), DefaultValue(typeof(Color), "GrayText")]
		public Color DefaultTextColor
		{
			get { return this.m_textBox.DefaultTextColor; }
			set { this.m_textBox.DefaultTextColor = value; }
		}

		/// <summary>
		/// The font used to display default text in the control.
		/// </summary>
		[Category("Appearance"), Description("The font used to display default text in the control."), DefaultValue(typeof(Font), "Microsoft Sans Serif, 8.25pt, style=Italic")]
		public Font DefaultTextFont
		{
			get { return this.m_textBox.DefaultTextFont; }
			set { this.m_textBox.DefaultTextFont = value; }
		}

		/// <summary>
		/// The width, in pixels, of the caret in the edit control.
		/// </summary>
		[Category("Appearance"), Description("The width, in pixels, of the caret in the edit control."), DefaultValue(2)]
		public int CaretWidth
		{
			get { return this.m_textBox.CaretWidth; }
			set { this.m_textBox.CaretWidth = value; }
		}

		/// <summary>
		/// The color of the caret in the edit control.
		/// </summary>
		[Category("Appearance"), Description("The color of the caret in the edit control."), DefaultValue(typeof(Color), "WindowText")]
		public Color CaretColor
		{
			get { return this.m_textBox.CaretColor; }
			set { this.m_textBox.CaretColor = value; }
		}

		/// <summary>
		/// Controls whether the text of the edit control can span more than one line.
		/// </summary>
		[Category("Behavior"), Description("Controls whether the text of the edit control can span more than one line."), DefaultValue(false)]
		public bool Multiline
		{
			get { return this.m_textBox.Multiline; }
			set { this.m_textBox.Multiline = value; }
		}

		/// <summary>
		/// Indicates if lines are automatically word-wrapped for multiline edit controls.
		/// </summary>
		[Category("Behavior"), Description("Indicates if lines are automatically word-wrapped for multiline edit controls."), DefaultValue(true)]
		public bool WordWrap
		{
			get { return this.m_textBox.WordWrap; }
			set { this.m_textBox.WordWrap = value; }
		}

		/// <summary>
		/// Controls whether the text in the edit control can be changed or not.
		/// </summary>
		[Category("Behavior"), Description("Controls whether the text in the edit control can be changed or not."), DefaultValue(false)]
		public bool ReadOnly
		{
			get { return this.m_textBox.ReadOnly; }
			set { this.m_textBox.ReadOnly = value; }
		}

		/// <summary>
		/// Specifies the maximum number of characters that can be entered into the edit control.
		/// </summary>
		[Category("Behavior"), Description("Specifies the maximum number of characters that can be entered into the edit control."), DefaultValue(32767)]
		public int MaxLength
		{
			get { return this.m_textBox.MaxLength; }
			set { this.m_textBox.MaxLength = value; }
		}

		/// <summary>
		/// Indicates if all characters should be left alone, converted to uppercase or lowercase, or restricted to numeric.
		/// </summary>
		[Category("Behavior"), Description("Indicates if all characters should be left alone, converted to uppercase or lowercase, or restricted to numeric.")]
		public UITextBoxCharacterCasing CharacterCasing
		{
			get { return this.m_textBox.CharacterCasing; }
			set { this.m_textBox.CharacterCasing = value; }
		}
		
		/// <summary>
		/// Indicates the character to display for password input.
		/// </summary>
		/// <remarks>For a complete list of passwords see <see cref="UITextBox.PasswordPredefinedChars"/>. If the value is not valid, no password character is used.</remarks>
		[Category("Behavior"), Description("Indicates the character to display for password input."), DefaultValue('\0')]
		public char PasswordChar
		{
			get { return this.m_textBox.PasswordChar; }
			set { this.m_textBox.PasswordChar = value; }
		}
		/// <summary>
		/// The collection of <see cref="UIButton"/>s that are shown in edit control.
		/// </summary>
		[Category("Behavior"), Description("The collection of UIButons that are shown in edit control."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public UITextBoxButtonCollection Buttons
		{
			get { return this.m_textBox.Buttons; }
		}

		/// <summary>
		/// The space between buttons.
		/// </summary>
		[Category("Behavior"), Description("The space between buttons."), DefaultValue(5)]
		public int ButtonSpace
		{
			get { return this.m_textBox.ButtonSpace; }
			set { this.m_textBox.ButtonSpace = value; }
		}
		/// <summary>
		/// The space between buttons and text.
		/// </summary>
		[Category("Behavior"), Description("The space between buttons and text."), DefaultValue(5)]
		public int ButtonTextSpace
		{
			get { return this.m_textBox.ButtonTextSpace; }
			set { this.m_textBox.ButtonTextSpace = value; }
		}

		/// <summary>
		/// The accept button of the edit control.If this is set, the button is 'clicked' whenever the user presses the 'ENTER' key.
		/// </summary>
		[Category("Behavior"), Description("The accept button of the edit control.If this is set, the button is \'clicked\' whenever the user presses the \'ENTER\' key.")]
		public UIButton AcceptButton
		{
			get { return this.m_textBox.AcceptButton; }
			set { this.m_textBox.AcceptButton = value; }
		}

		/// <summary>
		/// Called to determine if the AcceptButton property must be serialized.
		/// </summary>
		/// <returns></returns>
		/// <seealso cref="AcceptButton"/>
		protected virtual bool ShouldSerializeAcceptButton()
		{
			// The AcceptButton property has no DefaultValue attribute, so the designer relies on
			// this method. Only a non-null button is written to designer code, and the matching
			// Reset sets it back to null.
			return this.AcceptButton != null;
		}

		/// <summary>
		/// Called to reset the AcceptButton property.
		/// </summary>
		/// <seealso cref="AcceptButton"/>
		public virtual void ResetAcceptButton()
		{
			this.AcceptButton = null;
		}

		#endregion variables & properties

		#region action members

		/// <summary>
		/// Gets or sets the text associated with this control.
		/// </summary>
		/// <value></value>
		/// <returns>The text associated with this control.</returns>
		[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public override string Text
		{
			get { return base.Text; }
			// This override exists only to make Text browsable and serialized in the designer. The
			// value is still stored by the base control.
			set { base.Text = value; }
		}
		/// <summary>
		/// Gets a value indicating whether text selection is active.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsTextSelection
		{
			get { return this.m_textBox.IsTextSelection; }
		}

		/// <summary>
		/// The way how text selection is handled.
		/// </summary>
		[Category("Behavior")]
		public UITextBoxSelectionMode TextSelectionMode
		{
			get { return this.m_textBox.TextSelectionMode; }
			set { this.m_textBox.TextSelectionMode = value; }
		}

		/// <summary>
		/// Selects all text in the control.
		/// </summary>
		public void SelectAll()
		{
			// The selection length comes from this wrapper's Text. SelectAll therefore depends on
			// base.Text matching the inner box's text; on empty text this selects (0, 0).
			this.m_textBox.Select(0, this.Text.Length);
		}

		/// <summary>
		/// Allows to set the current selection range.
		/// </summary>
		/// <param name="selStart">The zero-based position of the first character in the current text selection</param>
		/// <param name="selLength">The number of characters in the current text selection</param>
		public void Select(int selStart, int selLength)
		{
			this.m_textBox.Select(selStart, selLength);
		}

		/// <summary>
		/// Begins selection of the text in control.
		/// </summary>
		public void BeginTextSelection()
		{
			this.m_textBox.BeginTextSelection();
		}

		/// <summary>
		/// Ends selection of the text in control.
		/// </summary>
		public void EndTextSelection()
		{
			this.m_textBox.EndTextSelection();
		}
		/// <summary>
		/// Replaces the current selection in the text box with the contents 
		/// of the Clipboard.
		/// </summary>
		public void Paste()
		{
			this.m_textBox.Paste();
		}

		/// <summary>
		/// Replaces the current selection in the text box with a specified string.
		/// </summary>
		/// <param name="str">The string that replaces the current selection.</param>
		public void Paste(string str)
		{
			this.m_textBox.Paste(str);
		}

		/// <summary>
		/// Replaces the current selection in the text box with a specified string and and allows to specifies whether the inserted text is selected or not.
		/// </summary>
		/// <param name="str">The string that replaces the current selection.</param>
		/// <param name="selectStr">True - The inserted text is selected, False - The text is not selected.</param>
		public void Paste(string str, bool selectStr)
		{
			this.m_textBox.Paste(str, selectStr);
		}

		/// <summary>
		/// Scrolls caret into visible area.
		/// </summary>
		public void ScrollToCaret()
		{
			this.m_textBox.ScrollToCaret();
		}

		/// <summary>
		/// Occurs when the button is clicked.
		/// </summary>
		[Category("Action"), Description("Occurs when the button is clicked.")]
		public event UITextBoxButtonEventHandler ButtonClick
		{
			// Handlers are attached straight to the inner box, so the sender they receive is the
			// inner UITextBox, not this wrapper.
			add { this.m_textBox.ButtonClick += value; }
			remove { this.m_textBox.ButtonClick -= value; }
		}

		#endregion action members

		#region scrollbar container features

		/// <summary>
		/// Gets or sets scroll position.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Point ScrollPosition
		{
			// The cast to UIScrollView selects that type's ScrollPosition, so any member of the
			// same name on UITextBox is bypassed.
			get { return ((UIScrollView)this.m_textBox).ScrollPosition; }
			set { ((UIScrollView)this.m_textBox).ScrollPosition = value; }
		}

		/// <summary>
		/// Indicates that scrollbars should be visible only when necessary.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Obsolete("Use property \"ScrollBarsMode=ScrollBarsMode.AutoHide\" instead of \"AutoHideScrollers\" ", false)]
		[XmlIgnore]
		public bool AutoHideScrollers
		{
			// The null check guards calls made before the constructor body assigns the field.
			// During the base constructor, property access can happen while m_textBox is still
			// null, and this getter then returns false.
			get { return this.m_textBox != null && this.m_textBox.ScrollBarsMode == ScrollBarsMode.AutoHide; }
			set
			{
				// A value set before the inner box is assigned is dropped, not stored.
				if (this.m_textBox != null)
				{
					this.m_textBox.ScrollBarsMode = value ? ScrollBarsMode.AutoHide : ScrollBarsMode.Visible;
				}
			}
		}

		/// <summary>
		/// Controls when the scrollbars are visible.
		/// </summary>
		[Category("Scrollbars")]
		public ScrollBarsMode ScrollBarsMode
		{
			// Before the inner box exists, this returns Visible so the designer and serializer get
			// a stable value.
			get { return this.m_textBox == null ? ScrollBarsMode.Visible : this.m_textBox.ScrollBarsMode; }
			set
			{
				if (this.m_textBox != null)
				{
					this.m_textBox.ScrollBarsMode = value;
				}
			}
		}

		#endregion

		/// <summary>
		/// Used to obtain input keys that the control needs.
		/// </summary>
		/// <param name="keyData"></param>
		/// <returns></returns>
		protected override bool IsInputKey(Keys keyData)
		{
			// The base result is taken before keyData is changed, so keys the base already accepts
			// with Shift held keep being accepted.
			bool retVal = base.IsInputKey(keyData);
			if ((keyData & Keys.Shift) == Keys.Shift)
			{
				// eat also shift modifier
				keyData &= ~Keys.Shift;
			}
			// Shift is cleared before the comparison so that Shift+Arrow, which extends the
			// selection, is also claimed as an input key. Without this, Shift+Up would fall
			// through to dialog navigation and move focus away from the control.
			return (retVal || keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Left || keyData == Keys.Right);
		}

	}


}
