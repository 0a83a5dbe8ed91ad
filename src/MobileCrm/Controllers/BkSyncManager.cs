using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.Synchronization.SmartSync;
using MobileCrm.Data.WebService;
using MobileCrm.UI;
namespace MobileCrm.Controllers
{
	// The job of this class is to start background syncs, which is ordered by an empiric diagram
	//		deterining the conditions when a BkSync can be started
	//		sync can be ordered either
	//			by the auto sync timer - and even then due to smart sync, it can be delayed several seconds
	//			by a smart sync job - which can trigger after timer timeout, or other events
	//				considerably based on the SmartSyncTrigger (OnTimeout - on change - on start)
	public abstract class BkSyncManager
	{
		/// <summary>
		/// Queue entry for one requested background sync. It stays in m_jobQueue until it starts,
		/// is removed, or the manager closes.
		/// </summary>
		internal class BkSyncJob
		{

			// for debug/log purpose only
			public int ID;
			static int BkSyncJobID = 0;
			static object BkSyncJobLock = new object();

			public BkSyncJob()
			{
				lock (BkSyncJobLock)
				{
					// IDs come from a static counter under a lock, so jobs created at the same
					// time never share an ID. The first job gets 1.
					ID = ++BkSyncJobID;
				}
			}

			/// <summary>
			/// A job for which sync is requested. If null sync to be started is determined after application inspection (foreground sync strategy)
			/// </summary>
			public SmartSyncJob job;
			/// <summary>
			/// A reqson for the sync, for debug message purposes is ignored in case job != null.
			/// </summary>
			public SmartSyncTrigger.TriggerAction? trigger;
			/// <summary>
			/// Number of retries when the sync could not be started.
			/// </summary>
			public int retryCount;
			/// <summary>
			/// Sync queued by a job cang be canceled for several reasons.
			/// </summary>
			public bool canceled;

			/// <summary>
			/// A request counts as on-change when the Application trigger raised it, whether or not
			/// it carries a smart job.
			/// </summary>
			public bool IsOnChangeSync => trigger == SmartSyncTrigger.TriggerAction.OnChange;

			public string Title => $"{(job == null ? "AutoSync#" + ID : "SmartSync" + job.Name + "#" + ID)}{(trigger == null ? "" : "|" + trigger)}{(canceled ? "(canceled)" : "")}";
		}


		/// <summary>
		/// Every read or change of the queue goes through lock(m_jobQueue), because timer callbacks
		/// run apart from the callers.
		/// </summary>
		readonly List<BkSyncJob> m_jobQueue = new List<BkSyncJob>();
		bool m_closed;
		BkSyncJob m_bkSyncJob;
		/// <summary>
		/// The retry delay is 5 s plus 1 s per retry. Thirty retries therefore wait about 30*5 +
		/// (1+...+30) = 150 + 465 = 615 seconds in all before the job is abandoned.
		/// </summary>
		const int MaxBkSyncRetries = 30;

		public abstract bool CanStartBackgroundSync();
		public abstract bool DoesUiAllowBkSync();

		public abstract bool IsSyncActive();

		public abstract void InvokeOnUIThread(System.Action<object> action, object parameter, int delay);

		public abstract SyncStartParams StartBkSync(IDisposable bkgSyncToken = null, SmartSyncJob job = null);


		/// <summary>
		/// Determines whether an already running sync makes the requested sync unnecessary.
		/// </summary>
		bool DoesRunningSyncSatisfyBkSyncRequest(BkSyncJob bkSyncJob)
		{
			// Only a sync that is running right now can satisfy a request.
			if (!IsSyncActive())
				return false;

			if (bkSyncJob.IsOnChangeSync)
			{
				try
				{
					// With no pending changes, a running sync leaves an on-change request nothing
					// to do. Returning true here stops a sync → change → sync loop. If HasChanges
					// throws, the request is kept.
					if (!AppDatabase.HasChanges) // prevent OnChage==> sync ==> OnChange => ...
					{
						Log("Abandoned because a sync is running and AppDatabase has no changes", bkSyncJob);
						return true;
					}
				}
				catch (Exception)
				{ }
				return false;
			}
			// While no smart job is recorded as running, the running sync covers every request
			// that is not on-change. A running smart job covers none, so such requests queue
			// behind it.
			if (m_bkSyncJob == null || m_bkSyncJob.job == null)  // smart sync job can override any sync type other than smart sync
			{
				Log("Abandoned because sync request is satisfied by running sync", bkSyncJob);
				return true;
			}
			return false;
		}

