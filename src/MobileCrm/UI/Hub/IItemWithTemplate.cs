/*
 * Gives an item's template index and its template index when selected.
 */
namespace MobileCrm.UI.Hub
{
	public interface IItemWithTemplate
	{
		int TemplateIndex { get; }
		int SelectedTemplateIndex { get; }
	}
}
