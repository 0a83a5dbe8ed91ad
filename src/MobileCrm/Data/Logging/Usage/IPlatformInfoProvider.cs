namespace MobileCrm.Data.Logging.Usage;

/// <summary>
/// Provides information about the platform the application runs on.
/// </summary>
public interface IPlatformInfoProvider
{
    string AnonymousClientId { get; }

    Dimensions ScreenResolution { get; }

    string UserLanguage { get; }

    string UserAgent { get; }

    /// <summary>
    /// All members are read-only, and the interface exposes no way to set them.
    /// </summary>
    bool IsConnected { get; }
}
