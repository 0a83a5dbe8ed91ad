/*
 * Side flags as distinct powers of two, so they can be combined with bitwise OR.
 */
namespace Renvaren.UI.MonoDroid
{
	public enum ContinuousEdge
	{
		None = 0,
		Top = 1,
		Right = 2,
		Bottom = 4,
		Left = 8,
	}
}
