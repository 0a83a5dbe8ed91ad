using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK
{
	/// <summary>
	/// Holds the hits of its trackers until they are dispatched: at once (period zero), when the buffer is full,
	/// when the period has passed, or on request. Pending hits are backed up to the repository periodically and on
	/// dispose, and loaded from it on start.
	/// </summary>
	public sealed class TrackerManager : IPayloadManager
	{
		/// <summary>The analytics batch endpoint takes at most 20 hits a request.</summary>
		const int MaxBatchSize = 20;

		readonly IPlatformInfoProvider _platformInfo;
		readonly IPayloadRepository _repository;
		readonly IPayloadDispatcher _dispatcher;
		readonly List<Payload> _payloads = new List<Payload>();
		readonly object _lock = new object();
		readonly Timer _checkTimer, _backupTimer;
		int _bufferSize;
		TimeSpan _period;
		DateTime _lastDispatch = DateTime.UtcNow;
		int _dispatching;

		public TrackerManager(IPlatformInfoProvider platformInfo, IPayloadRepository repository, IPayloadDispatcher dispatcher,
			int dispatchBufferSize, TimeSpan dispatchPeriod, int? checkInterval = null, int? eventBackupInterval = null)
		{
			_platformInfo = platformInfo;
			_repository = repository;
			_dispatcher = dispatcher;
			if (repository != null)
				_payloads.AddRange(repository.Load());
			SetDispatchSettings(dispatchBufferSize, dispatchPeriod);
			int check = checkInterval ?? 10000, backup = eventBackupInterval ?? 60000;
			_checkTimer = new Timer(_ => CheckPeriod(), null, check, check);
			_backupTimer = new Timer(_ => Backup(), null, backup, backup);
		}

		public void RegisterPayload(Payload payload)
		{
			bool dispatch;
			lock (_lock)
			{
				_payloads.Add(payload);
				dispatch = _period == TimeSpan.Zero || (_bufferSize > 0 && _payloads.Count >= _bufferSize);
			}
			if (dispatch)
				DispatchPayloads();
		}

		public void SetDispatchSettings(int dispatchBufferSize, TimeSpan dispatchPeriod)
		{
			lock (_lock)
			{
				_bufferSize = dispatchBufferSize;
				_period = dispatchPeriod;
			}
		}

		public void DispatchPayloads(bool runInBackground = true)
		{
			if (runInBackground)
				ThreadPool.QueueUserWorkItem(_ => Dispatch());
			else
				Dispatch();
		}

		public Tracker CreateTracker(string trackingId, string applicationName, string applicationVersion, IPlatformInfoProvider platformInfoProvider)
		{
			return new Tracker(this, platformInfoProvider, trackingId, applicationName, applicationVersion);
		}

		/// <summary>Hits already registered by the tracker stay queued; it holds nothing else.</summary>
		public void CloseTracker(Tracker tracker)
		{
		}

		public void Dispose()
		{
			_checkTimer.Dispose();
			_backupTimer.Dispose();
			Backup();
		}

		void CheckPeriod()
		{
			TimeSpan period;
			lock (_lock)
				period = _period;
			if (period > TimeSpan.Zero && DateTime.UtcNow - _lastDispatch >= period)
				Dispatch();
		}

		void Backup()
		{
			if (_repository == null)
				return;
			lock (_lock)
				_repository.Save(_payloads.ToArray());
		}

		/// <summary>Sends the pending hits in batches; a failed batch stays queued (with its failure counted) for the next dispatch.</summary>
		void Dispatch()
		{
			if (_dispatcher == null || (_platformInfo != null && !_platformInfo.IsConnected) || Interlocked.Exchange(ref _dispatching, 1) == 1)
				return;
			try
			{
				Payload[] pending;
				lock (_lock)
					pending = _payloads.ToArray();
				var sent = new HashSet<Payload>();
				var now = DateTimeOffset.UtcNow;
				for (int i = 0; i < pending.Length; i += MaxBatchSize)
				{
					int count = Math.Min(MaxBatchSize, pending.Length - i);
					var batch = pending.Skip(i).Take(count).ToList();
					batch.ForEach(p => p.GenerateDynamicData(now));
					if (!_dispatcher.DispatchPayloads(batch, 0, count))
					{
						batch.ForEach(p => p.NumberOfFailedDispatches++);
						break;
					}
					sent.UnionWith(batch);
				}
				lock (_lock)
				{
					_payloads.RemoveAll(sent.Contains);
					_lastDispatch = DateTime.UtcNow;
				}
			}
			finally
			{
				Interlocked.Exchange(ref _dispatching, 0);
			}
		}
	}
}
