using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Opening a popup in the main window's XAML tree.
	/// </summary>
	internal static class PopupExtensions
	{
		public static void ShowPopup(this Popup popup, FrameworkElement root)
		{
			if (popup.XamlRoot == null && root != null)
				popup.XamlRoot = root.XamlRoot;
			popup.IsOpen = true;
		}
	}
}
