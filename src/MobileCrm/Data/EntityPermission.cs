namespace MobileCrm.Data;

/// <summary>
/// Represents various actions to be checked for entity access rights for current user
/// </summary>
public enum EntityPermission
{
    /// <summary>
    /// Read action
    /// </summary>
    Read = 0,
    /// <summary>
    /// Write action
    /// </summary>
    Write = 1,
    /// <summary>
    /// Create action
    /// </summary>
    Create = 2,
    /// <summary>
    /// Delete action
    /// </summary>
    Delete = 3,
    /// <summary>
    /// Append action
    /// </summary>
    Append = 4,
    /// <summary>
    /// AppendTo action
    /// </summary>
    AppendTo = 5,
    /// <summary>
    /// Assign ownership acton
    /// </summary>
    Assign = 6,
    /// <summary>
    /// Share access rights action
    /// </summary>
    Share = 7
}
