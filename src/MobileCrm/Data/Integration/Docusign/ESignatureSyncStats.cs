/*
 * Holds the timing, outcome and message fields for one eSignature synchronization run; StartedAt
 * defaults to construction time.
 */
using System;
using MobileCrm.Data.Synchronization;

namespace MobileCrm.Data.Integration.Docusign
{
    public class ESignatureSyncStats
    {
        public int Duration;
        public DateTime StartedAt = DateTime.Now;
        public string UserError;
        public string Details;
        public string Stats;

        public SyncResult Result;
    }
}
