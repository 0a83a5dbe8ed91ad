namespace MobileCrm;

/// <summary>
/// Instruct the system when auto add list header row should be added to subgrid
/// </summary>
public enum AutoListHeader
{
    /// <summary>
    /// Auto add, but don't repeat on scrolling
    /// </summary>
    Wide,
    /// <summary>
    /// Never add
    /// </summary>
    Never,
    /// <summary>
    /// Always add, repeat on scrolling
    /// </summary>
    Always
}
