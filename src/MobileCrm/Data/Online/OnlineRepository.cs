using System;
using System.Collections.Generic;
using System.Threading;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online
{
	/// <summary>
	/// The request queues: online requests run one after another on a background thread against the server's
	/// web service, offline ones on the OfflineRepository thread against the local database. Completion is
	/// reported on the main (UI) thread.
	/// </summary>
	public static class OnlineRepository
	{
		internal static IBackgroundManager m_mgr = new SyncContextBackgroundManager();

		static readonly OfflineRepository s_offline = new OfflineRepository();
		static readonly object s_lock = new object();
		static readonly List<IOnlineRequest> s_online = new List<IOnlineRequest>();
		static bool s_onlineRunning;

		/// <summary>
		/// Takes the calling (UI) thread's synchronization context for the completions; the program calls it at start,
		/// as the report and import threads report through InvokeOnMainThread without a request of the queue.
		/// </summary>
		public static void Initialize()
		{
			((SyncContextBackgroundManager)m_mgr).CaptureContext();
		}

		public static void AddRequest(IOnlineRequest request, bool online = true)
		{
			Initialize();
			if (!online)
			{
				s_offline.PrvAddRequest(request);
				return;
			}
			request.InProgress = true;
			lock (s_lock)
			{
				s_online.Add(request);
				if (!s_onlineRunning)
				{
					s_onlineRunning = true;
					new Thread(OnlineRequestThread) { IsBackground = true }.Start();
				}
			}
		}

		static void OnlineRequestThread()
		{
			ICrmService service = null;
			try
			{
				while (true)
				{
					IOnlineRequest r;
					lock (s_lock)
					{
						if (s_online.Count == 0)
						{
							s_onlineRunning = false;
							return;
						}
						r = s_online[0];
						s_online.RemoveAt(0);
					}
					if (r.Cancel)
						continue;
					try
					{
						if (service == null)
							service = CrmServiceFactory.Connect(Configuration.Instance.Settings, null);
						r.Execute(service);
					}
					catch (Exception e)
					{
						LogException(false, e, false, r);
						r.Exception = e;
					}
					InvokeOnMainThread(OnRequestFinished, r);
				}
			}
			finally
			{
				lock (s_lock)
					s_onlineRunning = false;
				if (service != null)
					service.Dispose();
			}
		}

		public static void OnRequestFinished(object request)
		{
			var r = (IOnlineRequest)request;
			r.InProgress = false;
			r.Completed();
		}

		public static void InvokeOnMainThread(Action<object> callback, object context)
		{
			m_mgr.InvokeOnMainThread(callback, context);
		}

		public static void LogException(bool offline, Exception e, bool fatal, IOnlineRequest request)
		{
			Logger.LogException(new Exception((offline ? "Offline" : "Online") + " request " + (request == null ? "" : request.CallbackName) + (fatal ? " (queue stopped)" : "") + " failed: " + e.Message, e));
		}

		/// <summary>
		/// The URL of the organization the online requests go to.
		/// </summary>
		public static string GetServiceUrl()
		{
			var settings = Configuration.Instance.Settings;
			return settings == null ? null : settings.OrganizationUrl;
		}

		/// <summary>
		/// Posts completions to the synchronization context taken by Initialize or the first request (the UI
		/// thread); without one they run on the worker thread.
		/// </summary>
		sealed class SyncContextBackgroundManager : IBackgroundManager
		{
			SynchronizationContext m_context;

			public void CaptureContext()
			{
				if (m_context == null)
					m_context = SynchronizationContext.Current;
			}

			public void InvokeOnMainThread(Action<object> callback, object context)
			{
				var sc = m_context;
				if (sc != null)
					sc.Post(s => callback(s), context);
				else
					callback(context);
			}

			public long OnBeginBackgroundThread(Action notifySleep)
			{
				return 0;
			}

			public void OnEndBackgroundThread(long taskId)
			{
			}
		}
	}
}
