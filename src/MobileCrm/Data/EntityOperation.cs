namespace MobileCrm.Data;

/// <summary>
/// Represents entity operation, that is recorded in backlog
/// </summary>
public enum EntityOperation
{
    /// <summary>
    /// Entity instance was created
    /// </summary>
    Created,
    /// <summary>
    /// Entity instance was updated
    /// </summary>
    Updated,
    /// <summary>
    /// Entity instance was deleted
    /// </summary>
    Deleted,
    /// <summary>
    /// Entity instance was associated
    /// </summary>
    Associated,
    /// <summary>
    /// Entity instance was disassociated
    /// </summary>
    Disassociate,
    /// <summary>
    /// Changes of the entity instance were rolled back
    /// </summary>
    Rollback
}
