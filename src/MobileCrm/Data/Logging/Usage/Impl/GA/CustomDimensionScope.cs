namespace MobileCrm.Data.Logging.Usage.Impl.GA;

/// <summary>
/// Used to bind custom dimensions on certain obejct,
/// because GA SDK prepends object type to the custom tag number
/// eg. cd4 instead of cd1
/// </summary>
internal enum CustomDimensionScope
{
    /// <summary>
    /// Used when the <c>CustomDimensionType</c> enum should be used as is.
    /// </summary>
    Undefined = -1,

    /// <summary>
    /// Hit object specifier, used in Measurement Hits (PageViews, Events)
    /// </summary>
    Hit = 1,
    /// <summary>
    /// Session object specifier, used in Measurement Hits with SessionControl
    /// </summary>
    Session,
    /// <summary>
    /// User object specifier, per device resolution
    /// </summary>
    User,
    /// <summary>
    /// Product object specifier, used in EcommerceTransaction
    /// </summary>
    Product
}
