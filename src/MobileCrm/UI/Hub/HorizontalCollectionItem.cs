/*
 * Wraps a list of entities as one tree node that shows them side by side with a single display
 * template. The constructor turns each entity into a HorizontalItem, which works out its own label
 * and icon through the static helpers on TreeItem. The tree links (sibling, child, expanded) are
 * plain settable properties that the tree-building code fills in.
 */
namespace MobileCrm.UI.Hub
{
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using MobileCrm.Data;
  using Renvaren.Data;

  public class HorizontalCollectionItem: ITreeNode, INotifyPropertyChanged, IItemWithTemplate
  {
      public HorizontalCollectionItem(List<DynamicEntity> entities, int templateIndex)
      {
          // The input list is projected, not kept, so later changes to it do not reach this node.
          Entities = entities.Select(e => new HorizontalItem(e)).ToList();
          TemplateIndex = templateIndex;
      }
      
      public int TemplateIndex { get; set; }
      /// <summary>
      /// Read-only mirror of TemplateIndex, so the selected template always equals the normal one
      /// for this node type.
      /// </summary>
      public int SelectedTemplateIndex { get { return TemplateIndex; } }

      public List<HorizontalItem> Entities { get; private set; }

      public ITreeNode Sibling { get; set; }
      public ITreeNode Child { get; set; }
      public bool IsExpanded { get; set; }

      public event PropertyChangedEventHandler PropertyChanged;

      private void OnPropertyChanged(string propertyName)
      {
        var handler = PropertyChanged;
        if (handler != null)
        {
            handler(this, new PropertyChangedEventArgs(propertyName));
        }
      }
  }
  
  public class HorizontalItem: INotifyPropertyChanged
  {
    public HorizontalItem(IReference entity)
    {
        Entity = entity;
    } 
    
    public IReference Entity { get; private set; }
    
    
    public string Label
    {
        get
        {
            // Only a DynamicEntity with a statuscode attribute in its metadata and a non-null
            // scheduledend shows a date, for example "Mon 14:30". Any other case, including a
            // plain reference, falls back to PrimaryName.
            DynamicEntity e = Entity as DynamicEntity;
            if (e != null && e.Meta["statuscode"] != null)
            {
                var scheduledOn = e.TryGetValue<System.DateTime?>("scheduledend");
                if (scheduledOn != null)
                    return TreeItem.MakePrettyDateLabel((System.DateTime)scheduledOn);
            }
            return Entity.PrimaryName;
        }
    }
    
    public object Icon
    {
        get
        {
            // A full DynamicEntity gets a status-dependent icon name from TreeItem. A bare
            // reference only knows its entity name, so it gets "Now2.<entity>.png".
            DynamicEntity e = Entity as DynamicEntity;
            if (e != null)
                return TreeItem.MakeSecondaryStatusIcon(e);
            return "Now2." + Entity.EntityName + ".png";
        }
    }

    void e_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged("Icon");
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string propertyName)
    {
        var handler = PropertyChanged;
        if (handler != null)
        {
            handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
  }
}
