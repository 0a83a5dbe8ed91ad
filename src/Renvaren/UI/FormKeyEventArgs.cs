using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Event data for Form.KeyDown and Form.KeyUp events.
	/// </summary>
	public class FormKeyEventArgs : EventArgs
	{
		public int KeyData { get; set; }
	}
}
