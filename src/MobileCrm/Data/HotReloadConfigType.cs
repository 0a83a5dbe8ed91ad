/*
 * Configuration kinds counted from zero, except Other, which is pinned to -1.
 */
namespace MobileCrm.Data
{
	public enum HotReloadConfigType
	{
		Form,
		View,
		Dashboard,
		Chart,
		Style,
		Theme,
		Calendar,
		Map,
		RoutePlan,
		Scheduler,
		Other = -1,
	}
}
