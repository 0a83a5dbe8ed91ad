using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Editor kind for a hologram cell.
    /// </summary>
    public enum HologramCellType {
        Text,
        Numeric,
        DateTime,
        Picklist,
        Lookup
    }
}
