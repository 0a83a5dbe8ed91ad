/*
 * Records usage events by kind (screen navigation, UI commands, service operations with optional
 * duration, features) and hands out time trackers; callers can check IsInitialized and whether a
 * category is enabled.
 */
using System;

namespace MobileCrm.Data.Logging.Usage;

/// <summary>
/// Logs usage events.
/// </summary>
public interface IUsageLogger
{
    void LogUiNavigation(string screenName, string guiType = null, string entityName = null);

    void LogUiCommand(string commandName, string sourceName, string entityName = null, long? value = 0L);

    void LogServiceOperation(UsageEventCategory category, string actionName, long? duration = null, string context = null, string entityName = null);

    void LogFeature(string featureName, string entityName = null, string context = null);

    /// <summary>
    /// The Func parameters supply the category, event name, context and log suppression as
    /// callbacks, next to the fixed arguments.
    /// </summary>
    ITimeTracker GetTimeTracker(UsageEventCategory category, string eventName, string context = null, string entityName = null, bool startImmediately = true, Func<UsageEventCategory> categoryGetter = null, Func<string> eventNameGetter = null, Func<string> contextGetter = null, Func<bool> suppressLogResolver = null);

    bool IsCategoryEnabled(UsageEventCategory category);

    bool IsInitialized { get; }
}
