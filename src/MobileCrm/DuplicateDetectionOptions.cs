namespace MobileCrm;

/// <summary>
/// Duplicate detection options.
/// </summary>
public enum DuplicateDetectionOptions
{
    /// <summary>
    /// Duplicate detection is disabled.
    /// </summary>
    Disabled,
    /// <summary>
    /// Checks for duplicates as the record is saved.
    /// </summary>
    Enabled,
    /// <summary>
    /// Checks for duplicates only when the device is online.
    /// </summary>
    AlwaysOnline
}
