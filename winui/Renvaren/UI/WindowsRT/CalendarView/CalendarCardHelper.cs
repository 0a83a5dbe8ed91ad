using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Renvaren.Controls;

namespace Renvaren.UI.WindowsRT.CalendarView
{
	internal static class CalendarCardHelper
	{
		/// <summary>
		/// Create text box containing given text in given font.
		/// </summary>
		/// <param name="size">Could be relative similar to PhoneControl</param>
		public static Renvaren.Controls.PhoneTextControl CreatePhoneText(string text, Windows.UI.Text.FontWeight weight,
			double size, Microsoft.UI.Xaml.Media.Brush foreground, object dataContext, Microsoft.UI.Xaml.Input.KeyEventHandler onKeyUp)
		{
			// Not hit-test visible, so pointer input falls through to the card border, while
			// IsTabStop keeps it reachable by keyboard.
			var tb = new PhoneTextControl
			{
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalContentAlignment = HorizontalAlignment.Left,
				Foreground = foreground,
				IsHitTestVisible = false,
				FontSize = size,
				FontWeight = weight,
				IsTabStop = true,
				UseSystemFocusVisuals = true,
				Text = text,
				Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 2), //Space inbetween the text in the event card
				TextTrimming = TextTrimming.CharacterEllipsis,
				DataContext = dataContext,
			};
			tb.KeyUp += onKeyUp;
			return tb;
		}

		/// <summary>
		/// Hides the bottom row, then the middle row, of a three-row card when the grid is too
		/// short. Grids with another row count, or with no middle or bottom element, are left
		/// unchanged.
		/// </summary>
		public static void UpdateCardVisibility(Grid grid)
		{
			// Returns total height (Actual + Margin) of the element, or 0 if null
			double GetTotalHeight(FrameworkElement el)
			{
				if (el == null)
				{
					return 0;
				}

				return el.ActualHeight + el.Margin.Top + el.Margin.Bottom;
			}

			if (grid.RowDefinitions.Count != 3)
			{
				return;
			}

			FrameworkElement top = null;
			FrameworkElement middle = null;
			FrameworkElement bottom = null;

			// If several children share a row, the last one wins.
			foreach (FrameworkElement element in grid.Children)
			{
				var row = Grid.GetRow(element);
				if (row == 0)
				{
					top = element;
				}
				if (row == 1)
				{
					middle = element;
				}
				if (row == 2)
				{
					bottom = element;
				}
			}

			if (middle == null || bottom == null)
			{
				return;
			}

			// These include margins
			var topHeight = GetTotalHeight(top);
			var bottomHeight = GetTotalHeight(bottom);
			var middleMargin = middle.Margin.Top + middle.Margin.Bottom;

			var gridTotalHeight = grid.ActualHeight;
			// Example: grid 60, top 20, bottom 18, middle margins 2 gives 20 left. With font size
			// 14 the minimum is 17.5, so both rows stay visible.
			var remainingHeight = gridTotalHeight - topHeight - bottomHeight - middleMargin;

			// Minimum height required for a single line of text + spacing
			var minNeededHeight = ((PhoneTextControl)middle).FontSize * 1.25;

			// The middle element must be a PhoneTextControl, otherwise the cast above throws.
			bool enoughSpaceForBottom = remainingHeight >= minNeededHeight;

			// Bottom should be visible ONLY if enough space actually exists
			bottom.Visibility = enoughSpaceForBottom ? Visibility.Visible : Visibility.Collapsed;

			// Middle stays visible as long as there's space for the top item
			middle.Visibility = enoughSpaceForBottom
				? Visibility.Visible
				: (gridTotalHeight - topHeight >= minNeededHeight
					? Visibility.Visible
					: Visibility.Collapsed);
		}
	}
}
