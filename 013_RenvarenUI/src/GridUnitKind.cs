namespace Renvaren.UI
{
    /// <summary>
    /// Logical units scale with the device; Pixel units do not.
    /// </summary>
    public enum GridUnitKind
    {
        Logical,
        Pixel
    }
}
