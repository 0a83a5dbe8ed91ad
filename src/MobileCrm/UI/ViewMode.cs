/*
 * Modes a view can be shown in; Normal is an alias of Default.
 */
namespace MobileCrm.UI
{
	public enum ViewMode
	{
		Default,
		Relationship,
        Lookup,
		Dashboard,
		Map,
		Calendar,
		Search,
		XamarinView,
		Normal = Default,
	};
}
