/*
 * Pins a secondary Start tile for an entity. Its logo is a custom image under
 * Platform.Instance.CustomImagePath when that file exists; otherwise it is the packaged image for
 * the entity, or a generic Entity image when the image provider has none.
 */
using System;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Windows.UI.StartScreen;
using Windows.Storage;
using System.IO;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT.Services;

internal class LiveTileService : ILiveTileService
{
	public void Create(string entityName, Guid entityId, string label, string args)
	{
		Uri uri = null;
		string path = "/Images.MonoTouch/Home/" + entityName + "@2x.png";
		string customImagePath = Platform.Instance.CustomImagePath;
		if (!string.IsNullOrEmpty(customImagePath))
		{
			string imagePath = customImagePath + "/Home/" + entityName + ".png";
			if (File.Exists(imagePath))
			{
				string localFolderPath = ApplicationData.Current.LocalFolder.Path;
				imagePath = imagePath.Substring(localFolderPath.Length);
				uri = new Uri("ms-appdata:///local" + imagePath.Replace('\\', '/'));
			}
		}
		if (uri == null)
		{
			// The provider lookup only decides between the entity's @2x image and the generic one;
			// the URI itself is still built from the package path.
			ImageSource image = BaseForm.ImageProvider.GetImage("Home", entityName);
			if (image == null)
			{
				path = "/Images.MonoTouch/Home/Entity@2x.png";
			}
			uri = new Uri("ms-appx://" + path);
		}
		// The "N" format writes the Guid as 32 hex digits without hyphens, so the same entity
		// always gets the same tile id.
		SecondaryTile secondaryTile = new SecondaryTile("net.renvaren.mobilecrm." + entityId.ToString("N"), label, args, uri, TileSize.Default);
		secondaryTile.VisualElements.ShowNameOnSquare150x150Logo = true;
		secondaryTile.VisualElements.ShowNameOnSquare310x310Logo = true;
		secondaryTile.VisualElements.ShowNameOnWide310x150Logo = true;
		PrvCreateOrDelete(secondaryTile);
	}

	private async void PrvCreateOrDelete(SecondaryTile tile)
	{
		await tile.RequestCreateAsync();
	}
}
