/*
 * Settings an editor control exposes for a list source: items, display and value member paths,
 * image base path, selection, and image and content alignment.
 */
using Renvaren.UI;

namespace Renvaren.Controls
{
	public interface IEditorControl
	{
		Renvaren.UI.ComboBoxImageAlignment ImageAlignment { get; set; }
		int SelectedIndex { get; set; }
		object SelectedItem { get; set; }
		ContentAlignment ContentHorizontalAlignment { get; set; }
		object ItemsSource { get; set; }
		string DisplayMemberPath { get; set; }
		string ValueMemberPath { get; set; }
		string ImageBasePath { get; set; }
	}
}
