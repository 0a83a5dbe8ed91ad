/*
 * Forwards every call unchanged to the form given at construction. MessageBox and InvokeOnUIThread
 * add fixed arguments (false and 0) that callers cannot set.
 */
using System;
using Renvaren.UI;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Workflow UI actions carried out on a form.
	/// </summary>
	public class ExternalActions : IExternalActions
	{
		/// <summary>
		/// The field is not checked for null, so a null form only fails at the first call.
		/// </summary>
		readonly IForm m_form;

		public ExternalActions(IForm form)
		{
			m_form = form;
		}

		public void SayText(string text)
		{
			m_form.SayText(text);
		}

		public void SayError(Exception exception)
		{
			m_form.SayError(exception);
		}

		public void SayLocalizedText(string msgId)
		{
			m_form.SayLocalizedText(msgId);
		}

		public IDisposable ShowLocalizedWait(string titleId)
		{
			return m_form.ShowLocalizedWait(titleId);
		}

		public void MessageBox(Action<int> callback, string title, string defaultText, string[] items)
		{
			m_form.MessageBox(callback, title, false, defaultText, items);
		}

		public void InvokeOnUIThread(Action<object> action, object parameter)
		{
			m_form.InvokeOnUIThread(action, parameter, 0);
		}
	}
}
