using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using Renvaren.UIElements.Controls.Design;

namespace Renvaren.UIElements.Controls
{
	/// <summary>
	/// UIOptionView control with rich capabilities of the UIElements such as text formatting, scrolling and idle event handling.
	/// </summary>
	[Designer(typeof(UIOptionViewControlDesigner), typeof(IDesigner))]
	[DefaultEvent("ButtonStateChanged")]
	public class UIOptionViewControl : UIElementControl
	{
		/// <summary>
		/// Always the element created in the parameterless constructor; nothing below reassigns it.
		/// </summary>
		private UIOptionView m_optionView;

		/// <summary>
		/// Provides a new instance of UIOptionViewControl.
		/// </summary>
		public UIOptionViewControl()
			: base(new UIOptionView())
		{
			// The cast relies on the base storing the element passed to it as UIControl; a
			// different element type here would throw at construction.
			m_optionView = (UIOptionView)UIControl;
		}

		#region Section properties
		/// <summary>
		/// Gets or sets the font of the section header.
		/// </summary>
		[Category("Appearance - Section"), Description("The font used to display section header.")]
		[AmbientValue(null), Localizable(true)]
		public Font HeaderFont
		{
			// AmbientValue null lets the designer treat an unset font as inherited, so null is a
			// valid value to pass through.
			get { return m_optionView.HeaderFont; }
			set { m_optionView.HeaderFont = value; }
		}
		/// <summary>
		/// Gets or sets the foreground color of the section header.
		/// </summary>
		[Category("Appearance - Section"), Description("The color used to display section header.")]
		[AmbientValue(typeof(Color), "Empty")]
		public Color HeaderForeColor
		{
			// Color.Empty is the ambient value, meaning not set locally rather than a transparent
			// color.
			get { return m_optionView.HeaderForeColor; }
			set { m_optionView.HeaderForeColor = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color used to display text within a selected option item.
		/// </summary>
		[Category("Appearance - Section"), Description("The color used to display row title when the row is selected.")]
		[AmbientValue(typeof(Color), "Empty")]
		public Color SelectedForeColor
		{
			get { return m_optionView.SelectedForeColor; }
			set { m_optionView.SelectedForeColor = value; }
		}

		/// <summary>
		/// Gets or sets the font applied to an option label.
		/// </summary>
		[Category("Appearance - Section"), Description("The font used to display row description.")]
		[AmbientValue(null), Localizable(true)]
		public Font LabelFont
		{
			get { return m_optionView.LabelFont; }
			set { m_optionView.LabelFont = value; }
		}
		/// <summary>
		/// Gets or sets the foreground color used to display option labels within a section.
		/// </summary>
		[Category("Appearance - Section"), Description("The color used to display row description.")]
		[AmbientValue(typeof(Color), "Empty")]
		public Color LabelForeColor
		{
			get { return m_optionView.LabelForeColor; }
			set { m_optionView.LabelForeColor = value; }
		}
		/// <summary>
		/// Gets or sets the foreground color used to display options labesl within a selected option item.
		/// </summary>
		[Category("Appearance - Section"), Description("The color used to display row description when the row is selected.")]
		[AmbientValue(typeof(Color), "Empty")]
		public Color SelectedLabelForeColor
		{
			get { return m_optionView.SelectedLabelForeColor; }
			set { m_optionView.SelectedLabelForeColor = value; }
		}

		/// <summary>
		/// Gets or sets the width of the border around section.
		/// </summary>
		[Category("Appearance - Section")]
		public int SectionBorderThickness
		{
			get { return m_optionView.SectionBorderThickness; }
			set { m_optionView.SectionBorderThickness = value; }
		}

		/// <summary>
		/// Gets or sets the color of the border around section.
		/// </summary>
		[Category("Appearance - Section")]
		public Color SectionBorderColor
		{
			get { return m_optionView.SectionBorderColor; }
			set { m_optionView.SectionBorderColor = value; }
		}

		/// <summary>
		/// Gets or sets the background color of odd row areas.
		/// </summary>
		[Category("Appearance - Section")]
		public Color OddRowColor
		{
			get { return m_optionView.OddRowColor; }
			set { m_optionView.OddRowColor = value; }
		}

		/// <summary>
		/// Gets or sets the background color used to display option items within a selected option.
		/// </summary>
		[Category("Appearance - Section")]
		public Color RowColor
		{
			get { return m_optionView.RowColor; }
			set { m_optionView.RowColor = value; }
		}

		/// <summary>
		/// Gets or sets the background color used to display option items within a selected option.
		/// </summary>
		[Category("Appearance - Section")]
		public Color SelectedRowColor
		{
			get { return m_optionView.SelectedRowColor; }
			set { m_optionView.SelectedRowColor = value; }
		}

		/// <summary>
		/// Gets or sets the border color of the section containing the selected item.
		/// </summary>
		[Category("Appearance - Section")]
		public Color SelectedBorderColor
		{
			get { return m_optionView.SelectedBorderColor; }
			set { m_optionView.SelectedBorderColor = value; }
		}

		/// <summary>
		/// Gets or sets the custom rounded corner radius.
		/// </summary>
		/// <value>0 is no rounded corner, 1 is arbitrary rounded corner, other values (&gt;1) are custom rounded corner radius in pixels.</value>
		[Category("Appearance - Section")]
		public int SectionRoundedCornerRadius
		{
			// 0 gives square corners, 1 an arbitrary rounding, and any value above 1 is a radius
			// in pixels, so 1 does not mean a one-pixel radius.
			get { return m_optionView.SectionRoundedCornerRadius; }
			set { m_optionView.SectionRoundedCornerRadius = value; }
		}

		/// <summary>
		/// Gets or sets the default row type.
		/// </summary>
		[Category("Appearance - Section")]
		public OptionLabelType DefaultRowType
		{
			get { return m_optionView.DefaultRowType; }
			set { m_optionView.DefaultRowType = value; }
		}

		/// <summary>
		/// Gets or sets if section titles are displayed. 
		/// </summary>
		/// <remarks>This is a shortcut to show or hide all section headers at once.</remarks>
		[Category("Behavior")]
		public bool ShowSectionTitles
		{
			get { return m_optionView.ShowSectionTitles; }
			set { m_optionView.ShowSectionTitles = value; }
		}

		/// <summary>
		/// Gets or sets if an icon area around option button is displayed.
		/// </summary>
		[Category("Behavior")]
		public bool ShowIcons
		{
			get { return m_optionView.ShowIcons; }
			set { m_optionView.ShowIcons = value; }
		}

		/// <summary>
		/// Gets or sets how long is the delay in milliseconds at the moment when the next page is after the current page.
		/// </summary>
		[Category("Behavior")]
		public int PageAnimationDelay
		{
			get { return m_optionView.PageAnimationDelay; }
			set { m_optionView.PageAnimationDelay = value; }
		}

		/// <summary>
		/// Gets or sets the thickness, in pixels, of the rows in the option sections.
		/// Default is 0 (automatic).
		/// </summary>
		[Category("Appearance - Section")]
		public int RowHeight
		{
			// 0 means automatic height, so only positive values fix the row size.
			get { return m_optionView.RowHeight; }
			set { m_optionView.RowHeight = value; }
		}

		/// <summary>
		/// Gets or sets width of the icon area in touch mode.
		/// Default is -1 (automatic).
		/// </summary>
		[Category("Appearance - Section")]
		public int IconAreaWidth
		{
			// -1 means automatic width; 0 is a distinct value from automatic.
			get { return m_optionView.IconAreaWidth; }
			set { m_optionView.IconAreaWidth = value; }
		}

		/// <summary>
		/// Gets the sections.
		/// </summary>
		[Category("Appearance")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public OptionSectionCollection Sections
		{
			// Serialized as content, so the designer writes out the sections' items instead of
			// assigning a new collection; there is no setter.
			get { return m_optionView.Sections; }
		}
		#endregion

		#region Scrolling
		/// <summary>
		/// Gets or sets scroll position.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Point ScrollPosition
		{
			get { return m_optionView.ScrollPosition; }
			set { m_optionView.ScrollPosition = value; }
		}

		/// <summary>
		/// Gets or sets the physical friction that influences the speed of scrolling.
		/// </summary>
		[Category("Scrollbars"), Description("Specifies the physical friction that influences the speed of scrolling.")]
		public int TouchScrollFriction
		{
			get { return m_optionView.TouchScrollFriction; }
			set { m_optionView.TouchScrollFriction = value; }
		}

		/// <summary>
		/// Gets a parametric value for touch scroll.
		/// </summary>
		[Category("Scrollbars"), Description("Parametric value for touch scroll.")]
		public int TouchScrollSensitivity
		{
			get { return m_optionView.TouchScrollSensitivity; }
			set { m_optionView.TouchScrollSensitivity = value; }
		}

		/// <summary>
		/// Gets or sets the bounce mode on document edges.
		/// </summary>
		[Category("Scrollbars"), Description("Specifies the bounce mode on document edges.")]
		public BounceMode BounceMode
		{
			get { return m_optionView.BounceMode; }
			set { m_optionView.BounceMode = value; }
		}

		/// <summary>
		/// Gets or sets whether the scroll bars are automatically hidden.
		/// </summary>
		/// <remarks><para>Use the <see cref="P:Renvaren.UIElements.UIElementControl.ScrollBarsVisibility"/> property to specify
		/// which scroll bars are displayed.</para></remarks>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Obsolete("Use property \"ScrollBarsMode=ScrollBarsMode.AutoHide\" instead of \"AutoHideScrollers\" ", false)]
				[XmlIgnore]
		public bool AutoHideScrollers
		{
			// True only for AutoHide; FlatStyle reads as false. XmlIgnore keeps this alias out of
			// XML so only ScrollBarsMode is stored.
			get { return m_optionView.ScrollBarsMode == ScrollBarsMode.AutoHide; }
			// False always selects AlwaysVisible, so a FlatStyle setting is lost when false is
			// assigned.
			set { m_optionView.ScrollBarsMode = value ? ScrollBarsMode.AutoHide : ScrollBarsMode.AlwaysVisible; }
		}
		/// <summary>
		/// Gets or sets how the scroll bars are displayed on a non-touch device.
		/// </summary>
		/// <remarks>Specifies how the scroll bars are displayed on a non-touch device: <see cref="ScrollBarsMode.AlwaysVisible"/> , <see cref="ScrollBarsMode.AutoHide"/> or <see cref="ScrollBarsMode.FlatStyle"/>.
		/// The default value is <see cref="ScrollBarsMode.AlwaysVisible"/>.
		/// <para>Use the <see cref="P:Renvaren.UIElements.UIElementControl.ScrollBarsVisibility"/> property to specify
		/// which scroll bars are displayed.</para></remarks>
		[Category("Scrollbars")]
		public ScrollBarsMode ScrollBarsMode
		{
			get { return m_optionView.ScrollBarsMode; }
			set { m_optionView.ScrollBarsMode = value; }
		}
		/// <summary>
		/// Gets or sets which scroll bars are visible.
		/// </summary>
		[Category("Scrollbars")]
		public ScrollBars ScrollBarsVisibility
		{
			get { return m_optionView.ScrollBarsVisibility; }
			set { m_optionView.ScrollBarsVisibility = value; }
		}

		/// <summary>
		/// Gets or sets horizontal scroll bar size.
		/// </summary>
		[Category("Scrollbars")]
		public int HorizontalScrollBarSize
		{
			get { return m_optionView.HorizontalScrollBarSize; }
			set { m_optionView.HorizontalScrollBarSize = value; }
		}

		/// <summary>
		/// Gets or sets vertical scroll bar size in touch mode.
		/// </summary>
		[Category("Scrollbars")]
		public int VerticalScrollBarSize
		{
			get { return m_optionView.VerticalScrollBarSize; }
			set { m_optionView.VerticalScrollBarSize = value; }
		}
		#endregion

		#region Methods
		/// <summary>
		/// It invokes the page change for the option page of the item specified and sets the page as the selected.
		/// The focus is not changed. Use the SetSelectedItemFocus method if you want to change the focus to this item.
		/// </summary>
		/// <param name="item">The option item to be selected.</param>
		/// <returns>Nonzero if successful; otherwise zero.</returns>
		/// <remarks>
		/// <para>This method is useful for example when you want to select a specific option of sub-option page in a
		/// multilevel option view.</para>
		/// </remarks>
		public bool Select(OptionLabel item)
		{
			// Changes the page and selection but leaves the focus where it was.
			return m_optionView.Select(item);
		}

		/// <summary>
		/// Makes sure that specified option label is visible.
		/// </summary>
		/// <param name="item">Option label to become visible.</param>
		/// <returns>True if the option item has been found and realy scrolled; false otherwise.</returns>
		public bool EnsureVisible(OptionLabel item)
		{
			// Returns false both when the label is not found and when no scrolling was needed.
			return m_optionView.EnsureVisible(item);
		}

		/// <summary>
		/// Performs the same function as <see cref="M:UIElements.UIElementControl.EnsureVisible(System.Int32)"/>
		/// </summary>
		/// <param name="optionControl">Option label to become visible.</param>
		public override void EnsureVisible(UIElement optionControl)
		{
			// Result of the element call is dropped because the base signature returns nothing.
			m_optionView.EnsureVisible(optionControl);
		}

		/// <summary>
		/// Makes sure that the active item is visible.
		/// </summary>
		/// <remarks>For example: when control is in an <see cref="P:UIElements.HostForm.AutoScrollContainer"/>
		/// which calls this method to make sure selected control is visible after every resize.</remarks>
		public override void EnsureVisibleFocusedElement()
		{
			// Passes SelectedItem to the OptionLabel overload, so which overload runs depends on
			// the static type of SelectedItem.
			EnsureVisible(this.m_optionView.SelectedItem);
		}
		
		/// <summary>
		/// Changes the page to the home page.
		/// </summary>
		/// <returns>True if the page has been changed; false otherwise.</returns>
		public bool BackToHomePage()
		{
			// False means the page did not change, for example when already on the home page.
			return m_optionView.BackToHomePage();
		}

		/// <summary>
		/// Changes the page to the parent function page.
		/// </summary>
		/// <returns>True if the page has been changed; false otherwise.</returns>
		public bool BackToPreviousPage()
		{
			// False means no page change took place.
			return m_optionView.BackToPreviousPage();
		}
		#endregion

		#region Events
		/// <summary>
		/// Occurs when the page is going to be changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the page is going to be changed.")]
		public event UIOptionActionEventArgsHandler OptionPageChanging
		{
			// Handlers are attached to the element, so removing must go through this wrapper or
			// the element with the same delegate.
			add { m_optionView.OptionPageChanging += value; }
			remove { m_optionView.OptionPageChanging -= value; }
		}
		/// <summary>
		/// Occurs when the page is changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the page is changed.")]
		public event UIOptionActionEventArgsHandler OptionPageChanged
		{
			add { m_optionView.OptionPageChanged += value; }
			remove { m_optionView.OptionPageChanged -= value; }
		}

		/// <summary>
		/// Occurs when the button is going to chang its state.
		/// </summary>
		[Category("Action"), Description("Occurs when the button is going to chang its state."), Browsable(false)]
		[Obsolete("Use OnItemChanging event instead.", false)]
		public event UIOptionActionEventArgsHandler ButtonStateChanging
		{
			//Kept for compatibility
			add { m_optionView.ButtonStateChanging += value; }
			// Still forwarded so old subscribers keep receiving events next to ItemChanging.
			remove { m_optionView.ButtonStateChanging -= value; }
		}
		/// <summary>
		/// Occurs when the button changed is state.
		/// </summary>
		[Category("Action"), Description("Occurs when the button changed is state."), Browsable(false)]
		[Obsolete("Use OnItemChanged event instead.", false)]
		public event UIOptionActionEventArgsHandler ButtonStateChanged
		{
			//Kept for compatibility
			add { m_optionView.ButtonStateChanged += value; }
			// Also the class DefaultEvent, so double-clicking in the designer wires this obsolete
			// event.
			remove { m_optionView.ButtonStateChanged -= value; }
		}
		/// <summary>
		/// Occurs when the item is about to change.
		/// </summary>
		[Category("Action"), Description("Occurs when the item is about to change.")]
		public event UIOptionItemChangingEventHandler ItemChanging
		{
			// Raised before the item changes, ahead of ItemChanged.
			add { m_optionView.ItemChanging += value; }
			remove { m_optionView.ItemChanging -= value; }
		}

		/// <summary>
		/// Occurs when the item was changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the item was changed.")]
		public event UIOptionActionEventArgsHandler ItemChanged
		{
			add { m_optionView.ItemChanged += value; }
			remove { m_optionView.ItemChanged -= value; }
		}
		/// <summary>
		/// Occurs when the selection is going to be changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the selection is going to be changed.")]
		public event UIOptionViewSelectionEventHandler SelectionChanging
		{
			// Forwarded directly, so the element alone decides whether this event can cancel the
			// change.
			add { m_optionView.SelectionChanging += value; }
			remove { m_optionView.SelectionChanging -= value; }
		}
		/// <summary>
		/// Occurs when the selection changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the selection changed.")]
		public event EventHandler SelectionChanged
		{
			add { m_optionView.SelectionChanged += value; }
			remove { m_optionView.SelectionChanged -= value; }
		}
		#endregion
	}
}
