using System;
using System.Threading;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.Synchronization.SmartSync;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// Simulates all external dependencies of BkSyncManager to allow fast local testing of BkSync logic.
	/// Ultimately enables stress testing with high job volume in a few seconds and without real data sync.
	/// </summary>
	public class FakeBkSyncManager : BkSyncManager
	{
		// ===== Fake "state" reported to BkSyncManager =====
		private bool _isSyncActive = false;
		/// <summary>
		/// These wrappers take the same lock as the overrides, so the stress loop and the timer
		/// threads see consistent values.
		/// </summary>
		private bool _CanStartBackgroundSync { get { lock (_stateLock) { return _canStartBackgroundSync; } } set { lock (_stateLock) { _canStartBackgroundSync = value; } } }
		private bool _DoesUiAllowBkSync { get { lock (_stateLock) { return _doesUiAllowBkSync; } } set { lock (_stateLock) { _doesUiAllowBkSync = value; } } }

		private readonly object _stateLock = new object();
		private readonly Random _rnd = new Random();

		// Defaults similar to production
		private bool _canStartBackgroundSync = true;
		private bool _doesUiAllowBkSync = true;

		private string _runningSyncKind = "None"; // None / Auto / Smart / Foreground

		// Logging for statictics
		private int _requested;
		private int _accepted;      // TryStartBackgroundSync returned true
		private int _abandoned;     // TryStartBackgroundSync returned false
		private int _startedBkSyncs; // StartBkSync returned non-null (i.e. we "actually" kicked a bk sync)

		// ===== Foreground / external sync =====
		async Task StartForegroundSyncAsync(int durationMs)
		{
			lock (_stateLock)
			{
				// A foreground sync is ignored while any sync, background or foreground, is
				// active.
				if (_isSyncActive) return;
				_isSyncActive = true;
				_runningSyncKind = "Foreground";
				Log("[FgSync] Started");
			}

			// Foreground syncs takes time, no token handling here
			await Task.Delay(durationMs);

			lock (_stateLock)
			{
				_isSyncActive = false;
				_runningSyncKind = "None";
			}

			// Simulate OnSyncFinished on foreground completion
			OnSyncFinished();
			Log("[FgSync] Completed");
		}




		// ===== Statistics helpers =====
		private void RecordRequest(bool accepted)
		{
			Interlocked.Increment(ref _requested);
			if (accepted) Interlocked.Increment(ref _accepted);
			else Interlocked.Increment(ref _abandoned);
		}

		string GetStats() =>
			$"\nTryStartBackgroundSync calls: Requested={_requested}, Accepted={_accepted}, Abandoned={_abandoned} | StartedBkSyncs={_startedBkSyncs}"
			+ "\n\n" + GetReport();

		// ===== Randomized stress (long-running, with variability and occasional setup edits) ===
		CancellationTokenSource _cts;

		void StartRandomStress(TimeSpan duration)
		{
			_cts = new CancellationTokenSource();
			_ = RunRandomStressAsync(duration, _cts.Token);
		}

		void StopRandomStress()
		{
			_cts?.Cancel();
		}

		async Task RunRandomStressAsync(TimeSpan duration, CancellationToken token)
		{
			var until = DateTime.UtcNow + duration;

			while (DateTime.UtcNow < until && !token.IsCancellationRequested)
			{
				// Picks 0..6. A value with no case only waits for the next pass.
				switch (_rnd.Next(0, 7))
				{
					case 0:
						{
							if (CanStartBackgroundSync())
							{
								var delay = _rnd.Next(0, 2000);
								var requested = TryStartBackgroundSync(delay, SmartSyncTrigger.TriggerAction.PeriodicSync);
								RecordRequest(requested);
								Log($"[REQ] Auto periodic in {delay}ms => {(requested ? "accepted" : "abandoned")}");
							}

							break;
						}
					case 1:
						{
							if (CanStartBackgroundSync())
							{
								var job = new SmartSyncJob { Name = "RefreshTasks" };
								var delay = _rnd.Next(0, 2000);
								var requested = TryStartBackgroundSync(delay, SmartSyncTrigger.TriggerAction.OnChange, job);
								RecordRequest(requested);
								Log($"[REQ] Smart RefreshTasks(OnChange) in {delay}ms => {(requested ? "accepted" : "abandoned")}");
							}

							break;
						}
					case 2:
						{
							if (CanStartBackgroundSync())
							{
								var job = new SmartSyncJob { Name = "UpSync" };
								var delay = _rnd.Next(0, 2000);
								var requested = TryStartBackgroundSync(delay, SmartSyncTrigger.TriggerAction.OnChange, job);
								RecordRequest(requested);
								Log($"[REQ] Smart UpSync(OnChange) in {delay}ms => {(requested ? "accepted" : "abandoned")}");
							}

							break;
						}
					case 3:
						{
							// Occasionally a foreground sync is "already running" to force BkSyncs to wait/abandon
							if (_rnd.Next(0, 7) == 3) _ = StartForegroundSyncAsync(_rnd.Next(3000, 7000));

							break;
						}
					case 4:
						{
							OnSetupEdited();
							break;
						}
					case 6:
						{
							_DoesUiAllowBkSync = !_DoesUiAllowBkSync;
							Log($"[TOGGLE] DoesUiAllowBkSync = {_DoesUiAllowBkSync}");
							break;
						}
				}

				// Actions are spaced 200–799 ms apart. The token makes the wait end early once
				// StopRandomStress is called.
				await Task.Delay(_rnd.Next(200, 800), token).ConfigureAwait(false);
			}
		}

		// ===== BkSyncManager overrides (simulated) =====

		public override bool CanStartBackgroundSync()
		{
			lock (_stateLock) { return _canStartBackgroundSync; }
		}

		public override bool DoesUiAllowBkSync()
		{
			lock (_stateLock) { return _doesUiAllowBkSync; }
		}

		public override bool IsSyncActive()
		{
			lock (_stateLock) { return _isSyncActive; }
		}

		public override void InvokeOnUIThread(Action<object> action, object parameter, int delay)
		{
			// Simulate platform timer by invoking directly after delay.
			_ = Task.Run(async () =>
			{
				// Negative delays run at once. Callbacks run on pool threads, so the manager's
				// locking is exercised concurrently.
				await Task.Delay(Math.Max(0, delay)).ConfigureAwait(false);
				action(parameter);
			});
		}

		public override SyncStartParams StartBkSync(IDisposable bkgSyncToken = null, SmartSyncJob job = null)
		{
			lock (_stateLock)
			{
				// Returns null while a sync runs; the manager then removes the job as failed to
				// initiate.
				if (_isSyncActive) return null;
				_isSyncActive = true;
				_runningSyncKind = job == null ? "Auto" : "Smart";
				Interlocked.Increment(ref _startedBkSyncs);
				Log("[BkSync] Started " + _runningSyncKind + " " + job?.Name);
			}

			// Complete sync after 5-15 seconds
			_ = Task.Run(async () =>
			{
				// The upper bound of Next is exclusive, so a sync lasts 5000–15000 ms.
				var ms = _rnd.Next(5000, 15001);
				await Task.Delay(ms).ConfigureAwait(false);
				lock (_stateLock)
				{
					_isSyncActive = false;
					_runningSyncKind = "None";
				}

				// The token is released before OnSyncFinished so that the next claim can succeed.
				bkgSyncToken?.Dispose();
				OnSyncFinished();
				Log($"[BkSync] Completed after {ms} ms");
			});

			return new SyncStartParams(job, false, bkgSyncToken, false);
		}


		// ===== Entry points you can call from a toy app =====

		public static void RunBkSyncStressTestAsync(int duration_secs)
		{
			// Long-random with variability
			var fakeRandom = new FakeBkSyncManager();
			fakeRandom.StartRandomStress(TimeSpan.FromSeconds(duration_secs));
			// Waits 20 s past the stress window so that pending retries and running syncs can
			// finish before Close.
			System.Threading.Thread.Sleep((duration_secs + 20) * 1000);
			fakeRandom.StopRandomStress();

			// Close/cancel
			fakeRandom.Close();
		}
	}
}
