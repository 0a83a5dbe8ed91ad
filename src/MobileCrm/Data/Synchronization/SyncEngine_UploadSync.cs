/*
 * Uploads locally changed records to the server one entity at a time, then many-to-many links,
 * second-pass entities, SharePoint documents and files. UploadSync_DoExecute drives the retries
 * and write-access locking, _UploadSync_DoExecute chooses and orders the work, and
 * UploadSync_ClientBasedSyncTable builds and runs the upload requests for one entity. For most
 * entities the change-log ids are queried on the server in pages, sorted into local key order and
 * merged against the local changed rows, so each record is sent, sent as a conflict outcome,
 * skipped or cleared from the log. Write access is taken per step through get_write_access, or
 * held globally on the last retry, and each table anchor is committed after its entity finishes.
 */
using Renvaren.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MobileCrm.DynamicsCrm;

namespace MobileCrm.Data.Synchronization
{
    public partial class SyncEngine
    {
        partial class SyncUploader
        {
            #region UploadSync

            /// <summary>
            /// Builds a fetch for the entity that, once the table anchor holds a last sync date or
            /// a row version, returns only server records changed since then. With neither value
            /// set, the fetch has no filter and matches every record.
            /// </summary>
            MobileCrm.Data.FetchXml.Fetch UploadSync_CreateSyncFetch(MetaEntity meta, TableSyncAnchor tblAnchor)
            {
                DateTime? dtLastSync = tblAnchor.LastSyncDate;
                string strRowVersion = tblAnchor.LastRowVersion;
                MobileCrm.Data.FetchXml.Fetch oFetch;

                if (!dtLastSync.HasValue && string.IsNullOrEmpty(strRowVersion))
                    oFetch = new MobileCrm.Data.FetchXml.Fetch(meta); // no sync anchor -> fetch all records
                else
                {
                    oFetch = new MobileCrm.Data.FetchXml.Fetch(meta);
                    Filter filter = oFetch.Entity.Filter.And();
                    // The row version wins when present and the date is only a fallback; with
                    // LastRowVersion "5000" the filter is versionnumber ge 5000 whatever
                    // LastSyncDate holds.
                    if (string.IsNullOrEmpty(strRowVersion))
                        filter.Where("modifiedon", "ge", ICrmServiceHelper.ToServerTime(m_service, dtLastSync.Value));
                    else
                        filter.Where("versionnumber", "ge", strRowVersion);
                }
                // Orders are dropped here; UploadSync_FetchIds sets its own ordering by primary
                // key after calling this method.
                oFetch.Entity.Orders = null;
                return oFetch;
            }

            // perform a server query to obtain server objects for the particular ids - used to validate ids and to handle conflicts
            IEnumerator<ServerEntity> UploadSync_FetchIds(List<Guid> ids, MetaEntity meta, TableSyncAnchor anchor, bool bOnlyRecordsChangedAtServer)
            {
                var props = new List<MobileCrm.Data.FetchXml.Attribute>();
                if (!string.IsNullOrEmpty(meta.PrimaryFieldName))
                    props.Add(new MobileCrm.Data.FetchXml.Attribute() { Name = meta.PrimaryFieldName });
                if (meta["modifiedon"] != null)
                    props.Add(new MobileCrm.Data.FetchXml.Attribute() { Name = "modifiedon" });
                string strStateAttr = meta.StatusFieldName;
                if (!string.IsNullOrEmpty(strStateAttr))
                    props.Add(new MobileCrm.Data.FetchXml.Attribute() { Name = strStateAttr });
                // versionnumber is requested only when the anchor keeps a row version; the merge
                // loop reads it from the server record and otherwise compares modification dates.
                if (anchor.LastRowVersion != null)
                    props.Add(new MobileCrm.Data.FetchXml.Attribute() { Name = "versionnumber" });

                // Ids are sent in pages of 500 inside an In filter. The counter i is advanced
                // while adding, so a query runs when i reaches a multiple of 500 or the end: 1200
                // ids give queries of 500, 500 and 200 ids. An empty id list runs no query at all.
                int pageSize = 500;
                List<Guid> ids_page = new List<Guid>(pageSize);
                int count = ids.Count;
                for (int i = 0; i < count; )
                {
                    ids_page.Add(ids[i++]);
                    if (i % pageSize == 0 || i >= count)
                    {
                        // With bOnlyRecordsChangedAtServer the page filter is added to the anchor
                        // filter from UploadSync_CreateSyncFetch, so an id comes back only if that
                        // record changed on the server since the last sync; otherwise every record
                        // of the page that exists on the server comes back.
                        var oFetch = bOnlyRecordsChangedAtServer
                            ? UploadSync_CreateSyncFetch(meta, anchor)     // limit query only to the records changed on the server since the last sync
                            : new MobileCrm.Data.FetchXml.Fetch(meta);      // else fetch all records

                        oFetch.Entity.Attributes = props;
                        oFetch.Entity.OrderBy(meta.PrimaryKeyName, false);
                        oFetch.Entity.Filter.In(meta.PrimaryKeyName, ids_page);
                        var oParams = new FetchRequestParams();
                        // As an iterator, the method queries lazily: a page is fetched only when
                        // the caller's MoveNext reaches it, and the page list is cleared after its
                        // results are yielded so it can be refilled for the next page.
                        using (var iterator = ICrmServiceHelper.ExecuteFetch(m_service, oParams, meta, oFetch).GetEnumerator())
                            while (iterator.MoveNext())
                                yield return iterator.Current;
                        ids_page.Clear();
                    }
                }
            }

