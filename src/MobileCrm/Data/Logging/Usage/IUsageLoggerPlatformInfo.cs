namespace MobileCrm.Data.Logging.Usage;

/// <summary>
/// Platform information extended with connection details.
/// </summary>
public interface IUsageLoggerPlatformInfo : IPlatformInfoProvider
{
    /// <summary>
    /// Implementations must also supply every IPlatformInfoProvider member.
    /// </summary>
    string ConnectionMode { get; }

    bool IsOnSlowConnection { get; }
}
