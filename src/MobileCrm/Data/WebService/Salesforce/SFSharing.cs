/*
 * Keeps a local copy of the records that server share objects grant to the current user, and a
 * per-entity local table listing the ids of those shared records. Initialization runs once per
 * instance: it collects the user's id and the ids of all groups the user belongs to, directly,
 * through the user's role, or through nested groups. SharedSync then goes through each entity in
 * the share-object map. It fetches share rows matching those ids, all of them on the first run or
 * only those modified since the stored anchor date later. It downloads any records not yet held
 * locally, saves the shared ids, and advances the anchor. It then deletes local records the server
 * no longer returns, except those with pending local changes. Counters gathered along the way are
 * written as one summary log line when SharedSync ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Integration;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Salesforce
{
    /// <summary>
    /// The instance keeps its sharing state across calls: the map from entity name to share-object
    /// name, the resolved user and group ids, and a status so that initialization runs at most
    /// once.
    /// </summary>
    public class SFSharing
    {
        /// <summary>
        /// Callbacks and switches supplied by the caller. The wrappers in SFSharingContext invoke
        /// CheckAbort, Logger, SetTitle and IncrementDownloadCounter only when they are set.
        /// </summary>
        public class SFSyncContext
        {
            /// <summary>
            /// Called once for each downloaded record of an entity that has a binary content
            /// property. The first argument is always false, and the record and string arguments
            /// are always null; a true result counts as one received attachment.
            /// </summary>
            public Func<bool, MetaEntity, Guid, ServerEntity, IDatabase, IWritableDataRecord, string, bool> AttachmentReceived;
            public Action<int> IncrementDownloadCounter;
            public Action<string> SetTitle;
            public Action CheckAbort;
            public Action<string, string> Logger;
            /// <summary>
            /// When true, extra per-entity timing and count lines are logged.
            /// </summary>
            public bool LogDetails;
            /// <summary>
            /// Running count of inserted or deleted records per entity name, added to by
            /// AddChanged. When this is null, only the Recv statistic is updated.
            /// </summary>
            public Dictionary<string, int> m_changeCounts;
        }
        /// <summary>
        /// Counters for the summary line. TotalTime is measured from m_t0, which is taken when the
        /// Stats is created, that is, when the SFSharing is constructed.
        /// </summary>
        private class Stats
        {
            internal int m_cntConflicts;
            internal int m_cntAttachments;
            internal int m_Recv;
            internal int m_checkUnsharedTim;
            internal int m_checkUnsharedCalls;

            readonly int m_t0 = Environment.TickCount;

            /// <summary>
            /// Builds one self-closing element. Recv and TotalTime are always written; the other
            /// attributes appear only when nonzero. For example, Recv 5 and 3 API calls give
            /// "&lt;SyncShared  Recv='5' ApiCalls='3' TotalTime='…ms' /&gt;".
            /// </summary>
            public string AsString(int cntApiCalls)
            {
                var b = new StringBuilder("<SyncShared ");
                b.Append(" Recv='").Append(m_Recv).Append('\'');
                if (cntApiCalls > 0)
                    b.Append(" ApiCalls='").Append(cntApiCalls).Append('\'');
                if (m_cntConflicts > 0)
                    b.Append(" Conflicts='").Append(m_cntConflicts).Append('\'');
                if (m_cntAttachments > 0)
                    b.Append(" Attachments='").Append(m_cntAttachments).Append('\'');
                if (m_checkUnsharedTim > 0)
                    b.Append(" CheckUnshared='").Append(m_checkUnsharedTim).Append("ms/").Append(m_checkUnsharedCalls).Append("calls'");
                b.Append(" TotalTime='").Append(Environment.TickCount - m_t0).Append("ms' />");
                return b.ToString();
            }
        }
        /// <summary>
        /// Wraps the database, the configuration and the optional sync context so that the rest of
        /// the class can report progress and statistics without null checks of its own.
        /// </summary>
        private class SFSharingContext
        {
            public IDatabase m_db;
            public Configuration m_config;
            private readonly SFSyncContext m_syncCtx;

            private readonly Stats m_stats = new Stats();

            public SFSharingContext(IDatabase db, Configuration config, SFSyncContext syncContext = null)
            {
                m_db = db;
                m_config = config;
                m_syncCtx = syncContext;
            }

            public bool LogDetails => m_syncCtx?.LogDetails == true;

            public void CheckAbort()
            {
                m_syncCtx?.CheckAbort?.Invoke();
            }
            /// <summary>
            /// Makes sure every message ends in a newline before it reaches the logger; the
            /// logger's second argument is always null.
            /// </summary>
            public void Log(string str)
            {
                if (!str.EndsWith("\n"))
                    str += '\n';
                m_syncCtx?.Logger?.Invoke(str, null);
            }
            public void LogStats(int cntApiCalls)
            {
                Log(m_stats.AsString(cntApiCalls));
            }

            public void AddConflicts(int cnt)
            {
                m_stats.m_cntConflicts += cnt;
            }
            public void AddCheckUnshared(int apiCalls, int ms)
            {
                m_stats.m_checkUnsharedCalls += apiCalls;
                m_stats.m_checkUnsharedTim += ms;
            }

            /// <summary>
            /// Adds cnt to the entity's running total, starting from 0 when the entity has no entry
            /// yet. For example, cnt 3 on a missing key stores 3, and a later cnt 2 makes it 5.
            /// Recv is increased whether or not a dictionary is present.
            /// </summary>
            public void AddChanged(string entity, int cnt)
            {
                if (m_syncCtx != null)
                {
                    var d = m_syncCtx.m_changeCounts;
                    if (d != null)
                    {
                        d.TryGetValue(entity, out int c);
                        d[entity] = c + cnt;
                    }
                }
                m_stats.m_Recv += cnt;
            }
            public void AttachmentReceived(MetaEntity meta, Guid id, ServerEntity remote)
            {
                if (this != null)
                {
                    var res = m_syncCtx?.AttachmentReceived(false, meta, id, remote, m_db, null, null);
                    if (res == true)
                        m_stats.m_cntAttachments++;
                }
            }
            public void IncrementDownloadCounter(int nDownloaded)
            {
                if (this != null)
                    m_syncCtx?.IncrementDownloadCounter?.Invoke(nDownloaded);
            }
            public void SetTitle(string name)
            {
                if (this != null)
                    m_syncCtx?.SetTitle?.Invoke(name);
            }
        }

        /// <summary>
        /// Sync anchor for one entity's shares, kept as a row in rs_sync2 whose tableName matches
        /// the local share table's name. A missing row, which gives a null LastSyncDate, selects a
        /// full sync.
        /// </summary>
        private class ShareTableAnchor
        {
            private readonly string m_anchorId;
            private readonly DateTime m_syncStart;
            public ShareTableAnchor(IDatabase db, string entityName)
            {
                m_anchorId = "rs_" + entityName + "_Share";
                // The start time is taken before any download. Commit stores it as the next
                // LastSyncDate, so the next incremental fetch also covers shares modified while
                // this sync was running.
                m_syncStart = DateTime.UtcNow;
                LastSyncDate = (DateTime?)db.ExecuteSingleScalar("SELECT LastSyncDate FROM rs_sync2 WHERE tableName=?", m_anchorId);
            }
            public DateTime? LastSyncDate { get; private set; }
            /// <summary>
            /// Updates the row when one was read in the constructor and inserts it otherwise.
            /// maxrowversion is written as null.
            /// </summary>
            public void Commit(IDatabase db)
            {
                var sql = LastSyncDate.HasValue
                    ? "UPDATE rs_sync2 SET maxrowversion=?, LastSyncDate=?, LastSyncDateFinish=? WHERE tableName=?"
                    : "INSERT INTO rs_sync2 (maxrowversion, LastSyncDate, LastSyncDateFinish, tableName) VALUES (?,?,?,?)";
                db.ExecuteSingleNonQuery(sql, null, m_syncStart, DateTime.UtcNow, m_anchorId);
            }
            /// <summary>
            /// Removing the row makes the next anchor for this entity see no LastSyncDate, so that
            /// sync takes the full path.
            /// </summary>
            public void Clear(IDatabase db)
            {
                db.ExecuteSingleNonQuery("DELETE FROM rs_sync2 WHERE tableName=?", m_anchorId);
                LastSyncDate = null;
            }
        }

        private Dictionary<string, string> m_shareObjects;
        private SFSharingContext m_context;

        private IEnumerable<Guid> m_userOrGroupIds;
        /// <summary>
        /// 0 means not yet initialized, 1 means initialization was attempted and failed, and 2
        /// means ready. Status 1 is never retried by this instance.
        /// </summary>
        private int m_status;

        /// <summary>
        /// Page size for record downloads and batch size for the server checks in SyncUnshared.
        /// </summary>
        private const int LimitForInClauseIds = 180;
        /// <summary>
        /// Upper limit on the shared ids collected for one entity in a single download.
        /// </summary>
        private const int MaxSharedPerEntity = 10000;

        public SFSharing(Dictionary<string, string> shareObjects, IDatabase db, Configuration config, SFSyncContext syncContext = null)
        {
            m_shareObjects = shareObjects;
            m_context = new SFSharingContext(db, config, syncContext);
        }

        /// <summary>
        /// Sets status 1 before trying, so that a failure is remembered and later calls return
        /// false at once. Returns true only after GetMyGroups completes without throwing.
        /// </summary>
        bool Initialize()
        {
            if (m_status == 0)
            {
                m_status = 1;
                string errMsg = null;

                if (m_shareObjects == null || m_shareObjects.Count == 0)
                    errMsg = "No share objects accessible to this user";
                else
                {
                    try
                    {
                        // If GetMyGroups reports a customization problem, it returns an empty set.
                        // The message is logged, but status still becomes 2, with only the user's
                        // own id in the set.
                        var myIds = GetMyGroups(m_context.m_db, m_context.m_config, out errMsg);
                        myIds.Add(m_context.m_config.Settings.SystemUserId);
                        m_userOrGroupIds = myIds;
                        m_status = 2;
                    }
                    catch (Exception exc)
                    {
                        // After an exception the status stays at 1, so SharedSync and
                        // CreateShareFetch return false or null for the rest of this instance's
                        // life.
                        errMsg = exc.ExceptionToString();
                    }
                }

                if (errMsg != null)
                    m_context.Log("Sharing initialization failed: " + errMsg);
            }

            return m_status == 2;
        }

        /// <summary>
        /// Returns null when the three group-related entities and their needed properties all exist
        /// in metadata. Otherwise it returns a message naming each missing item followed by a
        /// space, for example "…: sf_group.relatedid sf_groupmember ".
        /// </summary>
        static string ValidateCustomization()
        {
            var sts = "";
            if (!Metadata.Entities.TryGetValue("sf_user", out MetaEntity meta))
                sts += "sf_user ";
            else if (meta["userroleid"] == null)
                sts += "sf_user.userroleid ";
            if (!Metadata.Entities.TryGetValue("sf_group", out MetaEntity meta2))
                sts += "sf_group ";
            else if (meta2["relatedid"] == null)
                sts += "sf_group.relatedid ";
            if (!Metadata.Entities.TryGetValue("sf_groupmember", out MetaEntity meta3))
                sts += "sf_groupmember ";
            else
            {
                if (meta3["userorgroupid"] == null)
                    sts += "sf_groupmember.userorgroupid ";
                if (meta3["groupid"] == null)
                    sts += "sf_groupmember.groupid ";
            }
            if (sts.Length != 0)
                return "Customization problem: Disabled entities/properties: " + sts;
            return null;
        }
        /// <summary>
        /// Builds the set of group ids that share rows may target for this user. It first adds the
        /// groups tied to the user's role and the groups the user is a direct member of. It then
        /// repeatedly adds every group that contains a group already in the set. The user's own id
        /// is not added here.
        /// </summary>
        internal static HashSet<Guid> GetMyGroups(IDatabase db, Configuration config, out string error)
        {
            var myIds = new HashSet<Guid>();
            error = ValidateCustomization();
            if (error != null)
                return myIds;

            var id = config.Settings.SystemUserId;
            // get my own userrole
            var myRoleId = db.ExecuteSingleScalar("SELECT userroleid FROM sf_user WHERE id=?", id);
            if (myRoleId != null)
            {
                // get all groups, I'm directly member of
                using (var r2 = db.ExecuteReader("SELECT id FROM sf_group WHERE relatedid=?", (Guid)myRoleId))
                {
                    while (r2.Read())
                        myIds.Add(r2.GetGuid(0));
                }
            }

            using (var r2 = db.ExecuteReader("SELECT groupid FROM sf_groupmember WHERE userorgroupid=?", id))
            {
                while (r2.Read())
                    myIds.Add(r2.GetGuid(0));
            }

            // iterate while the collection size grows
            while (myIds.Count > 0)
            {
                var n = myIds.Count;

                using (var r2 = db.ExecuteReader("SELECT groupid, userorgroupid FROM sf_groupmember WHERE userorgroupidTarget='sf_group'"))
                {
                    while (r2.Read())
                    {
                        var toId = r2.GetGuid(0);
                        var fromId = r2.GetGuid(1);
                        if (myIds.Contains(fromId))
                            myIds.Add(toId);
                    }
                }

                if (n == myIds.Count)
                    break;
            }
            return myIds;
        }

        public bool SharedSync(SalesforceService sfService)
        {
            // Returns false without syncing anything when initialization failed now or on an
            // earlier call.
            if (!Initialize())
                return false;

            int nApiCallsStart = sfService.NumApiCalls;
            var ctx = m_context;
            try
            {
                foreach (var kvp in m_shareObjects)
                {
                    var entityName = kvp.Key;
                    var meta = Metadata.TryGetEntity(entityName);
                    // Entities in the share map that have no local metadata are skipped, and their
                    // anchors are not touched.
                    if (meta == null)
                        continue;

                    string txtFmt = Localization.GetTextOrDefault("FmtSyncShares", "Syncing Shares: {0}");
                    string txtName = Localization.GetTextOrDefault(entityName, entityName);
                    string txtWho = string.Format(CultureInfo.CurrentCulture, txtFmt, txtName);
                    ctx.SetTitle(txtWho);

                    var finfo = new ShareTableAnchor(ctx.m_db, entityName);

                    if (!finfo.LastSyncDate.HasValue)
                        SharedFullSync(sfService, meta);
                    else
                        SharedIncSync(sfService, meta, finfo.LastSyncDate.Value);
                    // The anchor is committed only after the share download returns, so an
                    // exception or abort during the download leaves the previous date in place for
                    // the next run.
                    finfo.Commit(ctx.m_db);
                    // The check for records that are no longer shared runs for every entity after
                    // its anchor is committed, including on the first full sync.
                    SyncUnshared(ctx, sfService, meta);
                }

                return true;
            }
            finally
            {
                // Runs even when an entity throws or the sync is aborted, so the summary covers
                // the partial work.
                ctx.LogStats(sfService.NumApiCalls - nApiCallsStart);
            }
        }

        /// <summary>
        /// On a first sync only the shared ids are recorded in the local share table; no records
        /// are downloaded here. Returns the number of ids saved.
        /// </summary>
        int SharedFullSync(SalesforceService sfService, MetaEntity meta)
        {
            string entityName = meta.Name;
            var ids = DownloadSharedIds(entityName, null, sfService);
            if (ids != null && ids.Count > 0)
            {
                SaveNewShares(m_context.m_db, ids, entityName);
                return ids.Count;
            }
            return 0;
        }
        /// <summary>
        /// Downloads the ids of shares modified since lastSyncDate, fetches only the records of
        /// those ids not already in the entity's local table, then records every returned id in the
        /// share table. Returns the number of share ids received.
        /// </summary>
        int SharedIncSync(SalesforceService sfService, MetaEntity meta, DateTime lastSyncDate)
        {
            var ctx = m_context;
            IDatabase db = ctx.m_db;
            string entityName = meta.Name;
            int n = 0;
            var sharedIds = DownloadSharedIds(entityName, lastSyncDate, sfService);
            if (sharedIds != null && sharedIds.Count > 0)
            {
                n = sharedIds.Count;

                // Ids already held locally are not downloaded again, but all ids in sharedIds are still
                // written to the share table below.
                var toDownload = Except(db, sharedIds, entityName, meta.PrimaryKeyName);
                if (ctx.LogDetails)
                {
                    var alreadyLocalCount = sharedIds.Count - toDownload.Count;
                    if (alreadyLocalCount > 0)
                        ctx.Log(alreadyLocalCount.ToString() + "shared " + entityName + " recs ignored as they are already on the client");
                }

                DownloadRecords(ctx, sfService, meta, toDownload);
                SaveNewShares(db, sharedIds, entityName);
            }

            return n;
        }

        /// <summary>
        /// Fetches the given ids with every stored property except virtual, local-only and
        /// binary-content ones. Everything returned is buffered in memory and then inserted in one
        /// transaction, and the inserted count is added to the change statistics.
        /// </summary>
        static void DownloadRecords(SFSharingContext ctx, SalesforceService sfService, MetaEntity meta, IEnumerable<Guid> ids)
        {
            var db = ctx.m_db;
            string entityName = meta.Name;

            var sfInfo = SalesforceMetadata.GetEntityByRenvarenName(entityName);
            var binaryProp = Metadata.BinaryContentProperty(meta);

            Fetch fetch = new Fetch(entityName);
            fetch.Entity.Filter.In(meta.PrimaryKeyName, ids);

            var lst = new List<MobileCrm.Data.FetchXml.Attribute>();
            foreach (var p in meta.Properties)
            {
                if (!p.IsVirtual && !p.IsLocalOnly && p.Name != binaryProp)
                    lst.Add(new MobileCrm.Data.FetchXml.Attribute { Name = p.Name });
            }
            fetch.Entity.Attributes = lst;

            var t0 = Environment.TickCount;
            var fetchXml = fetch.Serialize();
            var prm = new FetchRequestParams { PageSize = LimitForInClauseIds };
            var lstEntities = new List<ServerEntity>();
            foreach (var rso in sfService.ExecuteFetch(fetchXml, prm, false, sfInfo))
            {
                lstEntities.Add(rso);
                // Progress is reported in whole pages, with the remainder reported afterwards. For
                // example, 400 records give increments of 180, 180, then 40, and an abort check
                // follows each full page.
                if (lstEntities.Count % prm.PageSize == 0)
                {
                    ctx.IncrementDownloadCounter(prm.PageSize);
                    ctx.CheckAbort();
                }
            }
            if (lstEntities.Count % prm.PageSize != 0)
                ctx.IncrementDownloadCounter(lstEntities.Count % prm.PageSize);

            var sLog = "Download " + entityName + " shares -> " + lstEntities.Count.ToString() + " recs / " + (Environment.TickCount - t0).ToString() + "ms";

            // download is done, now save the shared records locally
            t0 = Environment.TickCount;
            if (lstEntities.Count > 0)
            {
                bool bTextEntity = ctx.m_config.Settings.SyncEmailAsText && entityName == EmailModel.Schema.EntityName;

                // The attachment callback runs only when the entity has a binary content property
                // other than "entityimage". The binary property itself is left out of the values
                // read into the new row.
                bool bAttachmentReceived = binaryProp != null && binaryProp != "entityimage";
                var fnFilter = binaryProp != null ? new Func<string, bool>(s => s != binaryProp) : null;

                // default to current date
                var dtDefValue = DateTime.UtcNow;
                // Drops the milliseconds, for example turning 12:00:00.734 into 12:00:00.000. The
                // result is the default date passed to Read for each record.
                dtDefValue = dtDefValue.AddMilliseconds(-dtDefValue.Millisecond);

                // All rows are added through one multi-insert and flushed before the transaction
                // commits, so the entity's records for this batch are saved together.
                using (var tr = db.BeginTransaction())
                {
                    var multiInsert = new MultiInsertDataRecord(db, entityName, true);
                    using (var dwX = db.OpenTableOnPrimaryKey(entityName))
                    {
                        foreach (var remote in lstEntities)
                        {
                            var id = remote.GetKey(meta.PrimaryKeyName);

                            // transactional email: translate Html to plaintext
                            if (bTextEntity && remote.TryGetValue(EmailModel.Schema.description, out object o) && o != null)
                                remote[EmailModel.Schema.description] = HtmlTools.RegexStripHTML(o.ToString());

                            var dr = dwX.CreateInsertRecord();
                            remote.Read(dr, fnFilter, dtDefValue);

                            if (bAttachmentReceived)
                                ctx.AttachmentReceived(meta, id, remote);

                            multiInsert.Add(dr);
                        }
                        multiInsert.Flush();
                    }
                    tr.Commit();
                }
                ctx.AddChanged(entityName, lstEntities.Count);
            }

            if (ctx.LogDetails)
            {
                var tSaved = Environment.TickCount - t0;
                if (tSaved > 30)
                    sLog += "; Saved in " + tSaved.ToString() + "ms";
                ctx.Log(sLog);
            }
        }
        /// <summary>
        /// Creates the entity's share table with a single primary-key id column when it does not
        /// exist yet. It then inserts every id in one transaction.
        /// </summary>
        static void SaveNewShares(IDatabase db, ICollection<Guid> ids, string entityName)
        {
            var localTable = GetLocalShareTable(entityName);
            if (!db.TableExists(localTable))
                db.ExecuteSingleNonQuery("CREATE TABLE " + localTable + "([id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY)");

            using (ITransaction tr = db.BeginTransaction())
            {
                using (IDataWriter dw = db.OpenTableOnPrimaryKey(localTable))
                {
                    var multiInsert = new MultiInsertDataRecord(db, localTable, true);
                    foreach (Guid id in ids)
                    {
                        var dr = dw.CreateInsertRecord();
                        dr.SetValue(0, id);
                        multiInsert.Add(dr);
                    }
                    multiInsert.Flush();
                }
                tr.Commit(); // of putting the recs to db
            }
        }

        /// <summary>
        /// Download the IDs of remote shared enties
        /// </summary>
        internal HashSet<Guid> DownloadSharedIds(string entityName, DateTime? lastSyncDate, SalesforceService sfService)
        {
            var fetch = CreateShareFetch(entityName, lastSyncDate, out string sharedId, out var resc, sfService);
            if (fetch == null)
                return null;

            var ctx = m_context;
            var fetchXml = fetch.Serialize();
            var t0 = Environment.TickCount;

            var setRemoteShares = new HashSet<Guid>();
            var prm = new FetchRequestParams();
            foreach (var remote in sfService.ExecuteFetch(fetchXml, prm, false, resc))
            {
                // The record id is read from the share row's parent-id column, whose name
                // CreateShareFetch chooses for this share object.
                Guid myId = (Guid)remote[sharedId];
                setRemoteShares.Add(myId);
                // Checks for an abort each time the collected count reaches a multiple of the
                // fetch page size.
                if (setRemoteShares.Count % prm.PageSize == 0)
                    ctx.CheckAbort();
                // Stops at MaxSharedPerEntity ids. The partial set is still returned, so its ids
                // are saved and the anchor advances.
                if (setRemoteShares.Count >= MaxSharedPerEntity)
                {
                    ctx.Log("WARN: More than " + MaxSharedPerEntity.ToString() + " shared records for entity " + entityName + "; the rest is ignored");
                    break;
                }
            }

            if (ctx.LogDetails)
            {
                string msg = "GetListOfShareIds(" + entityName + ")";
                if (lastSyncDate != null)
                    msg += " since " + lastSyncDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
                ctx.Log(msg + " -> " + setRemoteShares.Count.ToString() + " recs, " + (Environment.TickCount - t0).ToString() + "ms");
            }

            return setRemoteShares;
        }

        /// <summary>
        /// Builds query metadata for the share object by hand: an id, the column linking to the
        /// shared record, UserOrGroupId and LastModifiedDate. It filters UserOrGroupId to the
        /// user's resolved ids and, when a last sync date is given, keeps only rows with
        /// LastModifiedDate on or after that date, converted to server time when a service is
        /// supplied.
        /// </summary>
        internal Fetch CreateShareFetch(string entityName, DateTime? lastSyncDate, out string parentId,
                out SalesforceEntityMetadata sfMeta, ICrmService sfService = null)
        {
            parentId = "ParentId";
            sfMeta = null;
            if (!Initialize())
                return null;
            if (!m_shareObjects.TryGetValue(entityName, out string shareTable))
                return null;

            // get details about the shared table
            var table = shareTable.EndsWith("__Share") ?
                shareTable.Substring(0, shareTable.Length - 7) : shareTable.Substring(0, shareTable.Length - 5);

            switch (table)
            {
            case "Account": parentId = "AccountId"; break;
            case "Asset": parentId = "AssetId"; break;
            case "Campaign": parentId = "CampaignId"; break;
            case "Case": parentId = "CaseId"; break;
            case "Contact": parentId = "ContactId"; break;
            case "Individual": parentId = "IndividualId"; break;
            case "Lead": parentId = "LeadId"; break;
            case "Opportunity": parentId = "OpportunityId"; break;
            case "User": parentId = "UserId"; break;
            }

            var met = new MetaEntity(shareTable, "id");
            var primKeyProp = new MetaProperty(met.PrimaryKeyName, Renvaren.Common.CrmType.PrimaryKey);
            met.Add(primKeyProp);
            met.Add(new MetaProperty(parentId, Renvaren.Common.CrmType.UniqueIdentifier));
            met.Add(new MetaProperty("UserOrGroupId", Renvaren.Common.CrmType.UniqueIdentifier));
            met.Add(new MetaProperty("LastModifiedDate", Renvaren.Common.CrmType.DateTime));

            sfMeta = new SalesforceEntityMetadata(met, shareTable, shareTable, met.PrimaryKeyName);
            sfMeta.AddProperty(met.PrimaryKeyName, met.PrimaryKeyName, PropertyPermission.All, null);
            sfMeta.AddProperty(parentId, parentId, PropertyPermission.All, null);
            sfMeta.AddProperty("UserOrGroupId", "UserOrGroupId", PropertyPermission.All, null);
            sfMeta.AddProperty("LastModifiedDate", "LastModifiedDate", PropertyPermission.All, null);

            var fetch = new Fetch(met);
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.In("UserOrGroupId", m_userOrGroupIds);

            // download remote
            if (lastSyncDate != null)
            {
                if (sfService != null)
                    fetch.Entity.Filter.Where("LastModifiedDate", "ge", ICrmServiceHelper.ToServerTime(sfService, lastSyncDate.Value));
                else
                    fetch.Entity.Filter.Where("LastModifiedDate", "ge", lastSyncDate);
            }

            return fetch;
        }

        /// <summary>
        /// Queries the server for a batch of ids and returns those it did not return, meaning the
        /// user can no longer see them. For example, asking for A, B and C and receiving A and C
        /// yields B. Duplicate input ids collapse in the dictionary.
        /// </summary>
        static IEnumerable<Guid> CheckUnshared(ICrmService service, MetaEntity meta, IEnumerable<Guid> ids)
        {
            string pKey = meta.PrimaryKeyName;

            Fetch fetch = new Fetch(meta.Name);
            fetch.Entity.AddAttribute(meta.PrimaryKeyName, false);
            fetch.Entity.Filter.In(pKey, ids);

            var dId = new Dictionary<Guid, Guid>();
            foreach (var i in ids)
                dId[i] = i;

            foreach (var ent in ICrmServiceHelper.ExecuteFetch(service, meta, fetch))
            {
                Guid id = (Guid)ent[pKey];
                dId.Remove(id);
            }
            return dId.Keys;
        }

        /// <summary>
        /// Reconciles the local share table with the server. Ids the server no longer returns are
        /// removed locally unless they have pending changes. A pending local delete only drops the
        /// share id, while a pending update is resolved as a conflict. All database changes for one
        /// entity go into one transaction.
        /// </summary>
        static void SyncUnshared(SFSharingContext ctx, ICrmService service, MetaEntity meta)
        {
            IDatabase db = ctx.m_db;
            string entityName = meta.Name;
            string localTable = GetLocalShareTable(entityName);
            if (!db.TableExists(localTable))
                return;

            // check if there are some changes
            var setLocalShareIds = new List<Guid>();
            using (var r = db.ExecuteReader("SELECT id FROM " + localTable))
            {
                while (r.Read())
                    setLocalShareIds.Add(r.GetGuid(0));
            }

            if (setLocalShareIds.Count == 0)
                return; // no shared records

            int apiDeletedUnshared = 0;
            int apiConflictsDel = 0;
            int apiCalls = 0;
            int tApiCalls = Environment.TickCount;

            var ids = new HashSet<Guid>();
            // Checks the ids in batches of LimitForInClauseIds with one server query each. For
            // example, 400 ids take 3 calls, of 180, 180 and 40 ids.
            for (int i = 0; i < setLocalShareIds.Count; i += LimitForInClauseIds)
            {
                var wnd = setLocalShareIds.Skip(i).Take(LimitForInClauseIds);
                foreach (var id in CheckUnshared(service, meta, wnd))
                    ids.Add(id);
                apiCalls++;
            }
            int tDb = Environment.TickCount;
            if (ids.Count > 0)
            {
                using (var trUnshared = db.BeginTransaction())
                {
                    // things that are locally modifed shouldn't be deleted
                    var modNotDeleted = new List<Guid>();
                    var delNotDeleted = new List<Guid>();
                    // Splits the unshared ids that have changelog entries into pending deletes and
                    // other pending changes.
                    using (var r = db.ExecuteReader("SELECT id, type FROM rs_changelog WHERE entityname=?", entityName))
                    {
                        while (r.Read())
                        {
                            Guid id2 = r.GetGuid(0);
                            if (ids.Contains(id2))
                            {
                                if (r.GetInt32(1) == (int)Synchronization.ChangeType.Delete)
                                    delNotDeleted.Add(id2);
                                else
                                    modNotDeleted.Add(id2);
                            }
                        }
                    }
                    // A record already deleted on the device only loses its share id; its
                    // changelog entry and the rest of the handling are left alone.
                    if (delNotDeleted.Count > 0)
                    {
                        ids.ExceptWith(delNotDeleted);
                        DeleteLocalRecords(db, localTable, "id", delNotDeleted);
                    }

                    //use the server wins to decide what to do
                    if (modNotDeleted.Count > 0)
                    {
                        // The server wins unless any of three attribute flag bits is set on the
                        // entity, in which case the conflict is marked for custom handling.
                        Synchronization.ConflictResolution resolution = Synchronization.ConflictResolution.ServerEntityWins;
                        if (((int)meta.Attributes & 16384) != 0)
                            resolution = Synchronization.ConflictResolution.CustomHandling;
                        else if (((int)meta.Attributes & 65536) != 0)
                            resolution = Synchronization.ConflictResolution.CustomHandling;
                        else if (((int)meta.Attributes & 32768) != 0)
                            resolution = Synchronization.ConflictResolution.CustomHandling;

                        foreach (var id in modNotDeleted)
                        {
                            string sName = Reference.LoadEntityPrimaryName(id, entityName, "?", db);
                            string msg = "Conflict: " + entityName + " ID[" + id + "] Name[" + sName + "]: " +
                                "Device:Update|Server:AccessRevoked -> " + resolution.ToString();

                            if (resolution == Synchronization.ConflictResolution.ServerEntityWins)
                            {
                                // Discards the pending change and the local record. The change
                                // count and the log note apply only when a row was actually
                                // deleted.
                                db.ExecuteSingleNonQuery("DELETE FROM [rs_changelog] WHERE [id]=?", id);
                                if (db.ExecuteNonQuery("DELETE FROM [" + entityName + "] WHERE [" + meta.PrimaryKeyName + "]=?", id) > 0)
                                {
                                    ctx.AddChanged(entityName, 1);
                                    msg += " (LocalRecordDeleted)";
                                }
                            }
                            else
                            {
                                // Keeps the record and its pending change, marking the changelog
                                // entry with SharingLost and empty text.
                                db.ExecuteNonQuery("UPDATE rs_changelog SET exkind=?, extext=? WHERE id=?",
                                    (int)Synchronization.ExceptionKind.SharingLost, "", id);
                                apiConflictsDel++;
                            }
                            ctx.Log(msg);
                        }
                        ctx.AddConflicts(modNotDeleted.Count);
                        // Conflicted ids stay in the share table and are checked again on the next
                        // sync.
                        ids.ExceptWith(modNotDeleted);
                    }

                    if (ids.Count > 0)
                    {
                        // The returned count is the number of entity rows actually deleted, which
                        // can be less than ids.Count when some records were never downloaded.
                        apiDeletedUnshared = DeleteLocalRecords(db, entityName, meta.PrimaryKeyName, ids);
                        ctx.AddChanged(entityName, apiDeletedUnshared);

                        // also keep the share table in sync
                        DeleteLocalRecords(db, localTable, "id", ids);
                    }
                    trUnshared.Commit();
                }
            }
            var tApiTotal = Environment.TickCount - tApiCalls;
            ctx.AddCheckUnshared(apiCalls, tApiTotal);

            if (ctx.LogDetails)
            {
                int tDelete = Environment.TickCount - tDb;
                StringBuilder b = new StringBuilder("<CheckUnshared Entity='").Append(entityName).Append('\'')
                    .Append(" Deleted='").Append(apiDeletedUnshared).Append('\'');
                if (apiConflictsDel > 0)
                    b.Append(" Conflicts='").Append(apiConflictsDel).Append('\'');
                b.Append(" ApiCalls='").Append(apiCalls).Append('\'');
                if (tDelete > 50)
                    b.Append(" DB='").Append(tDelete).Append("ms'");
                b.Append(" TotalTime ='").Append(tApiTotal).Append("ms'");
                b.Append(" />");
                ctx.Log(b.ToString());
            }
        }

        /// <summary>
        /// Deletes in chunks. When more than 400 ids remain it takes 200, otherwise it takes all
        /// that remain. For example, 450 ids give statements of 200 and 250, while 400 ids give one
        /// statement. Returns the total affected row count.
        /// </summary>
        private static int DeleteLocalRecords(IDatabase db, string table, string primaryKey, ICollection<Guid> ids)
        {
            int nDeleted = 0;
            int wnd = 200;
            for (var i = 0; i < ids.Count; )
            {
                int n = ids.Count - i;
                if (n > 2 * wnd)
                    n = wnd;

                var arr = ids.Skip(i).Take(n).Select(v => (object)v).ToArray();
                i += n;

                var sb = new StringBuilder("?");
                if (arr.Length > 1)
                    sb.Insert(1, ",?", arr.Length - 1);

                nDeleted += db.ExecuteNonQuery("DELETE FROM [" + table + "] WHERE [" + primaryKey + "] IN (" + sb + ")", arr);
            }
            return nDeleted;
        }
        /// <summary>
        /// Returns the subset of ids present in the table, using the same chunking as
        /// DeleteLocalRecords.
        /// </summary>
        private static HashSet<Guid> Intersect(IDatabase db, ICollection<Guid> ids, string table, string primaryKey)
        {
            var existing = new HashSet<Guid>();
            int wnd = 200;
            for (var i = 0; i < ids.Count;)
            {
                int n = ids.Count - i;
                if (n > 2 * wnd)
                    n = wnd;

                var arr = ids.Skip(i).Take(n).Select(v => (object)v).ToArray();
                i += n;

                var sb = new StringBuilder("?");
                if (arr.Length > 1)
                    sb.Insert(1, ",?", arr.Length - 1);

                using (var r = db.ExecuteReader("SELECT [" + primaryKey + "] FROM [" + table + "] WHERE [" + primaryKey + "] IN (" + sb + ")", arr))
                {
                    while (r.Read())
                        existing.Add(r.GetGuid(0));
                }
            }
            return existing;
        }
        /// <summary>
        /// Returns the ids that are not present in the table, built as a new set so the input is
        /// left unchanged.
        /// </summary>
        private static HashSet<Guid> Except(IDatabase db, ICollection<Guid> ids, string table, string primaryKey)
        {
            var existing = Intersect(db, ids, table, primaryKey);
            var lst= new HashSet<Guid>(ids);
            lst.ExceptWith(existing);
            return lst;
        }

        /// <summary>
        /// The name matches the anchor id in ShareTableAnchor, for example "account" gives
        /// "rs_account_Share".
        /// </summary>
        private static string GetLocalShareTable(string entityName)
		{
            return "rs_" + entityName + "_Share";
        }
    }
}
