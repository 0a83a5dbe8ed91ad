using System;

namespace MobileCrm.Data.Online;

/// <summary>
/// Offers methods needed for background processing.
/// </summary>
public interface IBackgroundManager
{
	/// <summary>
	/// Invokes the callback on main thread
	/// </summary>
	/// <param name="callback">Callback to be invoked on main thread</param>
	/// <param name="context">Context passed to <paramref name="callback"/> as parameter</param>
	void InvokeOnMainThread(Action<object> callback, object context);

	/// <summary>
	/// Marks the start of long-running task
	/// </summary>
	/// <param name="notifySleep">Action to be invoked just before time limit for background task runs out</param>
	/// <returns>Returns taskID which is used to mark the end of the task</returns>
	Int64 OnBeginBackgroundThread(Action notifySleep);

	/// <summary>
	/// Marks the end of long-running task
	/// </summary>
	/// <param name="taskId">ID of the task which is used to properly mark the end of the task</param>
	void OnEndBackgroundThread(Int64 taskId);
}
