namespace MobileCrm;
/// <summary>
/// Defines which forms should be cached in UI layer
/// </summary>
public enum FormCachePolicy
{
    /// <summary>
    /// forms are not stored in cache
    /// </summary>
    NoCaching,
    /// <summary>
    /// each form is cached in the listview and createform caches
    /// </summary>
    DefaultFormCaching,
    /// <summary>
    /// all forms are cached
    /// </summary>
    AllFormsCaching
}
