namespace MobileCrm.Data.Logging.Usage;

/// <summary>
/// Holds constants used by the live call point technology for tracking sessions.
/// </summary>
public static class UsageLoggerConstants
{
    /// <summary>
    /// Constants are copied into callers at compile time, so rebuild them after edits.
    /// </summary>
    public const string ActionNameForegroundSync = "ForegroundSync";
    public const string ActionNameBackgroundSync = "BackgroundSync";
}
