/*
 * Filter view with a caption and filter group, notified of filter changes.
 */
namespace Renvaren.UI.WindowsRT
{
	interface IInternalFilterView
	{
		string Caption { get; }

		FilterGroup FilterGroup { get; }

		event System.EventHandler TitleChanged;

		void OnFilterChanged(FilterChangeKind changeKind);
	}
}
