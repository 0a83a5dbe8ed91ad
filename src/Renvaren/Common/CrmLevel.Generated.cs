#pragma warning disable

namespace Renvaren.Common
{
	public enum CrmLevel
	{
		/// <summary>
		/// The numbers are persisted, so new levels must take new values.
		/// </summary>
		None = 0,
		SystemRequired = 1,
		Required = 2,
		Recommended = 3,
		ReadOnly = 4,
		// Names the callers use for the same levels.
		ApplicationRequired = Required,
		ServerWide = SystemRequired,
	}
}