		public bool TryStartBackgroundSync(int delay, SmartSyncTrigger.TriggerAction? trigger = null, SmartSyncJob job = null)
		{
			if (m_closed)
				return false;
			if (delay < 0)
				return false;
			if (!CanStartBackgroundSync())
				return false;

			BkSyncJob bkSyncJob = new BkSyncJob { job = job, trigger = trigger };

			if (DoesRunningSyncSatisfyBkSyncRequest(bkSyncJob))
				return false;

			// At most one waiting entry per smart job name, and at most one waiting entry without
			// a job. A duplicate request returns false.
			if (GetWaitingJob(bkSyncJob.job) != null)
			{
				Log("Abandoned - same job already waiting", bkSyncJob);
				return false;
			}

			lock (m_jobQueue)
			{
				m_jobQueue.Add(bkSyncJob);
			}
			// The entry is queued before the timer is scheduled so that the callback finds it. A
			// delay of 0 still goes through InvokeOnUIThread.
			InvokeOnUIThread(TryStartBackgroundSyncTimerCompleted, bkSyncJob, delay);

			return true;
		}

		bool RetryStartBackgroundSync(BkSyncJob bkSyncJob, string reason)
		{
			// The reason records retryCount before the increment below.
			reason += " => Reschedule" + bkSyncJob.retryCount;
			bool retryAllowed = true;
			// retry will be removed if ...
			if (!CanStartBackgroundSync())
				retryAllowed = false;
			else if (++bkSyncJob.retryCount > MaxBkSyncRetries)
			{
				Log("Abandoned - too many retries", bkSyncJob);
				retryAllowed = false;
			}
			else if (DoesRunningSyncSatisfyBkSyncRequest(bkSyncJob))
				retryAllowed = false;

			if (!retryAllowed)
			{
				RemoveJob(bkSyncJob);
				return false;
			}

			Log(reason, bkSyncJob);
			// The delay grows by one second per retry: the first retry waits 6 s, the tenth 15 s.
			InvokeOnUIThread(TryStartBackgroundSyncTimerCompleted, bkSyncJob, 5000 + bkSyncJob.retryCount * 1000);


			return true;
		}

		private void TryStartBackgroundSyncTimerCompleted(object param)
		{
			BkSyncJob bkSyncJob = param as BkSyncJob;

			// A job that Close, OnSetupEdited or RemoveJob has removed or canceled in the meantime
			// is dropped without a log.
			lock (m_jobQueue)
			{
				// bkSyncJob could be removed if a sync starts!
				if (!m_jobQueue.Contains(bkSyncJob) || bkSyncJob.canceled)
					return;
			}

			if (!CanStartBackgroundSync() || DoesRunningSyncSatisfyBkSyncRequest(bkSyncJob))
			{
				RemoveJob(bkSyncJob);
				return;
			}

			if (IsSyncActive())
			{
				RetryStartBackgroundSync(bkSyncJob, "SyncRunning");
				return;
			}

			if (!DoesUiAllowBkSync())
			{
				RetryStartBackgroundSync(bkSyncJob, "UiBlocksSync");
				return;
			}

			// The guard token is handed to StartBkSync. When no token is available, the job is
			// retried rather than dropped.
			var bkgSyncToken = BackgroundSyncGuard.Instance.TryClaimSyncToken();

			if (bkgSyncToken != null)
			{
				if (StartBkSync(bkgSyncToken, bkSyncJob.job) != null)
				{
					// Kept so that DoesRunningSyncSatisfyBkSyncRequest can tell a running smart
					// sync from an auto sync until OnSyncFinished clears it.
					m_bkSyncJob = bkSyncJob;
					lock (m_jobQueue)
					{
						m_jobQueue.Remove(bkSyncJob);
					}
					Log("BkSync initiated", bkSyncJob);
				}
				else
				{
					RemoveJob(bkSyncJob);
					Log("BkSync failed to initiate", bkSyncJob);
				}
			}
			else
			{
				RetryStartBackgroundSync(bkSyncJob, "Can't get BackgroundSyncGuard");
			}
		}

		private void RemoveJob(BkSyncJob bkSyncJob)
		{
			// The flag also stops any timer callback that still holds this job.
			bkSyncJob.canceled = true;
			lock (m_jobQueue)
			{
				m_jobQueue.Remove(bkSyncJob);
			}
		}

