using System;
using System.Text;

namespace Renvaren.UI
{
	/// <summary>
	/// Provides methods for the <c>IView</c> object.
	/// </summary>
	public static class ViewExtensions
	{
		/// <summary>
		/// Returns tab image path for a view.
		/// </summary>
		/// <param name="view">Owner view of the icon.</param>
		/// <returns>Path to tab image.</returns>
		public static string GetTabImagePath(this IView view, char separator = '/', bool selected = false)
		{
			// The returned path joins folder and name with '/', while image existence checks use
			// MakeImagePath, which joins them with '.'.
			string folder = "Tabs";
			string tabName = view.Name;

			// If there is own tab icon name defined use it.
			IFormTabView tabView = view as IFormTabView;
			// A flip view has no icon name of its own, so the icon of its selected tab view is
			// used instead.
			IFlipView flip = view as IFlipView;
			if (tabView == null && flip != null)
				tabView = flip.SelectedView as IFormTabView;

			if (tabView != null && !string.IsNullOrEmpty(tabView.IconName))
			{
				tabName = tabView.IconName;
				// If the icon name begins with standard folder, find the best image name in it.
				if (tabName[0] == '@')
				{
					folder = "Home";
					string s= tabName.Length > 1 ? tabName.Substring(1) : view.Name;
					tabName = ViewExtensions.GetTabImageName("Home", s);
					// in case the icon does not exists use the default image from tabs
					if (!Platform.ImageExists(MakeImagePath(folder, tabName)))
					{
						folder = "Tabs";
						tabName = ViewExtensions.GetTabImageName("Tabs", view.Name);
					}
				}
			}
			// The name goes through GetTabImageName again even after a fallback, so an unknown
			// name still ends up as "General".
			string path = folder + separator + GetTabImageName(folder, tabName) + ".png";
			return selected ? GetSelectedTabImageName(path) : path;
		}

		/// <summary>
		/// Returns full tab image name (without extension).
		/// </summary>
		/// <param name="folder">Name of folder where the image should reside.</param>
		/// <param name="tabName">Base name of tab image (e.g. FilterList)</param>
		/// <returns>Name of tab image.</returns>
		public static string GetTabImageName(string folder, string tabName)
		{
			string result = tabName;
			if (string.IsNullOrEmpty(result))
			{
				result = "General";	// default image
			}
			else if (!Platform.ImageExists(MakeImagePath(folder, result)))
			{
				// remove part of tab name after a period and find an appropriate image
				int index = result.IndexOf('.');
				if (index < 0)
				{
					result = "General";	// default image
				}
				else
				{
					result = result.Substring(0, index);
					if (!Platform.ImageExists(MakeImagePath(folder, result)))
						result = "General";
				}
			}
			return result;
		}

		/// <summary>
		/// Returns name of selected tab icon
		/// </summary>
		/// <param name="unselectedImageName">Image name of unselected tab icon</param>
		public static string GetSelectedTabImageName(this string unselectedImageName)
		{
			if (string.IsNullOrEmpty(unselectedImageName))
				return unselectedImageName;
			int index = unselectedImageName?.EndsWith(".png", StringComparison.OrdinalIgnoreCase) == true 
				? unselectedImageName.Length - 4 : unselectedImageName.Length;
			return new StringBuilder(unselectedImageName).Insert(index, '-').ToString();
		}

		/// <summary>
		/// Returns path of the image based on specified folder and the name of image.
		/// </summary>
		/// <param name="folder">Name of folder (optional, may be empty)</param>
		/// <param name="imageName">Name of the image</param>
		/// <returns>Path to the image (e.g. "Tabs.MyTab.png").</returns>
		public static string MakeImagePath(this string folder, string imageName)
		{
			StringBuilder result = new StringBuilder();
			if (!string.IsNullOrEmpty(folder))
			{
				result.Append(folder);
				result.Append('.');
			}
			result.Append(imageName);
			if (!imageName.EndsWith(".png", StringComparison.Ordinal))
			{
				result.Append(".png");
			}
			return result.ToString();
		}

	}
}
