using System;


namespace Renvaren.UI
{
	/// <summary>
	/// Represents an event object interface for <see cref="IDetailView.ItemTextClick"/> event.
	/// </summary>
	public class DetailViewItemArgs : EventArgs
	{
		/// <summary>
		/// Event source.
		/// </summary>
		public IDetailItem Item { get; private set; }

		public DetailViewItemArgs(IDetailItem item)
		{
			Item = item;
		}
	}

	/// <summary>
	/// Event data structure for <see cref="IDetailView.ItemTextClick"/> event.
	/// </summary>
	public class DetailViewItemTextClickArgs : DetailViewItemArgs
	{
		/// <summary>
		/// Indicates whether the mouse was hold down to fire this event.
		/// </summary>
		public bool LongPress { get; set; }

		public DetailViewItemTextClickArgs(IDetailItem item) : base(item)
		{
		}
	}

	/// <summary>
	/// Represents an event object for <see cref="IDetailView.ItemValidating"/> event.
	/// </summary>
	public class DetailViewItemValidatingArgs : DetailViewItemArgs
	{
		/// <summary>
		/// The new value of a dispalyed item.
		/// </summary>
		public object NewValue { get; private set; }

		/// <summary>
		/// The old value of a displayed item.
		/// </summary>
		public object OldValue { get; private set; }

		/// <summary>
		/// Set to <see langword="true"/> to reject the new value (and revert to the <see cref="OldValue"/>).
		/// </summary>
		public bool Cancel { get; set; }

		public DetailViewItemValidatingArgs(IDetailItem item, object newValue, object oldValue) : base(item)
		{
			NewValue = newValue;
			OldValue = oldValue;
		}
	}
}
