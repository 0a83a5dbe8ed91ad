/*
 * A usage logger that is also its own manager and records, schedules and dispatches nothing. Every
 * log, lifecycle and dispatch method has an empty body, so callers can keep their logging calls in
 * place when logging is turned off. IsCategoryEnabled reports every category as disabled.
 * GetTimeTracker ignores all of its arguments, including the getter and resolver delegates and
 * startImmediately, and returns the shared DummyTimeTracker.
 */
using System;

namespace MobileCrm.Data.Logging.Usage.Impl.Dummy
{
    public class DummyUsageLogger : IUsageLogger, IUsageLoggerManager
    {
        public static DummyUsageLogger Instance = new DummyUsageLogger();

        public void LogUiNavigation(string screenName, string guiType = null, string entityName = null)
        {
            
        }

        public void LogUiCommand(string commandName, string sourceName, string entityName = null, long? value = null)
        {
            
        }

        public void LogServiceOperation(UsageEventCategory category, string actionName, long? duration = null, string context = null,
            string entityName = null)
        {
            
        }

        public void LogFeature(string featureName, string entityName = null, string context = null)
        {
            
        }

        public ITimeTracker GetTimeTracker(UsageEventCategory category, string eventName, string context = null,
            string entityName = null, bool startImmediately = true, Func<UsageEventCategory> categoryGetter = null,
            Func<string> eventNameGetter = null, Func<string> contextGetter = null,
            Func<bool> suppressLogResolver = null)
        {
            // The same tracker object goes to every caller, so a property one caller sets on it is
            // seen by all the others.
            return DummyTimeTracker.Instance;
        }

        public void Initialize()
        {
            
        }

        public void Shutdown()
        {
            
        }

        public void OnConfigurationChanged()
        {
            
        }

        public void OnApplicationStateChanged()
        {
            
        }

        /// <summary>
        /// Initialize does not set this property, so it stays false until some code assigns it.
        /// </summary>
        public bool IsInitialized { get; set; }
        public bool IsCategoryEnabled(UsageEventCategory category)
        {
            // Returns false whatever category is passed.
            return false;
        }

        public void DispatchEvents(bool runInBackground = true)
        {
        }
    }
}
