/*
 * Picks a template per item, with a flag for selected-state templates.
 */
using Microsoft.UI.Xaml;

namespace Renvaren.Controls
{
  public interface IDataTemplateSelector
  {
		DataTemplate SelectTemplate(object item, DependencyObject container, bool forSelectedState);
  }
}
