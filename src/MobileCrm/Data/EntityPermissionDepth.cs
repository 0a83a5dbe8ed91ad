namespace MobileCrm.Data;

using System;

/// <summary>
/// Represents the scope of access rights to entity instances
/// </summary>
[Flags]
public enum EntityPermissionDepth
{
    /// <summary>
    /// No access rights
    /// </summary>
    None = 0x0,
    /// <summary>
    /// Only own instances
    /// </summary>
    User = 0x1,
    /// <summary>
    /// Only instances belonging to the same business unit
    /// </summary>
    BusinessUnit = 0x2,
    /// <summary>
    /// Instances related to records of the same user through some 1 to N or N to 1 relationship
    /// </summary>
    ParentChild = 0x4,
    /// <summary>
    /// All
    /// </summary>
    Organization = 0x8
}
