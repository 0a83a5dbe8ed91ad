/*
 * File change kinds; AddOrModify is an alias sharing Update's value, 2.
 */
namespace MobileCrm.Data.Integration;

public enum FileChangeType
{
    None,
    Create,
    Update,
    Delete,
    Move,
    AddOrModify = Update
}
