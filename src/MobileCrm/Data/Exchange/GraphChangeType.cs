/*
 * Names the kinds of change seen on an item: create, update, read-flag change or delete.
 */
namespace MobileCrm.Data.Exchange
{
    public enum GraphChangeType
    {
        Create,
        Update,
        ReadFlagChange,
        Delete
    }
}