            /// <summary>
            /// Returns the server records for this entity's change-log ids, sorted in local key
            /// order, or null when the change log has no row for the entity.
            /// bOnlyRecordsChangedAtServer is passed through to UploadSync_FetchIds unchanged.
            /// </summary>
            IEnumerator<ServerEntity> UploadSync_FetchChanges(IDatabase db, TableSyncAnchor anchor, MetaEntity meta, bool bOnlyRecordsChangedAtServer)
            {
                // query server just for the ids of locally changed records
                List<Guid> localIds = new List<Guid>();
                string sql = "SELECT id FROM rs_changelog WHERE entityname=? ORDER BY id";
                bool changes = false;
                using (var reader = db.ExecuteReader(sql, meta.Name))
                {
                    // For a Salesforce service with an id mapper and a Salesforce entity, only ids
                    // the mapper can turn into a Salesforce id or an external id are put in the
                    // query; the others are left out. For any other service the check stays null
                    // and every logged id is queried.
                    Func<Guid, bool> fnCheckUnsaved = null;

                    if (m_service is WebService.Salesforce.SalesforceService sfService && sfService.IdMapper != null && WebService.Salesforce.SalesforceMetadata.IsSalesforceEntity(meta.Name))
                        fnCheckUnsaved = renvarenId => sfService.IdMapper.SalesforceIdConverter.ToSalesforceId(renvarenId) != null || sfService.IdMapper.FindExternalId(renvarenId) != null;

                    while (reader.Read())
                    {
                        // changes is set for each log row, even one the Salesforce check drops, so
                        // a non-empty log whose ids were all dropped still yields an empty
                        // enumerator rather than null, and its local rows are then merged as
                        // local-only.
                        changes = true;

                        Guid id = reader.GetGuid(0);

                        if (fnCheckUnsaved == null || fnCheckUnsaved(id))
                            localIds.Add(id);
                    }
                }

                // no records in change log - nothing to upload (unless uploading new records added since the last sync)
                if (!changes)
                    return null;

                // query the selected records on the server and return an IEnumerable<ServerEntity>
                var fetch_iter = UploadSync_FetchIds(localIds, meta, anchor, bOnlyRecordsChangedAtServer);

                //re-sort server entities according to rescoid
                List<ServerEntity> list = new List<ServerEntity>();
                // Disposing the iterator ends any fetch enumeration still open inside
                // UploadSync_FetchIds.
                using (fetch_iter)
                    while (fetch_iter.MoveNext())
                        list.Add(fetch_iter.Current);
                // The server's key order (SQL Server's, or external ids with id mapping) differs from
                // the local key order (the ids' bytes). The list is therefore buffered and re-sorted
                // with the local comparison, the same comparison the merge loop uses on both sides.
                list.Sort((a, b) => FetchXmlToSql.LocalCompareGuid(a.GetKey(meta.PrimaryKeyName), b.GetKey(meta.PrimaryKeyName)));
                return list.GetEnumerator();
            }

            #region UploadSync_ClientBasedSyncTable

            /// <summary>
            /// Collects the upload requests for one entity and runs them. A full pass sends every
            /// changed local row without asking the server; a merge pass pairs local changed rows
            /// with their server copies and decides per record whether to upload, resolve a
            /// conflict, skip or clear the log entry. Afterwards the batch is sorted, cross
            /// references are ordered and the requests are executed. Row totals feed the engine's
            /// upload counters and m_changeCounts.
            /// </summary>
            private void UploadSync_ClientBasedSyncTable(IDatabase db, TableSyncAnchor anchor, MetaEntity meta)
            {
                string localizedEnityName = Localization.Get(meta.Name);
                string localizedMessageFormat = Localization.Get("FmtSyncUpload");
                string localizedMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, localizedMessageFormat, localizedEnityName);
                m_syncEngine.SetTitle(localizedMessage);
                
                // log sync details
                m_syncEngine.LogDetails("<Upload entity=" + meta.Name + ">");

                var oUploadRequests = new List<UploadRequest>();   // building the batch

                // With modifiedon the merge can tell whether the server changed a record since the
                // anchor; without it, the server is asked only for records changed since the
                // anchor and any match is treated as a conflict.
                bool bModifiedOn = meta["modifiedon"] != null;      // all-fields entity?

                // udaj o poqte zmien, ktore sa maju uploadnt
                int nTotalChanges = 0;
                // nSkipped counts records left as they are (result 0); it is subtracted from the
                // expected progress total at the end.
                int nSkipped = 0;
                int uploaded = 0;

