using System;

namespace Renvaren.Controls
{
	/// <summary>
	/// A detail item is about to take a new value from its editor; setting Cancel keeps the old one.
	/// </summary>
	public class DetailItemValueChangingEventArgs : EventArgs
	{
		public DetailItemValueChangingEventArgs(DetailItem item, object oldValue, object newValue)
		{
			Item = item;
			OldValue = oldValue;
			NewValue = newValue;
		}

		public DetailItem Item { get; }
		public object OldValue { get; }
		public object NewValue { get; }
		public bool Cancel { get; set; }
	}
}
