using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using Renvaren.UIElements.Controls.Design;

namespace Renvaren.UIElements.Controls
{
	/// <summary>
	/// UIRollerPanel control with rich capabilities of the UIElements such as text formatting, scrolling and idle event handling.
	/// <para>This control can not be used in the Forms Designer, you must use the UIPageDesigner to design the page.</para>
	/// </summary>
	[Designer(typeof(UIRollerPanelControlDesigner), typeof(IDesigner)), Docking(DockingBehavior.Never)]
	public class UIRollerPanelControl : UIElementControl
	{
		/// <summary>
		/// Set by both constructors before any member can run, so the forwarders below never see it
		/// unset.
		/// </summary>
		internal UIRollerPanel m_rollerPanel;
		internal UIRollerPanelControl(UIRollerPanel ctrl) :
			base(ctrl)
		{
			// Internal constructor lets library code wrap an existing panel instead of creating
			// one.
			m_rollerPanel = ctrl;
		}
		/// <summary>
		/// Provides a new instance of UIRollerPanelControl.
		/// </summary>
		public UIRollerPanelControl()
			: base(new UIRollerPanel())
		{
			// The cast assumes the base exposes the panel passed in as UIControl.
			m_rollerPanel = (UIRollerPanel)UIControl;
		}

		#region Properties
		/// <summary>
		/// Gets the roller panel.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public UIRollerPanel RollerPanel
		{
			// Exposes the live element, so changes made through it bypass these forwarders but
			// affect the same state.
			get { return m_rollerPanel; }
		}
		/// <summary>
		/// Gets collection of rollers.
		/// </summary>
		[Category("Roller"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public UIRollerPanel.UIRollerCollection Rollers
		{
			// Content serialization makes the designer write out each roller into the existing
			// collection; there is no setter.
			get { return m_rollerPanel.Rollers; }
		}

		/// <summary>
		/// Specifies the physical friction that influences the speed of scrolling.
		/// </summary>
		[Description("Specifies the physical friction that influences the speed of scrolling (Default is 10)."), Category("Scrollbars")]
		public int TouchScrollFriction
		{
			// Description states a default of 10, which comes from the element, not from this
			// wrapper.
			get { return m_rollerPanel.TouchScrollFriction; }
			set { m_rollerPanel.TouchScrollFriction = value; }
		}

		/// <summary>
		/// Gets or sets whether the roller titles are revealed.
		/// </summary>
		[Category("Appearance - Roller Titles"), Description("Show or hide roller's title")]
		public bool ShowRollerTitles
		{
			get { return m_rollerPanel.ShowRollerTitles; }
			set { m_rollerPanel.ShowRollerTitles = value; }
		}
		/// <summary>
		/// Set roller's title background color.
		/// </summary>
		[Category("Appearance - Roller Titles"), Description("Set roller's title background color.")]
		public Color TitleBackColor
		{
			get { return m_rollerPanel.TitleBackColor; }
			set { m_rollerPanel.TitleBackColor = value; }
		}
		/// <summary>
		/// Set roller's title fore color.
		/// </summary>
		[Category("Appearance - Roller Titles"), Description("Set roller's title fore color.")]
		public Color TitleForeColor
		{
			get { return m_rollerPanel.TitleForeColor; }
			set { m_rollerPanel.TitleForeColor = value; }
		}
		/// <summary>
		/// Set roller's title font.
		/// </summary>
		[Category("Appearance - Roller Titles"), Description("Set roller's title font.")]
		public Font TitleFont
		{
			get { return m_rollerPanel.TitleFont; }
			set { m_rollerPanel.TitleFont = value; }
		}
		/// <summary>
		/// Get or set appearance of the roller background.
		/// </summary>
		[Category("Appearance - Roller"), Description("Get or set appearance of the roller background.")]
		public UIBrush RollerBackground
		{
			// Same brush object as the element holds, so editing it changes the panel directly.
			get { return m_rollerPanel.RollerBackground; }
			set { m_rollerPanel.RollerBackground = value; }
		}
		/// <summary>
		/// Sets touch picker's selection text color.
		/// </summary>
		[Category("Appearance - Roller"), Description("Sets touch picker's selection text color.")]
		public Color SelectedForeColor
		{
			get { return m_rollerPanel.SelectedForeColor; }
			set { m_rollerPanel.SelectedForeColor = value; }
		}

		/// <summary>
		/// Gets or sets the minimum size of the cell.
		/// </summary>
		[Category("Roller")]
		public Size CellMinimumSize
		{
			get { return m_rollerPanel.CellMinimumSize; }
			set { m_rollerPanel.CellMinimumSize = value; }
		}

		#region Events
		/// <summary>
		/// Occurs when selection has changed in some of the rollers.
		/// </summary>
		public event EventHandler SelectionChanged
		{
			add { m_rollerPanel.SelectionChanged += value; }
			remove { m_rollerPanel.SelectionChanged -= value; }
		}
		#endregion
		#endregion

		#region Hidden properties
		/// <summary>
		/// Hidden.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override Color BackColor
		{
			get
			{
				// Overridden only to hide it from the property grid and serialization; behavior is
				// unchanged from the base.
				return base.BackColor;
			}
			set
			{
				base.BackColor = value;
			}
		}
		/// <summary>
		/// Hidden.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new Renvaren.Drawing.GradientColor BackgroundGradient
		{
			get
			{
				// Hidden with new, so it is hidden only when accessed through this type; a
				// base-typed reference still reaches the base member.
				return base.BackgroundGradient;
			}
			set
			{
				base.BackgroundGradient = value;
			}
		}
		/// <summary>
		/// Hidden.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override Image BackgroundImage
		{
			get
			{
				return base.BackgroundImage;
			}
			set
			{
				base.BackgroundImage = value;
			}
		}
		/// <summary>
		/// Hidden.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new ImageLayout BackgroundImageLayout
		{
			get
			{
				return base.BackgroundImageLayout;
			}
			set
			{
				base.BackgroundImageLayout = value;
			}
		}
		/// <summary>
		/// Hidden.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new ImageBrushProperties BackgroundImageProperties
		{
			get
			{
				// Hiding with new does not remove the member; code typed as the base class still
				// sees it.
				return base.BackgroundImageProperties;
			}
			set
			{
				base.BackgroundImageProperties = value;
			}
		}
		/// <summary>
		/// Hidden.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new UIBrush DisabledBackground
		{
			get
			{
				// Hidden and read-only here; the brush object itself can still be changed.
				return base.DisabledBackground;
			}
		}
		/// <summary>
		/// Hidden.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new UIBrush FocusedBackground
		{
			get
			{
				return base.FocusedBackground;
			}
		}

		/// <summary>
		/// Gets padding within the control.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new Thickness Padding
		{
			get
			{
				// Typed as Thickness, so this hides rather than overrides any Padding of the base.
				return base.Padding;
			}
			set
			{
				base.Padding = value;
			}
		}
		#endregion
	}
}