                try
                {
                    // Upload-only entities, the second pass (PassIndex 1) and
                    // businessprocessflowinstance skip the server comparison: each changed local
                    // row becomes a request, Create (0) for an added row and Update (-1) for any
                    // other. When CreateUploadRequest returns null the row is counted but not
                    // sent.
                    if (meta.UploadOnly || anchor.PassIndex == 1 || meta.Name == "businessprocessflowinstance")        // detail pass - synchronize all records (due to possible recursion)
                        using (var dataReader = new SqlTableProvider(db, meta, true))
                        {
                            IDataRecord row;
                            while ((row = dataReader.Read()) != null)
                            {
                                var cid = dataReader.GetKey(row);
                                var iChange = dataReader.GetChangeType(row);
                                var uploadRequest = CreateUploadRequest(anchor, meta, dataReader, row, cid, iChange == DataRecordState.Added ? 0 : -1, false);
                                if (uploadRequest != null)
                                    oUploadRequests.Add(uploadRequest);
                                ++nTotalChanges;
                            }
                        }
                    else
                    {
                        // !bModifiedOn means entities without modifiedon fetch only server records
                        // changed since the anchor, so a match already means a change on both
                        // sides; entities with modifiedon fetch every existing record and compare
                        // versions or dates below.
                        IEnumerator<ServerEntity> serverIter = UploadSync_FetchChanges(db, anchor, meta, !bModifiedOn);
                        // Null means the change log holds nothing for this entity; the finally
                        // block still runs and, with nTotalChanges at 0, adds nothing to
                        // m_changeCounts.
                        if (serverIter == null)
                            return;     // no changes

                        // fetch modifications
                        DateTime? dtLastModified = anchor.LastSyncDate;
                        // An anchor row version that is missing or not numeric parses to 0, which
                        // turns off the version comparison and leaves the date comparison.
                        long lastRowVersionNumber = 0;
                        long.TryParse(anchor.LastRowVersion, out lastRowVersionNumber);

                        // local and server are the two cursors of a sorted merge; a null cursor
                        // means the next row must be read from its side, and cid and rescoid hold
                        // the keys of the current rows.
                        IDataRecord local = null;
                        ServerEntity server = null;
                        Guid cid = Guid.Empty;
                        Guid rescoid = Guid.Empty;
                        using (serverIter)
                        using (var prov = new SqlTableProvider(db, meta, true))
                        {
                            // Builds the default conflict description handed to the conflict
                            // callback and to LogConflict; it reads the current local row when
                            // invoked, so it describes the record being decided at that moment.
                            string SimplesConflictDescription()
                            {
                                var changeType = prov.GetChangeType(local);
                                var deviceChange = changeType == DataRecordState.Deleted ? "Delete" : "Update";
                                var serverChange = "Update -> DeviceEntityWins";
                                return $"Device:{deviceChange}|Server:{serverChange}";
                            }

                            // Both sides are in LocalCompareGuid order, so comparing the current
                            // keys tells whether the local row has no server copy (diff < 0), both
                            // sides hold the record (diff 0), or the server row has no local row
                            // at this position (diff > 0). The loop ends when the local side runs
                            // out; leftover server rows are not read.
                            while (true)
                            {
                                if (local == null)
                                {
                                    local = prov.Read();
                                    if (local == null)
                                        break;   // no more local records to upload
                                    cid = prov.GetKey(local);
                                    // Each local changed row is counted once, when it is read,
                                    // whatever its outcome.
                                    ++nTotalChanges;
                                }
                                if (server == null && serverIter.MoveNext())
                                {
                                    server = serverIter.Current;
                                    rescoid = server.GetKey(meta.PrimaryKeyName);
                                }

                                // Checked once per iteration so an abort request can stop the
                                // merge between records.
                                m_syncEngine.OnlyCheckAbort();

                                // Once the server side is exhausted, every remaining local row
                                // compares as -1, like a record the server does not have. For
                                // local keys A, B, C and server key B the loop sees -1, 0, -1: A
                                // and C are local-only, B is on both sides.
                                int diff = server == null ? -1 : FetchXmlToSql.LocalCompareGuid(cid, rescoid);
                                int result = diff;
                                bool conflictTreated = false;
                                if (bModifiedOn)
                                {  // all-field entity - lze rozpoznat update
                                    // The row is local-only. A local delete has nothing on the
                                    // server to delete, so it is cleared from the log (result 1).
                                    // A local create stays an upload. An update of a record the
                                    // server no longer has goes to the conflict callback with no
                                    // server record.
                                    if (diff < 0)
                                    {
                                        var changeType = prov.GetChangeType(local);
                                        if (changeType == DataRecordState.Deleted)
                                            result = 1;
                                        else if (changeType != DataRecordState.Added)
                                            result = m_syncEngine.HandleConflictCallback(db, meta, local, null, out conflictTreated, SimplesConflictDescription);
                                    }
                                    // handle the same record present both in device and server
                                    else if (diff == 0)
                                    {  // no not push the record if the server did not change anything (so that the record is not synchronized)
                                        object serverValue = null;

                                        // The server copy counts as older than the anchor when its
                                        // versionnumber is below the anchor's, for example 950
                                        // against 1000; without a usable anchor version or a
                                        // server versionnumber, when its modifiedon is before the
                                        // last sync date. With neither anchor value the flag is
                                        // false and the record takes the conflict path.
                                        bool bServerIsOlder =
                                            (lastRowVersionNumber != 0 && server.TryGetValue("versionnumber", out serverValue))
                                                ? ((long)serverValue < lastRowVersionNumber)
                                                : (dtLastModified.HasValue && server.LastModified < dtLastModified.Value);

                                        // The exception kind stored with the local row chooses
                                        // special handling for MoveToRenvarenResolution and Merge
                                        // below.
                                        var conflictKind = (ExceptionKind?)prov.GetExkind(local);
                                        if (bServerIsOlder)
                                        {
                                            // Although the server did not change the record, one
                                            // marked MoveToRenvarenResolution is not pushed: a
                                            // conflict is logged and result stays 0, so the record
                                            // is counted as skipped and is not cleared from the
                                            // log here.
                                            if (conflictKind.HasValue && conflictKind.Value == ExceptionKind.MoveToRenvarenResolution)
                                            {
                                                var changeType = prov.GetChangeType(local);
                                                var description = $"Device:{(changeType == DataRecordState.Deleted ? "Delete" : "Update")}|Server:Update -> CustomHandling (Waiting for resolution)";
                                                m_syncEngine.LogConflict(db, local, meta, description, false, true, changeType == DataRecordState.Deleted ? null : (Func<string>)SimplesConflictDescription);
                                            }
                                            else
                                                result = -1;    // push local record to the server
                                        }
                                        else
                                        {
                                            if (conflictKind.HasValue && conflictKind.Value == ExceptionKind.Merge)
                                            {
                                                try
                                                {
                                                    // A server modifiedon less than 30 seconds after the
                                                    // stored original time causes a push; for example an
                                                    // original at 10:00:00 and a server time at 10:00:20
                                                    // give 20 seconds and result -1. A server time
                                                    // earlier than the original also gives a value under
                                                    // 30. Any exception, for instance when no original
                                                    // time is stored, leaves result at 0.
                                                    var origModified = prov.GetOrigModified(local);

                                                    if (server.LastModified.Subtract(origModified.Value).TotalSeconds < 30)   //fix for dynamics updating modifiedon after create/update
                                                        result = -1;
                                                }
                                                catch { }
                                            }

                                            // Only a result still at 0 here, meaning both sides
                                            // changed and no rule above chose a push, reaches the
                                            // repeated-upload check and then the conflict
                                            // callback, whose return value is used like any other
                                            // result.
                                            if (result == 0)
                                            {

                                                if (Uploader_WasRecentlyUploaded(cid))
                                                {
                                                    result = -1;
                                                    m_syncEngine.LogConflict(db, local, meta, "Device:RepeatedUpdate|Server:Update -> DeviceEntityWins");
                                                }
                                                else
                                                    // both device - server since the last anchor -> conflict
                                                    result = m_syncEngine.HandleConflictCallback(db, meta, local, server, out conflictTreated, SimplesConflictDescription);
                                            }

                                        }
                                    }
                                }
                                else if (diff == 0)
                                {  // no object modification is supported - always resolve an existing obj as a conflict
                                    // po resolve conflictu sa 2. raz nedostane, ak zostane na serveri a neaktualizuje rowversion zaznamu
                                    result = m_syncEngine.HandleConflictCallback(db, meta, local, server, out conflictTreated, SimplesConflictDescription);
                                }

                                // upload new/modified object
                                if (result < 0)
                                {
                                    // As in the pass above, a locally added record is sent as a
                                    // Create (0) and any other as an Update (-1).
                                    var oUploadRequest = CreateUploadRequest(anchor, meta, prov, local, cid, prov.GetChangeType(local) == DataRecordState.Added ? 0 : -1, conflictTreated);
                                    // CreateUploadRequest can decline a record by returning null;
                                    // it is then neither uploaded nor counted as skipped.
                                    if (oUploadRequest != null)
                                        oUploadRequests.Add(oUploadRequest);
                                }
                                else if (result > 0)
                                {  // record skipped - remove from log
                                    // A positive result removes the record from the change log so
                                    // it is not offered again, and the expected progress total is
                                    // lowered by one instead of counting an upload.
                                    ClearSyncMark(db, cid);
                                    m_syncEngine.LogDetails("ClearLog [" + GetRecordName(local, meta) + ", " + cid.ToString() + (server == null ? "] NotAtServer" : "]"));

                                    // account stats that we skipped this record but do not increase progress
                                    m_syncEngine.IncrementUploadCounters(0, -1);
                                }
                                else
                                {
                                    // vsetko ostatne je result==0 -> object bol uz replikovany v opacnom smere, tj. nemusime ho znovu uploadovat
                                    ++nSkipped;
                                }

                                // The cursor with the smaller key is consumed and equal keys
                                // consume both, which keeps the two sorted streams aligned.
                                if (diff <= 0)
                                    local = null;
                                if (diff >= 0)
                                    server = null;
                            }
                        }
                    }

                    // SPECIAL CASE
                    // Correct records in "sharepointdocumentlocation" that are in relationship with non-existing records
                    if (oUploadRequests.Count > 0 && meta.Name == "sharepointdocumentlocation")
                        oUploadRequests = CorrectLocationRecords(db, m_config, oUploadRequests, meta, Log);

                    // run the uploader
                    if (oUploadRequests.Count > 0)
                    {
                        // sortnutie podla abecedy podla nazvu sprav.
                        if (SyncEngineSetup.UploadRecordsInChronologicalOrder)
                        {
                            if (oUploadRequests.Count > 1) // (nema zmysel sortovat 1 item)
                                oUploadRequests.Sort(delegate (UploadRequest a, UploadRequest b)
                                {
                                    // For a Create the subject attribute is the sort key,
                                    // otherwise PrimaryName; a missing subject gives null, which
                                    // string.Compare places before any text, so such requests sort
                                    // first.
                                    string na = a.Operation == ExceptionKind.Create ? a.Entity.Enumerate().FirstOrDefault(kv => kv.Key == "subject").Value as string : a.PrimaryName;  //create - daj policko subject, ostatne nechaj primary name
                                    string nb = b.Operation == ExceptionKind.Create ? b.Entity.Enumerate().FirstOrDefault(kv => kv.Key == "subject").Value as string : b.PrimaryName;
                                    return string.Compare(na, nb, StringComparison.CurrentCulture);
                                });
                        }
                        else
                        {
                            // Without the name ordering, entities with modifiedon are sorted by
                            // each request's SortOrderBasedOnModifiedDate; other entities keep the
                            // order the merge produced.
                            if (bModifiedOn && oUploadRequests.Count > 1)
                                oUploadRequests.Sort(delegate (UploadRequest a, UploadRequest b) { return a.SortOrderBasedOnModifiedDate.CompareTo(b.SortOrderBasedOnModifiedDate); });

                        }

                        // SortCrossReferences is timed with Environment.TickCount; its returned
                        // count and the elapsed time are logged only when the count is positive or
                        // the call took over 200 ms.
                        int patienceStart = Environment.TickCount;
                        int xrefs = UploadRequest.SortCrossReferences(oUploadRequests);
                        int patience = Environment.TickCount - patienceStart;
                        if (xrefs > 0 || patience > 200)
                            m_syncEngine.LogDetails(meta.Name + " SortCrossReferences: " + xrefs.ToString() + "x in " + patience.ToString() + "ms");

                        int uploadErros = m_syncEngine.m_nUploadErrors;

                        // With m_bUseUploader the batch goes to an EntityUploader, which is given
                        // the abort check; otherwise each request is executed and finished in list
                        // order, so the sorting above decides the order of server calls.
                        if (m_bUseUploader)
                        {
                            var worker = new EntityUploader(meta.Name, m_service, m_syncEngine);
                            worker.ExecuteSync(oUploadRequests, this, anchor, db, m_syncEngine.OnlyCheckAbort);
                        }
                        else // execute individually
                            foreach (var req in oUploadRequests)
                            {
                                req.Execute();
                                req.Finish(this, db);
                            }

                        uploaded = m_syncEngine.m_nUploadErrors - uploadErros;
                    }

                    // ak nebolo nic treba updatnut, nezobrazuj progressbar, aj ked to trvalo nejaky cas
                    // swallow time to check records for uploading than intially anticipated
                    if ((anchor.PassIndex == 0 && !anchor.NeedsSecondPass) || anchor.PassIndex == 1)
                        m_syncEngine.IncrementUploadCounters(uploaded, -nSkipped);
                }
                catch
                {
                    // Any failure is logged with the entity name and rethrown, so the caller's
                    // table anchor is disposed without Commit.
                    m_syncEngine.Log("Exception while uploading: " + meta.Name + "\n");
                    throw;
                }
                finally
                {
                    // The finally block adds this call's row count to the entity's change total
                    // even when the upload failed or returned early.
                    if (nTotalChanges > 0)
                        m_syncEngine.m_changeCounts[meta.Name] += nTotalChanges;
                }

