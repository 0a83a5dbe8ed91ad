/*
 * Measures elapsed milliseconds between Start and Stop with Environment.TickCount. Each tracker
 * moves from Initialized to Started and then to Stopped or Cancelled, and a finished tracker
 * cannot restart. Stop passes the delta to the constructor's callback through OnStopped, while
 * Cancel records a stop time but by default notifies nobody. Subclasses hook the virtual On
 * methods. Dispose stops a running tracker, so the callback still fires, and then drops the
 * callback; the finalizer calls Dispose.
 */
using System;

using Renvaren.Common;

namespace MobileCrm.Data.Logging.Usage.Impl
{
    public class TimeTracker : ITimeTracker, IDisposable
    {
        private TimeTrackerStatus _status;
        private int _startTimestamp;
        private int _stopTimestamp;
        private Action<long> _onStoppedCallback;

        public TimeTracker(Action<long> onStoppedCallback)
            {
            _onStoppedCallback = onStoppedCallback;
            _status = TimeTrackerStatus.Initialized;
            }

        public int StartTimestamp => _startTimestamp;

        public int StopTimestamp => _stopTimestamp;

        public bool IsStarted => _status == TimeTrackerStatus.Started;

        public bool IsCancelled => _status == TimeTrackerStatus.Cancelled;

        public bool IsStopped => _status == TimeTrackerStatus.Stopped;

        public bool IsFinished => _status == TimeTrackerStatus.Stopped || _status == TimeTrackerStatus.Cancelled;

        public TimeTrackerStatus Status => _status;

        public void Start()
            {
            if (IsFinished)
                throw new InvalidOperationException("Cannot restart already finished TimeTracker.");
            if (IsStarted)
                throw new InvalidOperationException("Cannot start already started timer.");

            // TickCount is an int of milliseconds that wraps around, which is why the delta is
            // computed unchecked.
            _startTimestamp = Environment.TickCount;
            _status = TimeTrackerStatus.Started;

            OnStarted();
            }

        public void Stop()
            {
            if (IsFinished)
                throw new InvalidOperationException("Cannot stop already finished timer.");
            if (!IsStarted)
                throw new InvalidOperationException("Cannot stop timer which is not started.");

            _stopTimestamp = Environment.TickCount;
            _status = TimeTrackerStatus.Stopped;

            OnStopped();
            }

        /// <summary>
        /// Only finished trackers are rejected, so a tracker that was never started can be
        /// cancelled too; its start timestamp then stays 0.
        /// </summary>
        public void Cancel()
            {
            if (IsFinished)
                throw new InvalidOperationException("Cannot stop already finised timer.");

            _stopTimestamp = Environment.TickCount;
            _status = TimeTrackerStatus.Cancelled;

            OnCancelled();
            }

        protected virtual void OnCancelled()
            {
            //noop
            }

        protected virtual void OnStarted()
            {
            //noop
            }

        protected virtual void OnStopped()
            {
            // Runs after the status becomes Stopped, because GetDeltaMilliseconds throws until the
            // tracker is finished.
            _onStoppedCallback?.Invoke(GetDeltaMilliseconds());
            }

        public int GetDeltaMilliseconds()
            {
            if (!IsFinished)
                throw new InvalidOperationException("Delta time cannot be retrieved before the tracking is finished.");

            // Wrap-safe: if start is int.MaxValue - 5 and stop has wrapped to int.MinValue + 4,
            // the unchecked difference is 10.
            return unchecked(StopTimestamp - StartTimestamp);
            }

        public virtual void Dispose()
            {
            if (IsStarted)
                Stop();

            // After this a later Stop, including one from a subclass, invokes no callback.
            _onStoppedCallback = null;

            // Prevents the finalizer from running Dispose a second time.
            GC.SuppressFinalize(this);
            }

        ~TimeTracker()
            {
            // If the tracker is still started when collected, the callback is invoked here on the
            // finalizer thread.
            Dispose();
            }
        }
}
