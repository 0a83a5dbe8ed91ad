namespace MobileCrm.UI.RoutePlan
{
	/// <summary>
	/// Indexes of the route planner's rules (its script array: added, completed).
	/// </summary>
	internal static class RouteScript
	{
		public const int OnAdded = 0;
		public const int OnCompleted = 1;
	}
}
