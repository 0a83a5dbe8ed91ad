using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Threading.Tasks;

namespace Renvaren.UI.WindowsRT.CalendarView
{
	/// <summary>
	/// Wraps a card border for one press at a time: shows a pointer-over background while pressed
	/// and reports a short or long press through the callback.
	/// </summary>
	class ClickMonitor
	{
		private Action<Border, Pointer, bool> m_onClick;

		private Func<bool> m_canStart;

		/// <summary>
		/// where the press started.
		/// </summary>
		private Windows.Foundation.Point m_pressPoint;

		/// <summary>
		/// where the press start <see cref="DateTime.UtcNow"/>.
		/// </summary>
		private DateTime m_pressStart;

		/// <summary>
		/// Not null when in pressing
		/// </summary>
		/// <remarks>
		/// This one is not a <see cref="bool"/> because the button can be pressed twice
		/// and in the time of the first press I can go to another page raising released event
		/// </remarks>
		Task m_pressStartedTask;

		/// <summary>
		/// Control that is within the border when the pressing started.
		/// </summary>
		Microsoft.UI.Xaml.UIElement m_child;

		/// <summary>
		/// The monitor is kept alive only by the PointerPressed handler on the target, so it lives
		/// as long as that subscription.
		/// </summary>
		public static void Install(Border target, Func<bool> canStart, Action<Border, Pointer, bool> onClick)
		{
			var res = new ClickMonitor();
			res.m_onClick = onClick;
			res.m_canStart = canStart;
			target.PointerPressed += res.back_PointerPressed;
		}

		void back_PointerMoved(object sender, PointerRoutedEventArgs e)
		{
			// Without intermediate points there is no position to compare against, so the press is
			// ended without reporting a click.
			var points = e.GetIntermediatePoints(null);
			if (points == null || points.Count == 0)
			{
				PressFinished((Border)sender, e.Pointer);
				return;
			}
			var actualPoint = points[0].Position;
			// Moving more than 10 units away on either axis from the press point cancels the
			// press, so a drag is never reported as a click.
			var cancelArea = 10;
			if (Math.Abs(m_pressPoint.X - actualPoint.X) > cancelArea || Math.Abs(m_pressPoint.Y - actualPoint.Y) > cancelArea)
			{
				PressFinished((Border)sender, e.Pointer);
			}
		}

		/// <summary>
		/// Unhooks move and release before the null check, so handlers are removed even when the
		/// press already ended. The callback runs only when longTap has a value, which makes
		/// cancellation silent.
		/// </summary>
		private void PressFinished(Border border, Pointer pointer, bool? longTap = null)
		{
			border.PointerMoved -= back_PointerMoved;
			border.PointerReleased -= back_PointerReleased;
			if (m_pressStartedTask != null)
			{
				// Clearing the task first makes a pending delay from this press see a mismatch and
				// skip its long-press report.
				m_pressStartedTask = null;
				((Border)((Border)border).Child).Child = null;
				border.Child = m_child;
				if (longTap.HasValue)
					m_onClick(border, pointer, longTap.Value);
			}
		}

		void back_PointerReleased(object sender, PointerRoutedEventArgs e)
		{
			if (m_pressStartedTask != null)
			{
				var border = (Border)sender;
				// A release more than 1000 ms after the press passes true, the same flag the delay
				// path uses for a long press.
				var isTap = (DateTime.UtcNow - m_pressStart).TotalMilliseconds > 1000;
				PressFinished(border, e.Pointer, isTap);
			}
		}

		async void back_PointerPressed(object sender, PointerRoutedEventArgs e)
		{
			// A refusing canStart leaves the card untouched and subscribes nothing.
			if (m_canStart != null && !m_canStart())
				return;
			var border = (Border)sender;
			//Hack, how to implement it properly with templating in new UWP
			if (m_pressStartedTask == null)
			{
				m_child = border.Child;
				// The original child must be detached before it can be placed in the highlight border,
				// since an element can have only one parent.
				border.Child = null;
				var back = new Border(){Background = Platform.AppStyle.PointerOverBackground};
				back.Child = m_child;
				border.Child = back;
				border.PointerMoved += back_PointerMoved;
				border.PointerReleased += back_PointerReleased;
			}
			// Assumes at least one intermediate point on press, otherwise indexing throws.
			m_pressPoint = e.GetIntermediatePoints(null)[0].Position;
			m_pressStart = DateTime.UtcNow;
			// Storing this delay in the field and comparing it after the await means only the
			// latest press can fire a long press. A release, a move cancel or a newer press
			// replaces or clears the field.
			var delayTask = Task.Delay(1000);
			m_pressStartedTask = delayTask;
			await delayTask;
			if (m_pressStartedTask == delayTask)
				PressFinished(border, e.Pointer, true);
		}
	}
}
