using System.Collections.Generic;
using System.ComponentModel;

namespace MobileCrm
{
	/// <summary>
	/// A BindingList that can add a range of items with one reset notification.
	/// </summary>
	public class BindingListEx<T> : BindingList<T>
	{
		public BindingListEx()
		{
		}

		public BindingListEx(bool raiseListChangedEvents)
		{
			RaiseListChangedEvents = raiseListChangedEvents;
		}

		public void AddRange(IEnumerable<T> items)
		{
			bool raise = RaiseListChangedEvents;
			RaiseListChangedEvents = false;
			try
			{
				foreach (var item in items)
					Add(item);
			}
			finally
			{
				RaiseListChangedEvents = raise;
			}
			if (raise)
				ResetBindings();
		}
	}
}
