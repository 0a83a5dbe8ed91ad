using System;

namespace Renvaren.Controls
{
	/// <summary>
	/// A detail item took a new value from its editor.
	/// </summary>
	public class DetailItemValueChangedEventArgs : EventArgs
	{
		public DetailItemValueChangedEventArgs(DetailItem item, object oldValue, object newValue)
		{
			Item = item;
			OldValue = oldValue;
			NewValue = newValue;
		}

		public DetailItem Item { get; }
		public object OldValue { get; }
		public object NewValue { get; }
	}
}
