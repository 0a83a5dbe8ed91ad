/*
 * Root of the XML hub layout: top-level Item elements become SerializedChildren and Group elements
 * become Views. Deserialize reads the XML and then indexes the items by entity name into Children,
 * which is the only place Children gets filled. ClearCache resets the runtime template indexes on
 * every view and, recursively, on every item.
 */
namespace MobileCrm.UI.Hub
{
  using System.Collections.Generic;
  using System.IO;
  using System.Xml.Serialization;
  
  public class HubDefinition
  {
     public HubDefinition()
     {
         Views = new List<HubViewGroup>();
         Children = new Dictionary<string, HubItem>();
     }
     
      [XmlIgnore]
      public Dictionary<string, HubItem> Children { get; private set; }
      [XmlElement("Item")]
      public List<HubItem> SerializedChildren {get; set; }
      [XmlElement("Group")]
      public List<HubViewGroup> Views { get; set; }
            
      public static HubDefinition Deserialize(TextReader reader)
      {
          HubDefinition hd = (HubDefinition)new XmlSerializer(typeof(HubDefinition)).Deserialize(reader);
          if (hd.SerializedChildren != null)
          {
              foreach (HubItem hi in hd.SerializedChildren)
                  hd.Children[hi.EntityName] = hi;
          }
          return hd;
      }

      public void ClearCache()
      {
          foreach (HubViewGroup hvg in Views)
          {
              foreach (HubViewCollection hvc in hvg.Views)
              {
                  foreach (HubView hv in hvc.Views)
                      hv.TemplateIndex = 0;
              }
          }
          
          foreach (HubItem hi in Children.Values)
              hi.ClearCache();
      }
  }
}
