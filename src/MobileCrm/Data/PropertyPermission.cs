namespace MobileCrm.Data;

using System;

/// <summary>
/// This enumeration is bit mask with flags which represents various rights on entity property (or operation in context of entity if used with PropertyName.Ogranization constant).
/// Zero means no rights on the given item. PropertyPermission.All means rights for all operations without limits.
/// LocalOnly constant means that the result is local only, can't be replicated on the server (e.g. object filtering will not work because it is virtual attribute)
/// </summary>
[Flags]
public enum PropertyPermission
{
    None = 0x0, 
    Read = 0x1, 
    Create = 0x2, 
    Update = 0x4, 
    /// <summary>
    /// All is Read | Create | Update (0x1 + 0x2 + 0x4 = 0x7), so testing (p &amp; All) == All
    /// ignores LocalOnly and the higher bits.
    /// </summary>
    All = 0x7, 
    LocalOnly = 0x8, 
    DontFilter = 0x10,
    Impermissionable = 0x20,
    HasFieldLevelSecurity = 0x40
}
