/*
 * Bit flags where All is 3, the union of Items and Children.
 */
using System;

namespace MobileCrm.Data.Integration;
[Flags]
public enum SyncType
{
    None = 0x0,
    Items = 0x1,
    Children = 0x2,
    All = 0x3
}
