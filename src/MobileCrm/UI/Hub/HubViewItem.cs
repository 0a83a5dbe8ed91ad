/*
 * Tree nodes with fixed content. StaticTreeItem wraps any bound object together with a display
 * template index. MapStaticTreeItem adds separate map and weather bindings. Each binding setter
 * raises a change notification so bound views refresh.
 */
namespace MobileCrm.UI.Hub
{
  using System;
  using System.ComponentModel;
  using Renvaren.Data;

  public class StaticTreeItem: ITreeNode, INotifyPropertyChanged, IItemWithTemplate
  {
    private Object m_binding;

    public StaticTreeItem(Object binding, int templateIndex)
    {
        this.Binding = binding;
        this.TemplateIndex = templateIndex;
        // SelectedTemplateIndex starts out equal to TemplateIndex but is settable on its own, so a
        // selected node can use a different template.
        this.SelectedTemplateIndex = templateIndex;
    }
    
    public int TemplateIndex { get; set; }
    public int SelectedTemplateIndex { get; set; }
    
    public Object Binding
    {
        get { return m_binding; }
        set
        {
            m_binding = value;
            // This setter does no equality check, so assigning the same object again still
            // notifies and refreshes the view.
            this.OnPropertyChanged("Binding");
        }
    }

    public ITreeNode Sibling { get; set; }
    public ITreeNode Child { get; set; }
    public bool IsExpanded { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
      var handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }

  public class MapStaticTreeItem: StaticTreeItem
  {
      private Object m_mapBinding, m_weatherBinding;
      
      public MapStaticTreeItem(Object binding, int templateIndex):
        base(binding, templateIndex)
      {
      }
      
      public Object MapBinding
      {
          get { return m_mapBinding; }
          set
          {
              m_mapBinding = value;
              this.OnPropertyChanged("MapBinding");
          }
      }
      
      public object WeatherBinding
      {
          get { return m_weatherBinding; }
          set
          {
              m_weatherBinding = value;
              OnPropertyChanged("WeatherBinding");
          }
      }
  }
}
