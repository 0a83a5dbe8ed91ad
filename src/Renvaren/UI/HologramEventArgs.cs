/*
 * Event data that carries the visual hologram the event concerns.
 */
using System;

namespace Renvaren.UI
{
	public class HologramEventArgs : EventArgs
	{
		public IVisualHologram Hologram;
	}
}
