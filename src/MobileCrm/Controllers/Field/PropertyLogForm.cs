/*
 * Edits a property log record and keeps its property lookup limited to the properties of the
 * linked asset. Initialize captures the property lookup link and its original views.
 * UpdatePropertiesLookup inserts a filter built by GetFilterString into those views, on load and
 * whenever the object reference changes. Choosing a property loads that property record, so
 * UpdateItemsByPropertyType can show the single value field that matches its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Data;


namespace MobileCrm.Controllers.Field
{
	public class PropertyLogForm : DynamicEntityForm
	{
        private ItemReferenceLink m_propertyItemReferenceLink;
        private string m_propertyViews;

		protected override void Initialize()
		{
			base.Initialize();
            IDetailItemLink lookup = DetailViews.DetailItems.FirstOrDefault(item => item.Name == "renvaren_propertyid") as IDetailItemLink;
            if (lookup != null)
            {
                ItemReferenceLink link = lookup.Handler as ItemReferenceLink;
                // A link whose views already contain a filter is left alone. In that case
                // m_propertyItemReferenceLink stays null and no filtering is applied later.
                if (link != null && (link.Views == null || !link.Views.Contains("<filter")))
                {
                    m_propertyItemReferenceLink = link;
                    m_propertyViews = link.Views;
                }
            }
        }

        protected override void Load(Dictionary<string, object> options)
        {
            base.Load(options);
            UpdatePropertiesLookup();
        }

        private void UpdatePropertiesLookup()
        {
            if (m_propertyItemReferenceLink != null)
            {
                var assetId = EntityInstance.TryGetValue<IReference>("renvaren_objectid");
                // Only asset references get a filter. For other or empty references, the lookup
                // keeps the views it last had.
                if (assetId != null && assetId.EntityName == "fs_asset")
                {
                    string views = m_propertyViews;
                    if (string.IsNullOrEmpty(views))
                    {
                        views = "<extra><actions>0;;0</actions></extra>";
                    }
                    string filter = GetFilterString(assetId.Id);
                    if (!string.IsNullOrEmpty(filter))
                    {
                        // The views string is expected to end with "</extra>", whose 8 characters
                        // are cut off so the filter goes inside it. For example, the default
                        // becomes "<extra><actions>0;;0</actions>" + filter + "</extra>".
                        StringBuilder sb = new StringBuilder(views.Substring(0, views.Length - 8));
                        sb.Append(filter);
                        sb.Append("</extra>");
                        m_propertyItemReferenceLink.SetupAllowedViews(sb.ToString());
                    }
                }
            }
        }

        private string GetFilterString(Guid id)
        { 
            StringBuilder filterBuilder = new StringBuilder();
            // These settings produce a single line with no XML declaration, so the result can be
            // spliced into the views string.
            using (XmlWriter xmlWriter = XmlWriter.Create(filterBuilder, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.None, Indent = false, NewLineOnAttributes = false }))
            {
                xmlWriter.WriteStartDocument();
	            xmlWriter.WriteStartElement("filter");
                    xmlWriter.WriteAttributeString("entity", "renvaren_property");

                    var f = Asset.GetAssetPropertiesFetch(id);
                    if (f != null)
                    {
                        // WriteString escapes the serialized fetch, so it is embedded as text
                        // content of the filter element rather than as child elements.
                        xmlWriter.WriteString(f.Serialize());
                    }
                    
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
            }
            return filterBuilder.ToString();
        }
        
        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            if (item.Name == "renvaren_propertyid") // property lookup
            {
                IReference id = item.Value as IReference;
                if (id != null)
                {
                    // Loading is asynchronous, so the base handler is called from the callback and
                    // the method returns early to avoid calling it twice. The base handler still
                    // runs when the load fails or finds nothing.
                    DynamicRepository.LoadInstanceById(Configuration.Instance.IsOnline, id.EntityName, null, id.Id, (entity, ex) =>
                    {
                        if (ex != null)
                        {
                            Form.SayError(ex);
                        }
                        else if (entity != null)
                        {
                            UpdateItemsByPropertyType(entity);
                        }
                        base.OnDetailViewItemChanged(item);
                    }, () => Form.ShowLocalizedWait("Msg.Loading"));
                    return;
                }
                else
                {
                    // if property does not have any value selected, remove select from list, otherwise value can stay from previously selected property
                    UpdateItemsByPropertyType(null);
                }
            }
            else if (item.Name == "renvaren_objectid")
			{
                UpdatePropertiesLookup();

                // This is skipped before the form is loaded, so a property value loaded with the
                // record is kept. After loading, a newly chosen object clears the previous
                // property.
                if (IsLoaded)
				{
                    EntityInstance.TrySetValue("renvaren_propertyid", null);
				}
			}

			base.OnDetailViewItemChanged(item);
		}

        void UpdateItemsByPropertyType(DynamicEntity propEntity)
        {

            // The empty string matches no field name, so all four value fields are hidden when no
            // property is given.
            string visibleName = string.Empty;
            string unit = null;
            string primaryName = null;
            if (propEntity != null)
            {
                primaryName = propEntity.PrimaryName;
                unit = propEntity.TryGetValue<string>("unit");
                var propType = propEntity.TryGetValue<int?>("propertytype");
                // A property with no type set, or a type outside the four cases, leaves
                // visibleName empty, which hides every value field.
                if (propType.HasValue)
                switch ((PropertyType)propType.Value)
                {
                    case PropertyType.String: visibleName = "rawstringvalue"; break;
                    case PropertyType.Number: visibleName = "rawnumericvalue"; break;
                    case PropertyType.Date: visibleName = "rawdatevalue"; break;
                    case PropertyType.Boolean: visibleName = "rawbooleanvalue"; break;
                }
            }

            // Any of these fields that is absent from the detail view is skipped.
            string[] allRawValues = new string[]{ "rawstringvalue", "rawnumericvalue", "rawdatevalue", "rawbooleanvalue"};
            for (int i = 0; i < allRawValues.Length; ++i)
            {
                string rawName = allRawValues[i];
                IDetailItem item = DetailViews.DetailItems.FirstOrDefault(_item => _item.Name == rawName);
                if (item != null)
            	{
            		if (item.Name == visibleName)
            		{
                        item.IsVisible = true;
                        // The label falls back from the unit, to the property's name, to "Value".
                        // For example, a Number property with unit "kg" shows the numeric field
                        // labelled "kg", and one with no unit is labelled with its primary name.
                        item.Label = string.IsNullOrEmpty(unit) ? (String.IsNullOrEmpty(primaryName) ? "Value" : primaryName) : unit;
            		}
            		else
            		{
                        item.IsVisible = false;
            		}
                }
            }
        }
	}
}
