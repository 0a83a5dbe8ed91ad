/*
 * Custom dimension kinds, each tagged with a Scope attribute naming the hit, session or user scope
 * it belongs to; SyncType is marked Obsolete.
 */
using System;

namespace MobileCrm.Data.Logging.Usage.Impl.GA;

internal enum CustomDimensionType
{
    [Scope(CustomDimensionScope.Undefined)]
    Undefined = 0,
    [Scope(CustomDimensionScope.Hit)]
    Entity,
    [Scope(CustomDimensionScope.Hit)]
    [Obsolete]
    SyncType,
    [Scope(CustomDimensionScope.Hit)]
    GuiType,

    //Session scope:
    [Scope(CustomDimensionScope.Session)]
    Organization,
    [Scope(CustomDimensionScope.Session)]
    ServerVersion,

    //User scope:
    [Scope(CustomDimensionScope.User)]
    UserMode
}
