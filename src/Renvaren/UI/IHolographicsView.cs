/*
 * Contract for a holographic view: it adds and updates holograms at 3D positions, takes
 * screenshots, exports the world map through a callback and imports it from a stream, with
 * matching events.
 */
using System;
using System.IO;

namespace Renvaren.UI
{
	public interface IHolographicsView : IView
	{
		void RequestAddHologram(string title, Guid id);

		IVisualHologram AddHologram(IView view, string title, bool readOnly, float x, float y, float z, bool animate);
		void UpdateHologram(IVisualHologram hologram, IView view);
		Stream GetScreenshot();
		void GetWorldMap(Action<Stream> resultCallback);
		void SetWorldMap(Stream worldMap);

		event EventHandler<AddHologramEventArgs> HologramAdded;
		event EventHandler<HologramEventArgs> HologramDeleted;
		event EventHandler<HologramEventArgs> EditHologram;
		event EventHandler WorldMapLoaded;
	}
}
