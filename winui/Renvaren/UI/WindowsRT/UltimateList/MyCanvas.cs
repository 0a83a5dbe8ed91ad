/*
 * Holds a list item's layout bounds and template hash, plus a Canvas subclass that measures
 * exactly like Canvas.
 */
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Renvaren.UI.WindowsRT.UltimateList;

public class ListItemLayout
{
	public Rect Bounds;

	public int TemplateHash;

	/// <summary>
	/// Returns Y when vertical and X otherwise, so code measuring along the scroll axis works for
	/// either orientation. Bottom mirrors this with Bottom or Right.
	/// </summary>
	public double Top(bool isVertical)
	{
		if (isVertical)
		{
			return Bounds.Y;
		}
		return Bounds.X;
	}

	public double Bottom(bool isVertical)
	{
		if (isVertical)
		{
			return Bounds.Bottom;
		}
		return Bounds.Right;
	}
}

public class MyCanvas : Canvas
{
	/// <summary>
	/// Passes measuring straight to Canvas without changing the size.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize)
	{
		return base.MeasureOverride(availableSize);
	}
}