		public void Close()
		{
			// Set before the queue is cleared so that later TryStartBackgroundSync calls return
			// false.
			m_closed = true;
			lock (m_jobQueue)
			{
				foreach (var item in m_jobQueue)
					item.canceled = true;
				m_jobQueue.Clear();
			}
		}

		BkSyncJob GetWaitingJob(SmartSyncJob job)
		{
			lock (m_jobQueue)
			{
				// A null job matches only entries without a job. Otherwise entries match by Name,
				// so two SmartSyncJob objects with the same name count as one.
				return job == null ? m_jobQueue.FirstOrDefault(q => q.job == null) : m_jobQueue.FirstOrDefault(q => q.job?.Name == job.Name);
			}
		}


		public string GetReport()
		{
			if (m_jobQueue.Count == 0)
				return "BkSyncManager: No BkSyncJobs waiting.";

			var report = new System.Text.StringBuilder("BkSyncManager waiting jobs:");
			lock (m_jobQueue)
			{
				foreach (var job in m_jobQueue)
				{
					report.AppendLine().Append("    ").Append(job.Title);
					if (job.retryCount > 0)
						report.Append(" retry").Append(job.retryCount);
				}
			}
			return report.ToString();
		}

		internal void Log(string msg, BkSyncJob job = null)
		{
			bool syncIsActive = IsSyncActive();
		}


		public void OnSyncFinished()
		{
			// Called when any sync ends, foreground syncs included.
			m_bkSyncJob = null;
		}

		public void OnSetupEdited()
		{
			// When background sync is no longer possible, every waiting job is canceled, whatever
			// its trigger.
			if (!CanStartBackgroundSync())
			{
				if (m_jobQueue.Count == 0)
					return;
				Log($"OnSetupEdited: !CanStartBackgroundSync => All({m_jobQueue.Count}) BkSyncJobs cleared");
				lock (m_jobQueue)
				{
					foreach (var job in m_jobQueue)
						job.canceled = true;
					m_jobQueue.Clear();
				}
				return;
			}
			var strBuilder = new System.Text.StringBuilder();
			var appSettings = AppSettings.Instance;
			if (appSettings.AutoSync.HasFlag(ApplicationAutoSyncMode.OnChange))
			{
				// On-change auto syncs are dropped when offline, or when the online after-change
				// delay is zero or negative. Only entries without a smart job are removed. The
				// loop runs backwards so that RemoveAt does not shift entries not yet visited.
				if (!Configuration.Instance.IsOnline || appSettings.AutoSyncAfterChangeOnline <= 0)
				{
					lock (m_jobQueue)
					{
						for (int i = m_jobQueue.Count - 1; i >= 0; i--) // remove all jobjs that run due to OnChange in the queue
						{
							BkSyncJob job = m_jobQueue[i];
							if (job.job == null && job.trigger == SmartSyncTrigger.TriggerAction.OnChange)
							{
								job.canceled = true;
								strBuilder.Append(' ').Append(job.Title);
								m_jobQueue.RemoveAt(i);
							}
						}
					}
				}
			}
			// A zero or negative delay turns periodic auto sync off.
			if (appSettings.AutoSyncDelay <= 0)
			{
				lock (m_jobQueue)
				{
					for (int i = m_jobQueue.Count - 1; i >= 0; i--) // remove all jobjs that run due periodically in the queue
					{
						BkSyncJob job = m_jobQueue[i];
						if (job.job == null && job.trigger == SmartSyncTrigger.TriggerAction.PeriodicSync)
						{
							job.canceled = true;
							strBuilder.Append(' ').Append(job.Title);
							m_jobQueue.RemoveAt(i);
						}
					}
				}
			}
			// Only a negative value drops start syncs; zero keeps them.
			if (appSettings.AutoSyncAfterStart < 0)
			{
				lock (m_jobQueue)
				{
					for (int i = m_jobQueue.Count - 1; i >= 0; i--) // remove all jobjs that run on start
					{
						BkSyncJob job = m_jobQueue[i];
						if (job.job == null && job.trigger == SmartSyncTrigger.TriggerAction.OnAppStart)
						{
							job.canceled = true;
							strBuilder.Append(' ').Append(job.Title);
							m_jobQueue.RemoveAt(i);
						}
					}
				}
			}
			if (strBuilder.Length > 0)
			{
				Log($"OnSetupEdited: Removed BkSyncJobs:{strBuilder}");
			}
		}

		public void OnSyncErrorsResolved()
		{
		}
	}
}
