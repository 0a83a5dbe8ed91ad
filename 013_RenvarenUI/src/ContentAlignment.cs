namespace Renvaren.UI
{
    /// <summary>
    /// Alignment along one axis.
    /// </summary>
    public enum ContentAlignment
    {
        Near,
        Far,
        Center
    }
}
