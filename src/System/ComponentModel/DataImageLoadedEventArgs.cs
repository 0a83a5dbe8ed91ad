/*
 * Reports the list item at the given index as changed (ListChangedType.ItemChanged).
 */
namespace System.ComponentModel
{
    public sealed class DataImageLoadedEventArgs : ListChangedEventArgs
    {
        public DataImageLoadedEventArgs(int index)
            : base(ListChangedType.ItemChanged, index)
        {
        }
    }
}
