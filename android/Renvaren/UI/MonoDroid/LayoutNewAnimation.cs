/*
 * Animation kinds for a layout change, where zero means no animation.
 */
namespace Renvaren.UI.MonoDroid
{
	internal enum LayoutNewAnimation
	{
		No = 0,
		Change = 1,
		Move = 2,
		Pop = 3,
	}
}
