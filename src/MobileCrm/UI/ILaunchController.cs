using System;
using Renvaren.UI;

namespace MobileCrm.UI
{
	/// <summary>
	/// Members shared by the UI for launching actions, sync, going online, log sending, badges and
	/// Houston calls.
	/// </summary>
	public interface ILaunchController
	{
		IForm Form { get; }

		bool CanRunExternalCommand { get; }

		/// <summary>
		/// Callers check this before calling GoOnline.
		/// </summary>
		bool CanGoOnline();

		void Synchronize();

		void GoOnline();

		/// <summary>
		/// Returns whether the call was dispatched; the result arrives later through
		/// resultCallback.
		/// </summary>
		bool InvokeGlobalIFrameMethod(string method, string parameters, Action<object> resultCallback);

		void ShowHomeItemByName(string name);

		/// <summary>
		/// Sends log to web Service (true) or to CRM 2011 Feedback entity (false).
		/// </summary>
		void SendLog(bool forceWebService);

		/// <summary>
		/// Informs the notification badge system that application badge has been changed.
		/// This causes the interface to be updated.
		/// </summary>
		void OnAppBadgeChanged();

		/// <summary>
		/// Launch Houston call
		/// </summary>
		void InitiateHoustonCall();

		/// <summary>
		/// Handle Houston call action
		/// </summary>
		/// <param name="callId">call id</param>
		/// <param name="chatChannelId">just for compatibility</param>
		/// <param name="args">call type and phone number</param>
		void HandleHoustonCall(Guid callId, string chatChannelId, string args);
	}
}
