namespace Renvaren.UI
{
    /// <summary>
    /// Alignment along one axis.
    /// </summary>
    public enum ContentAlignment
    {
        Near,
        Far,
        Center,
        // Names the callers use for the same values.
        Left = Near, Leading = Near, Start = Near, Default = Near, TopLeft = Near, MiddleLeft = Near, BottomLeft = Near, Right = Far, MiddleRight = Far, BottomRight = Far, Middle = Center, MiddleCenter = Center, BottomCenter = Center
    }
}
