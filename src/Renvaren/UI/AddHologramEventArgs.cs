/*
 * Event data with a request identifier and an X, Y, Z position.
 */
using System;

namespace Renvaren.UI
{
	public class AddHologramEventArgs : EventArgs
	{
		public Guid RequestId;
		public float X, Y, Z;
	}
}
