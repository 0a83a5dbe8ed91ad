namespace Renvaren.UI
{
    /// <summary>
    /// Horizontal placement of a form.
    /// </summary>
    public enum FormPlacementPolicy
    {
        Left,
        Middle,
        Right
    }
}
