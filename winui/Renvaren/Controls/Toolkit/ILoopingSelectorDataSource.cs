/*
 * Source that steps forward or back from a given item, holds a selected item and exposes a
 * selection-changed event.
 */
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.Controls.Toolkit
{
	public interface ILoopingSelectorDataSource
	{
		object GetNext(object relativeTo);
		object GetPrevious(object relativeTo);
		object SelectedItem { get; set; }
		event System.EventHandler<SelectionChangedEventArgs> SelectionChanged;
	}
}
