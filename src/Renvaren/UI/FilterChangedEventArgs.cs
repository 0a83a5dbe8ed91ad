using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Represents an event object for <see cref="IFilterGroup.Changed"/> event.
	/// </summary>
	public class FilterChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Specifies what changed in the filter (for performance purposes).
		/// </summary>
		public FilterChangeKind Kind { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public FilterChangedEventArgs(FilterChangeKind kind)
		{
			this.Kind = kind;
		}

		/// <summary>
		/// Constant <see cref="EventArgs"/> value used to indicate changed event of type <see cref="FilterChangeKind.TextChanged"/> | <see cref="FilterChangeKind.GroupChanged"/>.
		/// </summary>
		public static FilterChangedEventArgs All = new FilterChangedEventArgs(FilterChangeKind.TextChanged | FilterChangeKind.GroupChanged);
	}
}
