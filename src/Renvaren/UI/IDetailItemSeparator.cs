namespace Renvaren.UI
{
    /// <summary>
    /// A detail-view item with no editor that only shows its label, used as a section header or
    /// spacer; views create it by this type.
    /// </summary>
    public interface IDetailItemSeparator : IDetailItem
    {
    }
}
