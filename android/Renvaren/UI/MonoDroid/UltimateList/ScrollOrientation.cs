/*
 * The two scroll axes; horizontal is zero, which is the default value.
 */
namespace Renvaren.UI.MonoDroid.UltimateList
{
	public enum ScrollOrientation
	{
		Horizontal = 0,
		Vertical,
	}
}
