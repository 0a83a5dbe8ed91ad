/*
 * XML layout classes: a Group holds named View elements, each of which holds EntityView elements.
 * BaseHubView carries the entity and view attributes shared by views and items, plus runtime
 * template state that is never serialized.
 */
namespace MobileCrm.UI.Hub
{
  using System.Collections.Generic;
  using System.Xml.Serialization;
  
  public class HubViewGroup
  {
     public HubViewGroup()
     {
         Views = new List<HubViewCollection>();
     }
     
      [XmlAttribute("name")]
      public string Name { get; set; }

      [XmlElement("View")]
      public List<HubViewCollection> Views { get; set; }
  }

  public class HubViewCollection
  {
     public HubViewCollection()
     {
         Views = new List<HubView>();
     }
  
      [XmlAttribute("name")]
      public string ViewName { get; set; }
  
      [XmlElement("EntityView")]
      public List<HubView> Views { get; set; }
  }

  public class HubView : BaseHubView
  {
      [XmlAttribute("sort")]
      public string SortProperty { get; set; }
  }

  public class BaseHubView
  {
      [XmlAttribute("entity")]
      public string EntityName { get; set; }
      [XmlAttribute("view")]
      public string ViewName { get; set; }

      /// <summary>
      /// Runtime-only state that XML neither reads nor writes; it starts at 0 and is set back to 0
      /// by the ClearCache methods.
      /// </summary>
      [XmlIgnore]
      public int TemplateIndex { get; set; }
      [XmlIgnore]
      public object TemplateSelector;
  }
}
