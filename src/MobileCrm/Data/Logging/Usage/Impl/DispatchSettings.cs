using System;

namespace MobileCrm.Data.Logging.Usage.Impl
{
    /// <summary>
    /// Provides usage tracking dispatch settings.
    /// </summary>
    public struct DispatchSettings
    {
        /// <summary>
        /// A negative period selects neither Immediately nor Periodic, leaving only Manual in the
        /// derived modes.
        /// </summary>
        private static readonly TimeSpan DefaultDispatchPeriod = TimeSpan.FromSeconds(-1);//manual
        private const int DefaultDispatchBufferSize = -1; //NO buffering
        private const bool DefaultDispatchOnSync = false; //NO dispatch on sync

        /// <summary>
        /// Default settings.
        /// </summary>
        public static DispatchSettings Default = new DispatchSettings(DefaultDispatchPeriod, DefaultDispatchBufferSize, DefaultDispatchOnSync);
        
        private readonly TimeSpan _dispatchPeriod;
        private readonly int _dispatchBufferSize;
        private readonly bool _dispatchOnSync;
        private readonly DispatchModes _enabledModes;

        /// <summary>
        /// Loads settings.
        /// </summary>
        /// <param name="settings">Login info to load settings from</param>
        public DispatchSettings(LoginInfo settings)
        {
            if (settings == null)
            {
                // Default is a static field of this struct and is initialized before any
                // constructor can read it, so these copies always see the manual, unbuffered,
                // no-sync values.
                _dispatchPeriod = Default._dispatchPeriod;
                _dispatchBufferSize = Default._dispatchBufferSize;
                _dispatchOnSync = Default._dispatchOnSync;
            }
            else
            {
                // The login value is read as seconds, so 0 means immediate dispatch and -1 means
                // manual, matching the other constructor.
                _dispatchPeriod = TimeSpan.FromSeconds(settings.UsageLoggerDispatchPeriod);
                _dispatchBufferSize = settings.UsageLoggerDispatchBufferSize;
                _dispatchOnSync = settings.UsageLoggerDispatchOnSync;
            }
            // Modes are computed once here; every field they depend on is readonly, so they never
            // go stale.
            _enabledModes = DetermineDispatchModes(_dispatchPeriod, _dispatchOnSync, _dispatchBufferSize);
        }

        /// <summary>
        /// Initialize dispatch settings
        /// </summary>
        /// <param name="dispatchPeriod">Dispatch period. Zero - immediate, negative - manual</param>
        /// <param name="dispatchBufferSize">Max buffer size. Less or equal 0 - no buffering</param>
        /// <param name="dispatchOnSync">Whether CRM syncs trigger dispatch</param>
        public DispatchSettings(TimeSpan dispatchPeriod, int dispatchBufferSize, bool dispatchOnSync)
        {
            _dispatchPeriod = dispatchPeriod;
            _dispatchBufferSize = dispatchBufferSize;
            _dispatchOnSync = dispatchOnSync;
            _enabledModes = DetermineDispatchModes(dispatchPeriod, dispatchOnSync, dispatchBufferSize);
        }

        /// <summary>
        /// Manual is always set and the other flags are added to it. For example, a period of 30 s,
        /// sync on and a buffer of 50 give Manual | Periodic | OnSync | Buffered.
        /// </summary>
        private static DispatchModes DetermineDispatchModes(TimeSpan dispatchPeriod, bool dispatchOnSync, int dispatchBufferSize)
        {
            var result = DispatchModes.Manual;
            // Zero and positive periods exclude each other, so Immediately and Periodic are never
            // both set.
            if (dispatchPeriod == TimeSpan.Zero) result |= DispatchModes.Immediately;
            else if (dispatchPeriod > TimeSpan.Zero) result |= DispatchModes.Periodic;
            if (dispatchOnSync) result |= DispatchModes.OnSync;
            // A buffer size of zero or below adds no flag.
            if (dispatchBufferSize > 0) result |= DispatchModes.Buffered;
            return result;
        }

        /// <summary>
        /// Gets dispatch period. 
        /// </summary>
        /// <returns>Details: https://msdn.microsoft.com/en-us/library/jj552978(v=vs.110).aspx </returns>
        public TimeSpan DispatchPeriod
        {
            get { return _dispatchPeriod; }
        }

        /// <summary>
        /// Gets dispatch buffer size. Values  greater than [hits threshold] enable dispatch by buffer size.
        /// </summary>
        public int DispatchBufferSize
        {
            get { return _dispatchBufferSize; }
        }

        /// <summary>
        /// Gets flag determining to dispatch on CRM Sync.
        /// </summary>
        public bool DispatchOnSync
        {
            get { return _dispatchOnSync; }
        }

        /// <summary>
        /// Gets hit dispatch mode based on parameters
        /// </summary>
        public DispatchModes EnabledModes
        {
            get { return _enabledModes; }
        }

        /// <summary>
        /// Equality compares the three raw inputs, not the derived modes.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is DispatchSettings)) return false;
            var rhs = (DispatchSettings) obj;
            return rhs.DispatchOnSync == DispatchOnSync
                   && rhs.DispatchPeriod == DispatchPeriod
                   && rhs.DispatchBufferSize == DispatchBufferSize;
        }

        /// <summary>
        /// Settings that are equal always give the same modes and so the same hash. Settings that
        /// differ only in period length or buffer size can share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return EnabledModes.GetHashCode();
        }

        public override string ToString()
        {
            return EnabledModes.ToString();
        }
    }
}