                m_syncEngine.LogDetails("</Upload>");
            }

            /// <summary>
            /// Sharepointdocumentlocations associated with nonexisting object cannot be uploaded.
            /// This method checks that all SPLOCs in the request are associated to an existing record.
            /// Nonexisting records are deleted locally if not backgroundsync and skipped.
            /// </summary>
            static List<UploadRequest> CorrectLocationRecords(IDatabase db, Configuration config, List<UploadRequest> requests, MetaEntity meta, Action<string, string> logger)
            {
                var skipped = new HashSet<Guid>();
                foreach (var r in requests)
                {
                    var id = r.RecordId;
                    // Only Create requests are checked: a new location whose regardingobjectid
                    // points to a record not found in the local database is collected by RecordId,
                    // while other operations pass through unchanged.
                    if (r.Operation == ExceptionKind.Create)
                    {
                        // check associated record
                        foreach (var pair in r.Entity.Enumerate())
                        {
                            if (pair.Key == "regardingobjectid" && pair.Value is IReference)
                            {
                                var er = pair.Value as IReference;
                                if (!Reference.RecordExists(er.Id, er.EntityName, db))
                                {
                                    skipped.Add(id);
                                }
                            }
                        }
                    }
                }
                if (skipped.Count > 0)
                {
                    // A new filtered list is built and returned; the caller replaces its batch
                    // with it.
                    requests = requests.Where(r => !skipped.Contains(r.RecordId)).ToList();

                    string sResult = config.IsBackgroundSync ? "skipped" : "deleted"; // if skipped, future fgsync will delete it
                    // In a foreground sync the collected rows and their rs_changelog entries are
                    // deleted in one transaction, committed only when both deletions removed
                    // exactly skipped.Count rows. For example 3 ids with 3 record rows but 2 log
                    // rows leave it uncommitted and the report says skipped.
                    if (!config.IsBackgroundSync)
                    {
                        // else delete the records - future upload will not include them
                        using (ITransaction tr = db.BeginTransaction())
                        {
                            int recs = DelRecords(db, "sharepointdocumentlocation", meta.PrimaryKeyName, skipped);
                            int logs = DelRecords(db, "rs_changelog", "id", skipped);
                            if (recs != logs || recs != skipped.Count)
                                sResult = "skipped";
                            else
                                tr.Commit();
                        }
                    }
                    // The report goes to the logger that was passed in, with null as its second
                    // argument.
                    var report = $"Upload: {skipped.Count} new sharepointdocumentlocation records {sResult} because they are associated (regarding) to a nonexisting record.\n";
                    if (config.IsBackgroundSync)
                        report += $"Next FgSync will delete these records.";
                    logger(report + "\n", null);
                }
                return requests;
            }

