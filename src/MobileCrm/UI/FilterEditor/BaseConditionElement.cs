/*
 * Base for filter condition elements: it holds a link to the parent group and a selection flag,
 * and notifies bound views when the selection changes.
 */
namespace MobileCrm.UI.FilterEditor 
{
  using System.ComponentModel;

  public class BaseConditionElement : INotifyPropertyChanged
  {
      public ConditionGroup Parent { get; set; }

      private bool m_isSelected;
      public bool IsSelected
      {
          get { return m_isSelected; }
          set
          {
              if (m_isSelected != value)
              {
                  m_isSelected = value;
                  // "Item[]" is the name that bindings use for indexer changes, so bindings that
                  // read this element through an indexer re-evaluate when the selection flips.
                  OnPropertyChanged("Item[]");
              }
          }
      }

      protected void OnPropertyChanged(string propertyName)
      {
          PropertyChangedEventHandler handler = PropertyChanged;
          if (handler != null)
              handler(this, new PropertyChangedEventArgs(propertyName));
      }

      public event PropertyChangedEventHandler PropertyChanged;
  }
}
