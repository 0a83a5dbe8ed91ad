/*
 * Grid size units for reports: Auto, Pixel or Star.
 */
namespace Renvaren.Report
{
	public enum GridUnitType
	{
		Auto,
		Pixel,
		Star
	}
}
