/*
 * Hub layout entry that can nest further Item elements; ClearCache resets the template index on
 * this item and, through recursion, on all of its descendants.
 */
namespace MobileCrm.UI.Hub
{
  using System.Collections.Generic;
  using System.Xml.Serialization;
  
  public class HubItem : BaseHubView
  {
      [XmlAttribute("property")]
      public string PropertyName { get; set; }
      [XmlAttribute("parent")]
      public bool IsParent { get; set; }

      [XmlElement("Item")]
      public List<HubItem> Children { get; set; }

      public void ClearCache()
      {
          TemplateIndex = 0;
          if(Children != null)
          {
              foreach(HubItem hi in Children)
                  hi.ClearCache();
          }
      }
  }
}
