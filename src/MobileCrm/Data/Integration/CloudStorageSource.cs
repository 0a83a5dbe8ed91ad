namespace MobileCrm.Data.Integration;

/// <summary>
/// Cloud storage location.
/// </summary>
public enum CloudStorageSource
{
    Invalid = -1,
    SharePoint,
    DropBox,
    GoogleDrive,
    OneDrive,
    Box,
    /// <summary>
    /// Last equals 5, the number of sources counted from SharePoint (0).
    /// </summary>
    Last
}
