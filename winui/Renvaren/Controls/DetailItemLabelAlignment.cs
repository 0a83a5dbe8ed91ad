/*
 * Four label placements for a detail item, one of them BorderTop.
 */
namespace Renvaren.Controls
{
	public enum DetailItemLabelAlignment
	{
		Left,
		Right,
		Top,
		BorderTop
	}
}
