using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.UIElements.Controls
{
	/// <summary>
	/// UIListView control with rich capabilities of the UIElements such as text formatting, scrolling and idle event handling.
	/// </summary>
	public class UIListViewControl : UIElementControl
	{
		/// <summary>
		/// Same element instance that is handed to the base constructor; every property and event
		/// below forwards to it, so wrapper and element never hold separate state.
		/// </summary>
		internal UIListView m_listView;

		/// <summary>
		/// Provides a new instance of UIListViewControl.
		/// </summary>
		/// <param name="ctrl">Underlying UIControl instance</param>
		public UIListViewControl(UIListView ctrl)
			: base(ctrl)
		{
			// Cached with its concrete type so the forwarders can reach list-view members without
			// casting the base element each time.
			m_listView = ctrl;
		}
		#region Properties
		/// <summary>
		/// Gets or sets the background color of the selected item.
		/// </summary>
		[Category("Appearance"), Description("Sets selection background color.")]
		public Color SelectedBackColor
		{
			get { return m_listView.SelectedBackColor; }
			set { m_listView.SelectedBackColor = value; }
		}

		/// <summary>
		/// Gets or sets the foreground color of the selected item.
		/// </summary>
		[Category("Appearance"), Description("Sets selection text color.")]
		public Color SelectedForeColor
		{
			get { return m_listView.SelectedForeColor; }
			set { m_listView.SelectedForeColor = value; }
		}

		/// <summary>
		/// Gets or sets the font of the selected item.
		/// </summary>
		[Category("Appearance"), Description("Sets selection text font.")]
		public Font SelectedFont
		{
			get { return m_listView.SelectedFont; }
			set { m_listView.SelectedFont = value; }
		}

		/// <summary>
		/// Gets or sets scroll position.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Point ScrollPosition
		{
			// Hidden from the designer and not serialized, so the position is only ever set at run
			// time; a value set in the designer would not survive reload.
			get { return m_listView.ScrollPosition; }
			set { m_listView.ScrollPosition = value; }
		}

		/// <summary>
		/// Gets or sets the physical friction that influences the speed of scrolling.
		/// </summary>
		[Category("Scrollbars"), Description("Specifies the physical friction that influences the speed of scrolling.")]
		public int TouchScrollFriction
		{
			get { return m_listView.TouchScrollFriction; }
			set { m_listView.TouchScrollFriction = value; }
		}

		/// <summary>
		/// Gets a parametric value for touch scroll.
		/// </summary>
		[Category("Scrollbars"), Description("Parametric value for touch scroll.")]
		public int TouchScrollSensitivity
		{
			get { return m_listView.TouchScrollSensitivity; }
			set { m_listView.TouchScrollSensitivity = value; }
		}

		/// <summary>
		/// Gets or sets the bounce mode on document edges.
		/// </summary>
		[Category("Scrollbars"), Description("Specifies the bounce mode on document edges.")]
		public BounceMode BounceMode
		{
			get { return m_listView.BounceMode; }
			set { m_listView.BounceMode = value; }
		}

		/// <summary>
		/// Gets or sets whether the scroll bars are automatically hidden.
		/// </summary>
		/// <remarks><para>Use the <see cref="P:Renvaren.UIElements.UIElementControl.ScrollBarsVisibility"/> property to specify
		/// which scroll bars are displayed.</para></remarks>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Obsolete("Use property \"ScrollBarsMode=ScrollBarsMode.AutoHide\" instead of \"AutoHideScrollers\" ", false)]
			public bool AutoHideScrollers
		{
			// Reports true only for AutoHide; FlatStyle also reads as false, so getting and
			// setting this back can turn FlatStyle into AlwaysVisible.
			get { return m_listView.ScrollBarsMode == ScrollBarsMode.AutoHide; }
			// False maps to AlwaysVisible, not to the previous mode, so setting false discards
			// FlatStyle.
			set { m_listView.ScrollBarsMode = value ? ScrollBarsMode.AutoHide : ScrollBarsMode.AlwaysVisible; }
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
			get { return m_listView.ScrollBarsMode; }
			set { m_listView.ScrollBarsMode = value; }
		}
		/// <summary>
		/// Gets or sets which scroll bars are visible.
		/// </summary>
		[Category("Scrollbars")]
		public ScrollBars ScrollBarsVisibility
		{
			get { return m_listView.ScrollBarsVisibility; }
			set { m_listView.ScrollBarsVisibility = value; }
		}

		/// <summary>
		/// Gets or sets horizontal scroll bar size.
		/// </summary>
		[Category("Scrollbars")]
		public int HorizontalScrollBarSize
		{
			get { return m_listView.HorizontalScrollBarSize; }
			set { m_listView.HorizontalScrollBarSize = value; }
		}

		/// <summary>
		/// Gets or sets vertical scroll bar size in touch mode.
		/// </summary>
		[Category("Scrollbars")]
		public int VerticalScrollBarSize
		{
			get { return m_listView.VerticalScrollBarSize; }
			set { m_listView.VerticalScrollBarSize = value; }
		}

		/// <summary>
		/// Occurs when the selected element is going to be changed.
		/// </summary>
		public event SelectedIndexChangingEventHandler SelectedIndexChanging
		{
			// The handler is attached to the element itself, so the sender seen by subscribers is
			// whatever the element passes, not this wrapper.
			add { m_listView.SelectedIndexChanging += value; }
			remove { m_listView.SelectedIndexChanging -= value; }
		}
		/// <summary>
		/// Occurs when the selected element has changed.
		/// </summary>
		public event SelectedIndexChangedEventHandler SelectedIndexChanged
		{
			add { m_listView.SelectedIndexChanged += value; }
			remove { m_listView.SelectedIndexChanged -= value; }
		}
		#endregion

		#region Brush properties
		/// <summary>
		/// Gets the appearance of the disabled element.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public UIBrush DisabledBackground
		{
			// Read-only and hidden here, so the designer neither shows nor serializes the brush;
			// it can still be changed through the returned object.
			get { return base.DisabledBackground; }
		}

		/// <summary>
		/// Gets the appearance of the focused element.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public UIBrush FocusedBackground
		{
			get { return base.FocusedBackground; }
		}
		#endregion
	}
}
