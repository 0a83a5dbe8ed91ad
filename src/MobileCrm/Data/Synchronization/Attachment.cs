/*
 * Holds a record's entity metadata, id and size, fixed at construction, together with mutable
 * documentBody, status and ex slots that callers fill in later.
 */
namespace MobileCrm.Data.Synchronization
{
    using DynamicsCrmDiscovery;
    using Renvaren;
    using Renvaren.Data;
    using System;

    internal class Attachment
    {
        public Attachment(MetaEntity meta, Guid id, int size)
        {
            this.Meta = meta;
            this.Id = id;
            this.Size = size;
        }
        public MetaEntity Meta { get; private set; }
        public Guid Id { get; private set; }
        public int Size { get; private set; }
        public object documentBody { get; set; }
        public int status;
        public Exception ex;
    }
}
