using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;

using Renvaren.UIElements;
using Renvaren.UIElements.Controls;
using Renvaren.UIElements.Design;

namespace Renvaren.UIElements.Controls.Design
{
	/// <summary>
	/// Provides a Designer class for use with <see cref="UIRollerPanelControl"/> class
	/// </summary>
	public class UIRollerBaseDesigner: UIElementControlDesigner
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public UIRollerBaseDesigner()
		{
		}

		/// <summary>
		/// Gets or sets the current set of rules for how the adorners are displayed and how the control behaves.
		/// </summary>
		public override System.Windows.Forms.Design.SelectionRules SelectionRules
		{
			get 
			{
				// Top and bottom resize handles are removed so the height cannot be changed by
				// dragging in the designer. Width and moving are still allowed as the base rules
				// permit.
				return base.SelectionRules & ~(System.Windows.Forms.Design.SelectionRules.TopSizeable | System.Windows.Forms.Design.SelectionRules.BottomSizeable);
			}
		}
	}

	/// <summary>
	/// Provides a Designer class for use with <see cref="UIRollerPanelControl"/> class
	/// </summary>
	public class UIRollerPanelControlDesigner : UIRollerBaseDesigner
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public UIRollerPanelControlDesigner ()
		{
		}

		/// <summary>
		/// Performs the initialization of a new UIControl object
		/// </summary>
		/// <param name="defaultValues"></param>
		public override void InitializeNewComponent(System.Collections.IDictionary defaultValues)
		{			
			base.InitializeNewComponent (defaultValues);
			if (Component !=null) 
			{
				PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(Component);
				if (pdc != null)
				{
					PropertyDescriptor pdOptions = pdc["Rollers"];
					if	(pdOptions != null)
					{
						IList rollers = pdOptions.GetValue(Component) as IList;
						UIRollerCollectionEditor editor  = pdOptions.GetEditor(typeof(System.Drawing.Design.UITypeEditor)) as UIRollerCollectionEditor;
						if (rollers != null && editor != null)
						{
							// The item type comes from the collection editor attached to Rollers,
							// so new rollers match what the editor itself would create.
							Type type = editor.ItemType;
							if (type != null)
							{
								// CreateComponent is called on DesignerHost before the null check
								// on the following line, so that check does not guard this call.
								IComponent roller = this.DesignerHost.CreateComponent(type);
								if (this.DesignerHost != null && roller != null)
								{
									IComponentInitializer initializer = this.DesignerHost.GetDesigner(roller) as IComponentInitializer;
									if (initializer != null)
									{
										initializer.InitializeNewComponent(null);
									}
									// The roller is hidden from the component tray, so it can only
									// be reached through the Rollers collection.
									TypeDescriptor.AddAttributes(roller, new Attribute[] {new DesignTimeVisibleAttribute(false)});
									rollers.Add(roller);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets a collection of the components associated with the component being designed.
		/// </summary>
		public override System.Collections.ICollection AssociatedComponents
		{
			get 
			{
				PropertyDescriptor pd = TypeDescriptor.GetProperties(Component)["Rollers"];
				if (pd != null)
				{
					IList rollers = pd.GetValue(Component) as IList;
					if (rollers != null)
					{
						// The live Rollers list is returned as is, not as a copy, so the designer
						// sees rollers in their collection order.
						return rollers;
					}
				}
				return base.AssociatedComponents; 
			}
		}

	}

}