            #endregion

            // returns null or renvaren data write access counter
            IDisposable get_write_access()
            {
                // While the global access from get_global_write_access is held, no per-step access
                // is taken and null is returned; a using block on null does nothing, so callers
                // need no check.
                if (m_globalWriteAccess != null)    // throw away additional locks?
                    return null;

                // The counter of the previous access is passed back to GetWriteAccess and the new
                // one is stored for the next call; _UploadSync_DoExecute resets it to null at the
                // start of each attempt.
                var res = m_syncEngine.GetWriteAccess(m_lastUploaderWriteAccess);
                if (res != null)
                    m_lastUploaderWriteAccess = ((SyncWriteAccess)res).AccessCounter;
                return res;
            }

            // add a global lock that holds the sync process at an exclusive state
            void get_global_write_access()
            {
                // Passing null instead of the last counter asks for a fresh access, held in
                // m_globalWriteAccess until release_global_write_access.
                m_globalWriteAccess = m_syncEngine.GetWriteAccess(null);
            }

            void release_global_write_access()
            {
                // Can be called repeatedly: after the first call the field is null and later calls
                // do nothing, which UploadSync_DoExecute relies on by releasing both after the
                // attempt and in its finally block.
                if (m_globalWriteAccess != null)
                {
                    m_globalWriteAccess.Dispose();
                    m_globalWriteAccess = null;
                }
            }

