/*
 * A do-nothing ITimeTracker for when usage timing is off. Start, Stop, Cancel and Dispose have
 * empty bodies, the timestamp, flag and status properties only hold what callers assign, and
 * GetDeltaMilliseconds returns zero.
 */
namespace MobileCrm.Data.Logging.Usage.Impl.Dummy
{
    public sealed class DummyTimeTracker : ITimeTracker
    {

        /// <summary>
        /// The static constructor assigns this field before the type is first used.
        /// DummyUsageLogger.GetTimeTracker hands this one object to every caller.
        /// </summary>
        public static DummyTimeTracker Instance;

        static DummyTimeTracker()
        {
            Instance = new DummyTimeTracker();
        }

        public void Dispose()
        {
            
        }

        public int StartTimestamp { get; set; }
        public int StopTimestamp { get; set; }
        public bool IsStarted { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsStopped { get; set; }
        public bool IsFinished { get; set; }
        public TimeTrackerStatus Status { get; set; }
        public void Start()
        {
            
        }


        public void Stop()
        {
            
        }

        public void Cancel()
        {
            
        }

        public int GetDeltaMilliseconds()
        {
            return 0;
        }
    }
}
