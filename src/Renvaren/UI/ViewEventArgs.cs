/*
 * Event data carrying the affected view, plus its expanded state for expand events.
 */
using System;

namespace Renvaren.UI
{
	public class ViewExpandedEventArgs : EventArgs
	{
		public bool IsExpanded { get; set; }
		public IView View { get; set; }
	}

	public class HeaderClickEventArgs : EventArgs
	{
		public IView View { get; set; }
	}
}
