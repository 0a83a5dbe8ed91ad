using System;

namespace MobileCrm.Util.Events
{
	/// <summary>
	/// Application-wide notifications between the field service forms.
	/// </summary>
	public class EventManager
	{
		static readonly EventManager s_instance = new EventManager();

		public static EventManager getInstance()
		{
			return s_instance;
		}

		/// <summary>
		/// Raised when a note form closes.
		/// </summary>
		public event EventHandler AnnotationFormClosed;

		public void SendAnnotationFormClose()
		{
			AnnotationFormClosed?.Invoke(this, EventArgs.Empty);
		}
	}
}
