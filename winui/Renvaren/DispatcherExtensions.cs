using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Renvaren
{
	/// <summary>
	/// Running an action on the UI thread of an element: at once when already there, otherwise
	/// queued to the element's dispatcher.
	/// </summary>
	public static class DispatcherExtensions
	{
		public static void RunOnUIThread(this DependencyObject element, Action action)
		{
			var queue = element.DispatcherQueue;
			if (queue == null || queue.HasThreadAccess)
				action();
			else
				queue.TryEnqueue(DispatcherQueuePriority.Normal, () => action());
		}
	}
}
