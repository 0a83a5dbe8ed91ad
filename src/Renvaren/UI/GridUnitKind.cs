namespace Renvaren.UI
{
    /// <summary>
    /// Logical units scale with the device; Pixel units do not.
    /// </summary>
    public enum GridUnitKind
    {
        Logical,
        Pixel,
        // Names the callers use for the same values.
        RelativeSize = Logical, FixedSize = Pixel, Pixels = Pixel,
        // Names the callers use.
        FromValue = 2,
        Px = Pixel,
    }
}
