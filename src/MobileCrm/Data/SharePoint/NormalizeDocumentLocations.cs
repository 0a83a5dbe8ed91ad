/*
 * Fills in the cached FullUrl and SiteId of SharePoint document location rows and removes rows
 * that cannot be resolved. Execute runs three steps in one transaction. First, rows whose
 * regarding record is missing are tagged with FullUrl '^', which keeps them out of the
 * NULL-FullUrl queries. Next, URLs are computed for the remaining rows. Finally, the tags are
 * reset to NULL. URL computation walks each row's parent chain recursively and caches every
 * resolved ancestor's FullUrl on the way. It deletes rows with a missing parent, a missing site
 * collection or a cyclic parent chain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
    class NormalizeDocumentLocations
    {
        public static void Execute(IDatabase db, HashSet<Guid> newSites, Action<string, string> Log)
        {
            int time_start = Environment.TickCount;
            int ilTime = 0;
            int orphanLocationCount;
            using (var trans = db.BeginTransaction())
            {
                // This step must come before the URL calculation, because the '^' marker it writes
                // is what excludes orphans from both 'FullUrl IS NULL' queries below.
                orphanLocationCount = MarkOrphanedLocations(db, Log);
                ilTime = Environment.TickCount - time_start;
                // Locations tied to a regarding record are resolved first, then locations directly
                // under a site that still lack a URL. Parents reached through the recursion are
                // resolved and stored along the way.
                CalculateFullUrlForLocations(db, "SELECT sharepointdocumentlocationid FROM sharepointdocumentlocation WHERE FullUrl IS NULL AND regardingobjectid IS NOT NULL", newSites, Log);
                CalculateFullUrlForLocations(db, "SELECT sharepointdocumentlocationid FROM sharepointdocumentlocation WHERE parentsiteorlocationTarget='sharepointsite' AND FullUrl IS NULL", newSites, Log);
                // Tagged orphans are set back to NULL so they end up unresolved rather than
                // keeping the marker; this is skipped when nothing was marked.
                if (orphanLocationCount > 0)
                    db.ExecuteNonQuery("UPDATE sharepointdocumentlocation SET FullUrl=null WHERE FullUrl='^'");
                trans.Commit();
            }
            int totalTime = Environment.TickCount - time_start;
            // Logging is limited to slow runs or large orphan counts; for example, 1500 orphans in
            // 300 ms is still logged.
            if (totalTime > 1000 || orphanLocationCount > 1000)
                Log("NormalizeDocumentLocations: " + orphanLocationCount.ToString() + " OrphanedLocations, " + totalTime + "ms; out of that MarkOrphaned=" + ilTime + "ms\n", null);
            if (totalTime > 2000 && orphanLocationCount > 10000)
                Log("Warn: Improve sharepointdocumentlocation sync filter; too many orphans slow down sync.\n", null);
        }

        /// <summary>
        /// Marks existing (and thus local) entities that are orphaned (their regardingobject was deleted) by having their FullUrl='^'.
        /// </summary>
        static int MarkOrphanedLocations(IDatabase db, Action<string, string> Log)
        {
            // The index on regardingobjectidTarget supports the per-type UPDATE statements below.
            db.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS [idx_sharepointdocumentlocation_regardingobjectidTarget] ON [sharepointdocumentlocation](regardingobjectidTarget);");
            int count = 0;
            int unknownOrphans = 0;
            var regardingTargetTypes = new List<string>();
            using (var reader = db.ExecuteReader("SELECT DISTINCT regardingobjectidTarget FROM sharepointdocumentlocation"))
                while (reader.Read())
                    if (!reader.IsDBNull(0))
                        regardingTargetTypes.Add(reader.GetString(0));

            string unknownOrphanTypes = null;

            // Each distinct target type is handled with one UPDATE; rows with a NULL target are
            // never marked.
            foreach (var tableName in regardingTargetTypes)
            {
                var me = Metadata.TryGetEntity(tableName);
                // A type unknown to Metadata has no table to check against, so all of its
                // locations count as orphans.
                if (me == null)
                {
                    unknownOrphanTypes = unknownOrphanTypes == null ? tableName : unknownOrphanTypes + " " + tableName;
                    unknownOrphans += db.ExecuteNonQuery("UPDATE sharepointdocumentlocation SET FullUrl='^' WHERE regardingobjectidTarget=?", tableName);
                }
                else
                {
                    // Marks rows whose regardingobjectid is not a primary key in the target
                    // entity's table, meaning the record does not exist locally.
                    string sql = "UPDATE sharepointdocumentlocation SET FullUrl='^' WHERE regardingobjectidTarget=? AND regardingobjectid NOT IN (SELECT [" + me.PrimaryKeyName + "] FROM [" + tableName + "])";
                    count += db.ExecuteNonQuery(sql, tableName);
                }
            }
            if (unknownOrphanTypes != null && unknownOrphans > 1000)
            {
                Log("Warn: sharepointdocumentlocation SyncFilter should exclude Locations referring to these entities: " + unknownOrphanTypes + Environment.NewLine, null);
            }

            if (count > 1000)
            {
                Log("Warn: " + count.ToString() + " sharepointdocumentlocation's ignored as they point to an unknown record\n", null);
            }

            // Execute uses this sum to decide whether the '^' reset runs.
            return count + unknownOrphans;
        }

        private static void CalculateFullUrlForLocations(IDatabase db, string query, HashSet<Guid> newLocations, Action<string, string> Log)
        {
            var sb = new StringBuilder();
            // The query is rerun until it returns no rows. This ends because each processed id
            // either gets a FullUrl or is deleted, so it no longer matches.
            while (true)
            {
                // At most 2000 ids are read per pass, and the reader is disposed before any row is
                // updated.
                var loctionIds = new List<Guid>(2000);
                using (var reader = db.ExecuteReader(query))
                    while (loctionIds.Count < 2000 && reader.Read())
                        loctionIds.Add(reader.GetGuid(0));
                if (loctionIds.Count == 0)
                    break;
                foreach (var id in loctionIds)
                {
                    // Each location starts with an empty buffer and Guid.Empty; the recursion
                    // fills both.
                    sb.Length = 0;
                    Guid siteId = Guid.Empty;
                    UpdateFullUrl(db, sb, ref siteId, id, newLocations, Log);
                }
            }
        }

        /// <summary>
        /// Counts parent cycles detected across all calls; only the first 100 are logged, but every
        /// cyclic row is deleted.
        /// </summary>
        static int n_recursions;
        /// <summary>
        /// Locations whose parent chain is currently being resolved on this thread.
        /// </summary>
        [ThreadStatic]
        static HashSet<Guid> resolvingLocations;
        /// <summary>
        /// Appends the full URL of location id to sb, sets siteId, stores both on the row and
        /// returns true. It returns false when the row is missing or gets deleted. The URL is the
        /// cached FullUrl if set, else absoluteurl with sitecollectionid as the site, else the
        /// parent's URL plus '/' and relativeurl. A site parent contributes an empty URL and its id
        /// becomes siteId. Example: under a site, relativeurl 'account' gives '/account'; a child
        /// with 'a1' gives '/account/a1' with the same siteId.
        /// </summary>
        private static bool UpdateFullUrl(IDatabase db, StringBuilder sb, ref Guid siteId, Guid id, HashSet<Guid> newSites, Action<string, string> Log)
        {
            Guid parentLocation = Guid.Empty;
            string parentLocationTarget = null;
            string relativeUrl = null;
            string absoluteUrl = null;
            bool spSiteParent = false;
            using (var record = db.ExecuteReader("SELECT absoluteurl,fullurl,parentsiteorlocation,regardingobjectid,relativeurl,sitecollectionid,siteid,parentsiteorlocationTarget, name FROM sharepointdocumentlocation WHERE sharepointdocumentlocationid=?", id))
            {
                if (!record.Read())
                    return false;

                // try to reuse cached values first
                var fullUrl = record[1] as string;
                // '^' marks an orphan, which is recomputed as if FullUrl were empty.
                if (fullUrl != null && fullUrl != "^")
                {
                    siteId = record.GetGuid(6);
                    sb.Append(fullUrl);
                    return true;
                }

                // try to use root absoultUrl
                absoluteUrl = record[0] as string;
                if (!string.IsNullOrEmpty(absoluteUrl))
                {
                    // An absolute URL without a site collection cannot be placed, so the row is
                    // removed.
                    if (record[5] == DBNull.Value) // sitecollectionid
                        return DeleteInvalidLocation(db, id);
                    siteId = (Guid)record[5]; // sitecollectionid
                    sb.Append(absoluteUrl);
                }
                else // go deeper
                {
                    relativeUrl = record[4] as string; // relativeurl
                    if (record[2] == DBNull.Value) // parentsiteorlocation
                        return DeleteInvalidLocation(db, id);
                    parentLocation = (Guid)record[2];
                    parentLocationTarget = record.GetString(7);
                    // A direct self-reference, or a parent that is already being resolved
                    // further up (a longer cycle), stops the recursion.
                    if (parentLocation == id || (resolvingLocations != null && resolvingLocations.Contains(parentLocation)))
                    {
                        if (n_recursions++ < 100) // avoid infinite recursion!
                            Log("Warn: sharepointdocumentlocation record [" + record.GetSafeString(8) + ", " + id.ToString() + "] points to itself as a parent. Deleted to prevent infinite recursion.\n", null);
                        return DeleteInvalidLocation(db, id);
                    }
                }
                // A non-null regardingobjectid decides later whether this id is added to newSites.
                spSiteParent = !record.IsDBNull(3); // reference to a crm entity
            }

            if (string.IsNullOrEmpty(absoluteUrl))
            {
                // parent is a site, not another location
                if (parentLocationTarget != "sharepointdocumentlocation")
                    siteId = parentLocation;
                else
                {
                    if (resolvingLocations == null)
                        resolvingLocations = new HashSet<Guid>();
                    // The id is registered before recursing so that a chain leading back here is
                    // caught by the cycle check. The finally block removes it even if the
                    // recursion throws.
                    resolvingLocations.Add(id);
                    bool parentOk;
                    try
                    {
                        parentOk = UpdateFullUrl(db, sb, ref siteId, parentLocation, newSites, Log);
                    }
                    finally
                    {
                        resolvingLocations.Remove(id);
                    }
                    // A parent that was missing or deleted takes this row with it, so deletions
                    // cascade down the chain.
                    if (!parentOk)
                        return DeleteInvalidLocation(db, id);
                }

                // A separating '/' is added unless relativeurl already starts with one; an empty
                // relativeurl leaves just '/' after the parent's URL.
                if (string.IsNullOrEmpty(relativeUrl) || relativeUrl[0] != '/')
                    sb.Append('/');

                absoluteUrl = sb.Append(relativeUrl).ToString();
            }


            // validate fullurl

            if (!string.IsNullOrEmpty(absoluteUrl))
            {
                if (spSiteParent)
                    newSites.Add(id);

                // Storing the result caches it, so siblings and children that reach this row later
                // stop at the FullUrl check.
                db.ExecuteSingleNonQuery("UPDATE sharepointdocumentlocation SET FullUrl=?, SiteId=? WHERE sharepointdocumentlocationid=?", absoluteUrl, siteId, id);
            }
            return true;
        }

        /// <summary>
        /// Always returns false so that callers can return its result directly as the failure
        /// value.
        /// </summary>
        private static bool DeleteInvalidLocation(IDatabase db, Guid id)
        {
            db.ExecuteSingleNonQuery("DELETE FROM sharepointdocumentlocation WHERE sharepointdocumentlocationid=?", id);
            return false;
        }
    }
}
