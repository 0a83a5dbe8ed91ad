using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// The application of this platform: it keeps the main window and its UI dispatcher, runs work
	/// on the UI thread and ties dialogs and pickers to the main window.
	/// </summary>
	public class BaseApplication : Application
	{
		static Window s_window;
		static DispatcherQueue s_dispatcher;

		/// <summary>The application's state as the platform reports it (foreground, background, ...).</summary>
		public static ApplicationState ApplicationState { get; set; }

		/// <summary>Makes the window the application's main window (its content is the root frame).</summary>
		public static void SetCurrentWindow(Window window)
		{
			s_window = window;
			s_dispatcher = window.DispatcherQueue;
		}

		public static Window GetCurrentWindow() => s_window;

		public static Frame GetRootFrame() => s_window?.Content as Frame;

		public static IntPtr GetCurrentWindowHandle() => WinRT.Interop.WindowNative.GetWindowHandle(s_window);

		static bool HasThreadAccess => s_dispatcher == null || s_dispatcher.HasThreadAccess;

		public static void RunOnUIThread(Action action)
		{
			if (HasThreadAccess)
				action();
			else
				s_dispatcher.TryEnqueue(DispatcherQueuePriority.Normal, () => action());
		}

		/// <summary>Runs the action once the UI thread has nothing more urgent to do.</summary>
		public static void RunOnIdle(Action action)
		{
			if (s_dispatcher == null)
				action();
			else
				s_dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => action());
		}

		/// <summary>Runs the action on the UI thread and returns when it has finished.</summary>
		public static void RunAndWaitOnUIThread(Action action)
		{
			if (HasThreadAccess)
			{
				action();
				return;
			}
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				s_dispatcher.TryEnqueue(DispatcherQueuePriority.Normal, () =>
				{
					try { action(); }
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null)
				throw new InvalidOperationException(error.Message, error);
		}

		/// <summary>
		/// Ties a dialog or picker to the main window: XAML elements get its XamlRoot, WinRT
		/// dialogs and pickers its window handle.
		/// </summary>
		public static void AssociatePopup(object popup)
		{
			if (popup is UIElement element)
				element.XamlRoot = GetRootFrame()?.XamlRoot;
			else if (s_window != null)
				WinRT.Interop.InitializeWithWindow.Initialize(popup, GetCurrentWindowHandle());
		}

		public static void AssociateContentDialog(ContentDialog dialog)
		{
			dialog.XamlRoot = GetRootFrame()?.XamlRoot;
		}
	}
}
