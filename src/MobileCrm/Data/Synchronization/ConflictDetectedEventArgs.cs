/*
 * Describes one conflict between the device and server copies of a record: each side's values and
 * last action, plus the database, service and entity metadata. Only Resolution has a public
 * setter, for the handler's choice.
 */
using System;
using System.Collections.Generic;
using Renvaren.Data;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Synchronization
{
    public class ConflictDetectedEventArgs : EventArgs
    {
        public ConflictResolution Resolution { get; set; }
        
        public IDatabase Database { get; internal set; }
        public ICrmService CrmService { get; internal set; }
        public MetaEntity MetaEntity {get; internal set; }

        public EntityAction DeviceEntityLastAction { get; internal set; }
        public Dictionary<string, object> DeviceEntity { get; internal set; }

        public EntityAction ServerEntityLastAction { get; internal set; }
        public IDictionary<string, object> ServerEntity { get; internal set; }
    }
}
