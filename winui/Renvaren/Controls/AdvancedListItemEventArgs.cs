using System;
using Microsoft.UI.Xaml;

namespace Renvaren.Controls
{
	/// <summary>
	/// A row of an AdvancedList (and the element inside it, for button clicks).
	/// </summary>
	public class AdvancedListItemEventArgs : EventArgs
	{
		public AdvancedListItemEventArgs(AdvancedListItem item, FrameworkElement source)
		{
			Item = item;
			Source = source;
		}

		public AdvancedListItem Item { get; }
		public FrameworkElement Source { get; }
	}
}
