using System.Text;

namespace MobileCrm.Data.SharePoint
{
    // Object used in ListService.Sync() to collect and log execution statistics
    internal class ListServiceStats
    {
        /// <summary>
        /// The cnt fields count calls or lists, and the tim fields are reported as milliseconds.
        /// Callers increment them directly.
        /// </summary>
        internal int cntGetListCollectionCalls, timGetListCollectionCalls, timGetListCollectionParse, cntGetListCalls, timGetListCalls, cntIgnoredLists, cntUnchangedLists, cntFailedIgnoredLists, cntUnresolvedMapLists;

        public void Clear()
        {
            cntGetListCollectionCalls = timGetListCollectionCalls = timGetListCollectionParse = 0;
            // Every counter is reset here, so one instance can be reused across sync runs.
            cntGetListCalls = timGetListCalls = cntFailedIgnoredLists = cntIgnoredLists = cntUnchangedLists = cntUnresolvedMapLists = 0;
        }

        public void GetStats(StringBuilder sb)
        {
            // Only nonzero counters are appended. For example, 3 GetList calls taking 120 ms give
            // " GetList=3x/120ms".
            if (cntGetListCollectionCalls > 0)
            {
                sb.Append(" GetListCollection=").Append(cntGetListCollectionCalls).Append("x/").Append(timGetListCollectionCalls).Append("ms");
                // Parse time is shown only above 100 ms, which keeps short parses out of the line.
                if (timGetListCollectionParse > 100)
                    sb.Append("(Parsing=").Append(timGetListCollectionParse).Append("ms)");
            }
            if (cntGetListCalls > 0)
                sb.Append(" GetList=").Append(cntGetListCalls).Append("x/").Append(timGetListCalls).Append("ms");
            if (cntIgnoredLists > 0)
                sb.Append(" IgnoredLists=").Append(cntIgnoredLists);
            if (cntUnchangedLists > 0)
                sb.Append(" UnchangedLists=").Append(cntUnchangedLists);
            if (cntFailedIgnoredLists > 0)
                sb.Append(" FailedLists=").Append(cntFailedIgnoredLists);
            if (cntUnresolvedMapLists > 0)
                sb.Append(" UnresolvedMapLists=").Append(cntUnresolvedMapLists);

        }

        public string Warning()
        {
            // A warning is returned only when more than 30 lists could not be resolved through the
            // map, and null otherwise, so callers can skip logging.
            return cntUnresolvedMapLists > 30 ? "WARN: Ask admin to refresh SharePointListMap.txt." : null;
        }
        public override string ToString()
        {
            // The result is wrapped as "< ... />". With no counts set it is just "< />".
            StringBuilder sb = new StringBuilder("<");
            GetStats(sb);
            sb.Append(" />");
            return sb.ToString();
        }
    }
}
