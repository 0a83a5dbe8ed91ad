using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;

using Renvaren.UIElements.Controls;

namespace Renvaren.UIElements.Controls.Design
{
	/// <summary>
	/// Provides a Designer class for use with the option view control.
	/// </summary>
	public class UIOptionViewControlDesigner : UIElementControlDesigner
	{		

		/// <summary>
		/// Class constructor
		/// </summary>
		public UIOptionViewControlDesigner()
		{
		}


		/// <summary>
		/// Performs the initialization of a new UIControl object
		/// </summary>
		/// <param name="defaultValues"></param>
		public override void InitializeNewComponent(System.Collections.IDictionary defaultValues)
		{			
			base.InitializeNewComponent (defaultValues);
			if (Component != null) 
			{
				// Defaults are added only for a freshly dropped control. InitializeNewComponent
				// does not run when an existing form is loaded, so saved content is never doubled.
				AddDefaultOptionItems();
			}
		}

		/// <summary>
		/// Called to add default list items that are not editable by CollectionEditor in design mode.
		/// </summary>
		protected virtual void AddDefaultOptionItems()
		{
			// Properties are found by name through TypeDescriptor rather than with typed access.
			// If any property or type is missing, the method stops silently and leaves whatever it
			// has added so far.
			PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(Component);
			if (pdc == null) return;
			PropertyDescriptor pdSections = pdc["Sections"];
			if (pdSections == null) return;
			IList sections = pdSections.GetValue(Component) as IList;
			if (sections == null) 
				return;
			// The item types are looked up in the assembly that defines the collection property,
			// so they resolve even when this design assembly cannot reference them directly.
			Type sectionType = pdSections.PropertyType.Assembly.GetType("Renvaren.UIElements.OptionSection");
			if (sectionType == null) 
				return;

			object section = CreateOption(sectionType);
			if (section == null)
				return;
			// The section is added before its items are filled, so on an early return an empty
			// section remains in the list.
			sections.Add(section);
			pdc = TypeDescriptor.GetProperties(section);
			if (pdc == null)
				return;

			PropertyDescriptor pdOptions = pdc["Items"];
			if (pdOptions == null)
				return;
			IList options = pdOptions.GetValue(section) as IList;
			if (options == null) 
				return;

			// Items are added in a fixed order: label, check box, then switch button. Any type
			// that cannot be found or created is skipped, and the rest are still added.
			Type type = pdOptions.PropertyType.Assembly.GetType("Renvaren.UIElements.OptionLabel");
			if (type != null)
			{
				IComponent option = CreateOption(type);
				if (option != null)
				{
					options.Add(option);
				}
			}
			type = pdOptions.PropertyType.Assembly.GetType("Renvaren.UIElements.OptionCheckBox");
			if (type != null)
			{
				IComponent option = CreateOption(type);
				if (option != null)
				{
					options.Add(option);
				}
			}
			type = pdOptions.PropertyType.Assembly.GetType("Renvaren.UIElements.OptionSwitchButton");
			if (type != null)
			{
				IComponent option = CreateOption(type);
				if (option != null)
				{
					options.Add(option);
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
				IList sections = this.Sections;
				if (sections != null)
				{
					object[] components = new object[sections.Count];
					for (int i = 0; i < sections.Count; i++)
					{
						// The sections are returned in reverse order, so the last section comes
						// first. Components[0] holds sections[Count-1]; for three sections the
						// order is 2, 1, 0.
						components[i] = sections[sections.Count - i - 1];
					}
					return components;
				}
				return base.AssociatedComponents; 
			}
		}

		/// <summary>
		/// The designed panel's collection of sections.
		/// </summary>
		public IList Sections
		{
			get
			{
				PropertyDescriptor pd = TypeDescriptor.GetProperties(Component)["Sections"];
				if (pd != null)
				{
					return pd.GetValue(Component) as IList;
				}
				return null;
			}
		}

		/// <summary>
		/// Creates instance of UIOption by selected type.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		private IComponent CreateOption(Type type)
		{
			IComponent option = this.DesignerHost.CreateComponent(type);
			// The new component's own designer is run so that it gets its default values, just as
			// if it had been dropped from the toolbox.
			IComponentInitializer initializer = this.DesignerHost.GetDesigner(option) as IComponentInitializer;
			if (initializer != null)
			{
				initializer.InitializeNewComponent(null);
			}
			return option;
		}
	}

}
