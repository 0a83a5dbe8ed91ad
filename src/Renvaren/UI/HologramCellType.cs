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
        Lookup,
        // Names the callers use for the same values.
        Number = Numeric
    }
}
