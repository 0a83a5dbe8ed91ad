/*
 * Host services for workflow code: messages, error reports, a wait indicator returned as
 * IDisposable, a choice dialog with a callback, and running actions on the UI thread.
 */
using System;

namespace MobileCrm.UI.Workflow
{
	public interface IExternalActions
	{
		void SayText(string text);
		void SayError(Exception exception);
		void SayLocalizedText(string msgId);
		IDisposable ShowLocalizedWait(string titleId);
		void MessageBox(Action<int> callback, string title, string defaultText, string[] items);
		void InvokeOnUIThread(Action<object> action, object parameter);
	}
}
