/*
 * Adds a property tab to the asset detail form. When configuration parsing reaches a
 * "renvaren_property" section, it builds an AssetPropertyController view and adds both the view
 * and the controller to the form. During initialization it looks for a PropertyLogList, either
 * among the associated views or as the list of a FlipController. Whenever the controller reports
 * changed properties, that list's property filter is refreshed for the current asset. The
 * subscription is made only if the property section was parsed before Initialize runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;

namespace MobileCrm.Controllers.Field
{
	public class AssetForm : DynamicEntityForm<Asset>
	{
        private AssetPropertyController m_propertyController;
        private PropertyLogList m_propertyLogList;

		protected override bool ParseConfigurationLines(string entityName, string line, TextReader reader, int version, IFormTabView dv)
		{
			bool result = base.ParseConfigurationLines(entityName, line, reader, version, dv);
			// This block runs only when the base parser declined the line, so base sections take
			// precedence over this one.
			if (!result && line == "renvaren_property")
			{
                FlexiViewLayout layout = new FlexiViewLayout(null, true, 0);

				line = reader.ReadLine();
                if (line == "@layout")
                {
                    // The line after the layout definition is read and discarded.
                    layout.Parse(reader.ReadLine()); reader.ReadLine();
                }
                reader.ReadLine(); //name
                
                m_propertyController = new AssetPropertyController(Form);
                IView view = m_propertyController.CreateView(Form, "renvaren_property", Localization.GetComponentLabel("fs_asset", "DetailView", "renvaren_property"));

				layout.View = view;
				
				// Configurations from version 7 on have an extra line that carries the tab's icon.
				if (version >= 7)
				{
					((IFormTabView)view).IconName = ParseIconNameFromExtras(reader.ReadLine());
				}
				
				AddViewToForm(view, layout);
				AddController(m_propertyController);
			    
                result = true;
			}

			return result;
		}
		
		protected override void Initialize()
		{
			base.Initialize();

            m_propertyLogList = (PropertyLogList)AssociatedViews.FirstOrDefault(view => view is PropertyLogList);
            if (m_propertyLogList == null)
            {
                FlipController ctrl = (FlipController)Controllers.FirstOrDefault(ctrl2 => { FlipController flip = ctrl2 as FlipController; return flip != null && flip.List is PropertyLogList; } );
                if (ctrl != null)
                {
                    m_propertyLogList = (PropertyLogList)ctrl.List;
                }
            }

            if (m_propertyController != null)
            {
                // The null-conditional handles forms with no PropertyLogList. The asset id is read
                // when the event fires, not when it is subscribed.
                m_propertyController.PropertiesChanged += (s,e) => m_propertyLogList?.UpdatePropertyFilter(this.Entity.Id);
            }
        }
	}
}
