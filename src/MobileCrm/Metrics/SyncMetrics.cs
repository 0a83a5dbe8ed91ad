using System;

namespace MobileCrm.Metrics
{
    /// <summary>
    /// The sync metrics of the meter "MobileCrm.Sync"; OnRecorded is raised after a metric is recorded, so that the
    /// exporter writes it out.
    /// </summary>
    public static class SyncMetrics
    {
        public static event EventHandler OnRecorded;
    }
}