            /// <summary>
            /// Runs the first upload pass over the entities in the given order, each inside its own
            /// write access and table anchor. An entity whose anchor reports NeedsSecondPass is
            /// queued once in m_secondPass. The anchor is committed only after
            /// UploadSync_ClientBasedSyncTable returns; an exception leaves it disposed
            /// uncommitted.
            /// </summary>
            void UploadSync_SyncEntities(IDatabase db, Anchor syncAnchor, List<MetaEntity> entityList)
            {
                foreach (var meta in entityList)
                {
                    string name = meta.Name;
                    using (get_write_access())
                    using (TableSyncAnchor tblAnchor = syncAnchor.BeginTableSync(db, name))
                    {
                        // Status changes are allowed for read-only entities and for entities other
                        // than account that have no child entities; account is denied here unless
                        // it is read-only, while the second pass allows every entity.
                        tblAnchor.AllowStatusChange =
                            (meta.Attributes & EntityAttr.Readonly) != 0  // read only entity / custom always stateful
                            || name != "account" && !Metadata.EntityHasChildren(name);
                        UploadSync_ClientBasedSyncTable(db, tblAnchor, meta);
                        if (tblAnchor.NeedsSecondPass && !m_secondPass.Contains(meta))
                            m_secondPass.Add(meta);
                        tblAnchor.Commit();
                    }
                }
            }

            /// <summary>
            /// Second pass over the entities queued by the first: PassIndex 1 makes
            /// UploadSync_ClientBasedSyncTable send every changed row without a server comparison.
            /// </summary>
            void UploadSync_SyncEntitiesOptionalPass(IDatabase db, List<MetaEntity> entityList, Anchor syncAnchor)
            {
                foreach (MetaEntity meta in entityList)
                    using (get_write_access())
                    using (TableSyncAnchor tblAnchor = syncAnchor.BeginTableSync(db, meta.Name))
                    {
                        tblAnchor.PassIndex = 1;
                        tblAnchor.AllowStatusChange = true;
                        UploadSync_ClientBasedSyncTable(db, tblAnchor, meta);
                        tblAnchor.Commit();
                    }
            }

