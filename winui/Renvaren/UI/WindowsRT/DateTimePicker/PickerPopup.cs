using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT.DateTimePicker
{
	/// <summary>
	/// Shows a picker in a light-dismiss popup below (or, without room, above) the element it edits.
	/// </summary>
	public static class PickerPopup
	{
		public static Popup Show(FrameworkElement anchor, FrameworkElement picker, double height)
		{
			var border = new Border
			{
				Child = picker,
				Width = System.Math.Max(anchor.ActualWidth, picker.MinWidth),
				Height = height,
				Background = (SolidColorBrush)Platform.AppStyle.ListBackground,
				BorderBrush = (SolidColorBrush)Platform.AppStyle.ListSeparator,
				BorderThickness = new Thickness(1),
			};
			var popup = new Popup { Child = border, IsLightDismissEnabled = true };
			var root = BaseApplication.GetRootFrame();
			var origin = anchor.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0));
			double top = origin.Y + anchor.ActualHeight;
			// The popup flips above the anchor only when it would run past the bottom of the root
			// frame and there is at least height of room above the anchor. Otherwise it stays
			// below, even if it gets clipped.
			if (root != null && top + height > root.ActualHeight && origin.Y >= height)
				top = origin.Y - height;
			popup.HorizontalOffset = origin.X;
			popup.VerticalOffset = top;
			popup.ShowPopup(root);
			return popup;
		}
	}
}
