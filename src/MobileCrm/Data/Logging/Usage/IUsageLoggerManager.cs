namespace MobileCrm.Data.Logging.Usage;

/// <summary>
/// Represents top-level design of a remote usage logger.
/// </summary>
public interface IUsageLoggerManager
{
    /// <summary>
    /// Initializes logging facility.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Stops logging facility and disposes all resources.
    /// </summary>
    void Shutdown();

    /// <summary>
    /// Handles configuration changed event from management layer.
    /// </summary>
    void OnConfigurationChanged();

    /// <summary>
    /// Handles application state changed event from management layer.
    /// </summary>
    void OnApplicationStateChanged();

    /// <summary>
    /// Determines whether logger is in the initialized state.
    /// This state can only be set through the Initialize and Shutdown methods.
    /// </summary>
    bool IsInitialized { get; }
}