            /// <summary>
            /// Returns the entities of allEntities that have at least one row in rs_changelog, or
            /// in rs_changelognn when bNN is set. The result keeps the order of allEntities, and
            /// log names with no matching entity are ignored.
            /// </summary>
            List<MetaEntity> GetChangedEntities(IDatabase db, List<MetaEntity> allEntities, bool bNN)
            {
                var entitynames = new HashSet<string>();
                string sql = "SELECT DISTINCT entityname FROM " + (bNN ? "rs_changelognn" : "rs_changelog");
                using (IDataReader reader = db.ExecuteReader(sql))
                    while (reader.Read())
                    {
                        string sName = reader.GetString(0);
                        entitynames.Add(sName);
                    }

                var result = new List<MetaEntity>();
                foreach (var meta in allEntities)
                    if (entitynames.Contains(meta.Name))
                        result.Add(meta);

                return result;
            }

            #endregion

            /// <summary>
            /// Runs the upload with retries and returns whether local changes remain. The last
            /// attempt holds the global write access for its whole run, and a
            /// LateWriteAccessException moves on to the next attempt. With Uploader_Retrys 2,
            /// attempts 0 and 1 use per-step access and attempt 2 the global one; if all three fail
            /// this way the method throws.
            /// </summary>
            public bool UploadSync_DoExecute(IDatabase db)
            {
                int retrys = Uploader_Retrys;
                int iSent = m_syncEngine.m_nSent;
                for (int i = 0; i <= retrys; i++)
                {
                    try
                    {
                        if (i == retrys)
                            get_global_write_access();

                        bool bLocalChanges = _UploadSync_DoExecute(db, i > 0);

                        release_global_write_access();

                        // The pause follows only when the attempt found local changes and the sent
                        // counter grew since this method was entered.
                        if (bLocalChanges && m_syncEngine.m_nSent > iSent)
                        {
                            m_syncEngine.Sleep(SharedBatchSize);
                            m_syncDetails.AppendLine("Sleep=1000ms");
                        }

                        // The return value comes from re-reading the local change state rather
                        // than from the attempt's result, so skipped or failed records still count
                        // as left.
                        bool anyLeft = SyncEngine.LocalChangesExist(db);
                        string message = anyLeft ? " SomeChangesNotUploaded" : " Upload:NoChangesLeft";
                        m_syncEngine.LogDetails(message + "\n");
                        m_syncDetails.AppendLine(message);

                        return anyLeft;
                    }
                    catch (SyncEngine.LateWriteAccessException)
                    { // n.b. exception should be impossible, since global_write_access blocks local write access
                        continue;
                    }
                    finally
                    {
                        release_global_write_access();
                    }
                }
                throw new Exception("Sync interrupted: DB write access blocked");
            }

            /// <summary>
            /// Runs one attempt: lists the work, then uploads entities, many-to-many links,
            /// second-pass entities, SharePoint documents and files in that order. Returns false
            /// without uploading when there is nothing to do, otherwise whether the attempt found
            /// changes that call for another sync. Timings and counters are appended to
            /// m_syncDetails in the finally block.
            /// </summary>
            private bool _UploadSync_DoExecute(IDatabase db, bool bRetry)
            {   // returns false if no local changes - no sync needed
                List<MetaEntity> allEntities = null, nnEntities = null;

                // Clearing the stored counter makes the first get_write_access of this attempt
                // start without a previous counter.
                m_lastUploaderWriteAccess = null;
                using (IDisposable writeAccess = get_write_access())    // write access scope
                {
                    // The entity order comes from EntityUploadOrderAlgorithm; relation entities
                    // are taken from metadata and narrowed to those with rows in rs_changelognn.
                    allEntities = EntityUploadOrderAlgorithm.Execute(db, m_syncEngine.m_uploadOrderSetup);

                    nnEntities = Metadata.Entities.Values.Where(e => (e.Attributes & EntityAttr.Relation) != 0).ToList();
                    nnEntities = GetChangedEntities(db, nnEntities, true);
                }

                bool isCrmOnlySync = (m_syncEngine.m_syncFlags & SyncEngine.SyncFlags.CrmOnlySync) != 0;
                bool spSyncAvailable = !isCrmOnlySync && SharePoint.DocumentSync.CanSyncSharePoint();
                bool fileSyncAvailable = !isCrmOnlySync && Integration.FileSynchronizationEngine.CanSyncFileDocuments();
                if (allEntities.Count == 0 && nnEntities.Count == 0 && !spSyncAvailable && !fileSyncAvailable)
                    return false;     // no entities to upload and onlt readonly enties available (and writable covered by optional second pass).

                // Changes count as found when links changed or any listed entity is not
                // UploadOnly; a list of only upload-only entities with no link changes returns
                // false.
                bool bLocalChanges = nnEntities.Count > 0;   // indikator, synchronizovane boli zmeny a teda sync sa musi opakovat
                if (!bLocalChanges)
                    bLocalChanges = allEntities.Any(e => !e.UploadOnly);

                m_syncEngine.InitUploadCounters(db);

                string sOp = bRetry ? "<UploadSync>Resumed" : "<UploadSync>";
                m_syncEngine.LogDetails("\n" + sOp);
                m_syncDetails.AppendLine().Append(sOp);

                int iSent = m_syncEngine.m_nSent;
                int iRecv = m_syncEngine.m_nRecv;
                int iStart = Environment.TickCount;
                try
                {
                    // The second-pass list is rebuilt on each attempt, so a retry carries over no
                    // entries.
                    m_secondPass = new List<MetaEntity>();

                    // One Anchor is created per attempt and shared by the entity passes and the
                    // many-to-many upload.
                    Anchor syncAnchor = new Anchor(db, true);
                    if (allEntities.Count > 0)
                    {
                        int iLoopStart = Environment.TickCount;
                        UploadSync_SyncEntities(db, syncAnchor, allEntities);
                        int msecs = Environment.TickCount - iLoopStart;
                        m_syncDetails.Append(" Entitys=").Append(msecs).Append("ms");
                    }
                    if (nnEntities.Count > 0)
                    {
                        m_syncEngine.LogDetails("\nSyncManyToMany_Upload");
                        int start = Environment.TickCount;
                        using (get_write_access())
                        {
                            m_syncEngine.SyncManyToMany_Upload(db, syncAnchor, nnEntities);
                        }
                        int msecs = Environment.TickCount - start;
                        if (msecs > 100)
                            m_syncDetails.Append(" Many=").Append(msecs).Append("ms");
                    }
                    // Runs after the link upload, over the entities queued by
                    // UploadSync_SyncEntities.
                    if (m_secondPass.Count > 0)     // push also links/relationships of already sent data;
                    {
                        m_syncEngine.LogDetails("\nUploadSync_SyncEntitiesOptionalPass\n");
                        int start = Environment.TickCount;
                        UploadSync_SyncEntitiesOptionalPass(db, m_secondPass, syncAnchor);
                        int msecs = Environment.TickCount - start;
                        if (msecs > 100)
                            m_syncDetails.Append(" Pass2=").Append(msecs).Append("ms");
                    }

                    // Progress callback for SharePoint and file sync: the received count is
                    // ignored and each sent count is added both to m_nSent and to the upload
                    // counters.
                    var addToResults = new Action<int, int>((nRecv, nSent) =>
                    {
                        m_syncEngine.m_nSent += nSent;
                        m_syncEngine.IncrementUploadCounters(nSent, 0);
                    });

                    if (spSyncAvailable)
                    {
                        m_syncEngine.LogDetails("\nUploadSync_SharePoint");
                        try
                        {
                            using (get_write_access())
                            {
                                int start = Environment.TickCount;
                                SharePoint.DocumentSync.UploadSync(db, m_config, Log, addToResults, m_syncEngine.SetSyncTitle, m_syncEngine.LogDetails);
                                int msecs = Environment.TickCount - start;
                                if (msecs > 100)
                                    m_syncDetails.Append(" SharePoint=").Append(msecs).Append("ms");
                            }
                        }
                        catch (Exception e)
                        {
                            // A user abort is rethrown; any other SharePoint failure is logged and
                            // noted in the details, so file sync and the rest of the attempt still
                            // run.
                            if (e is UserAbortException)
                                throw;
                            m_syncDetails.Append(" SharePointUploadFailed");
                            m_syncEngine.LogException("SharePointUploadFailed", e);
                        }
                    }

                    if (fileSyncAvailable)
                    {
                        try
                        {
                            using (get_write_access())
                            {
                                int start = Environment.TickCount;
                                Integration.FileSynchronizationEngine.UploadSync(db, m_config, Log, addToResults, m_syncEngine.SetSyncTitle, out string err);
                                int msecs = Environment.TickCount - start;
                                if (msecs > 100)
                                    m_syncDetails.Append(" Files=").Append(msecs).Append("ms");
                            }
                        }
                        catch (Exception e)
                        {
                            // As with SharePoint, only a user abort escapes; other file sync
                            // failures are logged and noted in the details.
                            if (e is UserAbortException)
                                throw;
                            m_syncDetails.Append(" FileUploadFailed");
                            m_syncEngine.LogException("FileUploadFailed", e);
                        }
                    }
                }
                finally
                {
                    m_syncDetails.Append(" Sent=").Append(m_syncEngine.m_nSent - iSent);
                    if (m_syncEngine.m_nRecv != iRecv)
                        m_syncDetails.Append(" Recv=").Append(m_syncEngine.m_nRecv - iRecv);

                    // The uploader's web call count is reported and then reset, so each attempt
                    // reports only its own calls.
                    if (m_syncEngine.m_nUploaderWebCalls > 0)
                    {
                        m_syncDetails.Append(" SvrCalls=").Append(m_syncEngine.m_nUploaderWebCalls);
                        m_syncEngine.m_nUploaderWebCalls = 0;
                    }

                    // The Environment.TickCount difference gives the elapsed milliseconds of the
                    // whole attempt, including failed steps.
                    m_syncDetails.Append(" TotalTim=").Append(Environment.TickCount - iStart);
                    m_syncEngine.LogDetails("\n</UploadSync>\n");
                    m_syncDetails.AppendLine("</UploadSync>");
                }

                return bLocalChanges;
            }


        }
    }
}
