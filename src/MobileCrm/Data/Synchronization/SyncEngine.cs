/*
 * Handles the attachment, entity-image, conflict and activity-party parts of synchronization
 * inside the partial SyncEngine class. As server records arrive, AttachmentReceived decides
 * whether each record's binary should be fetched. Accepted records are queued in a local
 * AttachmentQueue table through EnqueueAttachment. Rejected ids collect in m_blobsToDelete, which
 * EntityAttachmentsDone hands to a background thread that removes them from the blob store.
 * DownloadEntityImages uses a per-entity anchor timestamp to fetch only newer images, and
 * DownloadActivityParty rebuilds local activityparty rows for changed activities.
 * Device-versus-server conflicts go through HandleConflictCallback, which tries automatic rules,
 * then an optional callback, then metadata flags, and logs the outcome through LogConflict.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.IO.Compression;
using Renvaren.Common;
using Renvaren.Data;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Data.WebService.Crm2011;
using Filter = MobileCrm.Data.FetchXml.Filter;
using Attribute = MobileCrm.Data.FetchXml.Attribute;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
	    /// <summary>
	    /// Upper bound for attachment sizes that may be queued. Zero or a negative value makes
	    /// AttachmentReceived refuse every download before any other check.
	    /// </summary>
	    private int m_maxAttachmentSize;
        /// <summary>
        /// Ids of records whose binary will not be downloaded. AttachmentReceived creates the list
        /// lazily, and EntityAttachmentsDone detaches it and resets it to null, so each entity pass
        /// starts from an empty list.
        /// </summary>
        private List<Guid> m_blobsToDelete;
        /// <summary>
        /// Counts attachments and images rejected by the size limit or by the blob filter.
        /// </summary>
        private int n_skippedAttachments;
        /// <summary>
        /// Set after the AttachmentQueue table has been checked or created, so that check runs only
        /// on the first enqueue.
        /// </summary>
        private bool m_attachmentQueueCreated;
        /// <summary>
        /// True when the queue table was new or empty at the first enqueue. This lets
        /// EnqueueAttachment skip the existence lookup and insert directly.
        /// </summary>
        private bool m_attachmentQueueWasEmpty;

        /// <summary>
        /// Records ids of attachments sent from the device, so AttachmentReceived can skip them
        /// when skipIfSent is set. The entityName parameter is not used here.
        /// </summary>
        private void AttachmentSent(string entityName, Guid id)
		{
            lock (m_attachmentsSent)
                m_attachmentsSent.Add(id);
        }

        /// <summary>
        /// Decides whether one server record's binary should be downloaded and returns true only
        /// when it was queued. Records rejected by the limit or the filter increment
        /// n_skippedAttachments and leave local data untouched. Records with nothing to download
        /// get their binary column cleared, when a record is given, and their id scheduled for blob
        /// deletion.
        /// </summary>
        private bool AttachmentReceived(bool skipIfSent, MetaEntity meta, Guid id, ServerEntity remote, IDatabase db, IWritableDataRecord record, string binaryProperty)
        {
            // This early exit happens before the download test, so it neither clears the binary
            // column nor schedules deletion.
            if (m_maxAttachmentSize <= 0)
                return false;
            if (skipIfSent && m_attachmentsSent.Contains(id))
                return false;

            // Fallback size of 5,000,000. It is kept for a regular attachment whose size property
            // exists in metadata but is absent from the server record. It is replaced by 5000 for
            // entity images and by -1 when metadata defines no size property.
            int size = 5 * 1000 * 1000;

            bool download;
            object attachment;
            string sizeProperty = null;
            string nameProperty = null;
            bool isImage = false;
            // An entity image counts as present when the server returns a non-null entityimageid.
            // The fixed 5000 estimate is what gets compared against the limit.
            if (binaryProperty == "entityimage")
            {
                isImage = true;
                download = remote.TryGetValue("entityimageid", out attachment) && attachment != null;
                size = 5000;
            }
            else
            {
                // A record is downloadable when it has no isdocument value at all, or when that
                // value is boolean true. A false or null isdocument means no file body.
                download = !remote.TryGetValue("isdocument", out attachment) || true.Equals(attachment);
                // On Salesforce, a record that passed the isdocument test is still skipped when
                // CheckIsEmptySalesforceAttachment reports it as empty. Otherwise, annotations on
                // a CrmService2011 connection with SyncAzureAttachments enabled are downloaded
                // even as non-documents, provided they carry both a file name and a file size
                // value.
                if (IsSalesforce)
                {
                    if (download)
                        download = !CheckIsEmptySalesforceAttachment(meta, remote);//skip empty attachments
                }
                else
                if (!download && m_config.Settings.SyncAzureAttachments && meta.Name == "annotation" && m_service is CrmService2011)
                {
                    // The resolved property names are kept so the size and name lookups further
                    // down reuse them instead of asking metadata again.
                    nameProperty = Metadata.GetFileNameProperty(meta);
                    sizeProperty = Metadata.GetFileSizeProperty(meta);
                    // Only the presence of both keys matters here; the values read into attachment
                    // are discarded.
                    if (remote.TryGetValue(nameProperty, out attachment) && remote.TryGetValue(sizeProperty, out attachment))
                        download = true;
                }
            }
            if (download)
            {
                if (isImage)
                {
                    // Because the fixed 5000 estimate is compared, a limit below 5000 rejects
                    // every image before it is queued.
                    if (size > m_maxAttachmentSize)//entityimage is now skipped before getting a JPEG file (limit is usually 64kB)
                    {
                        n_skippedAttachments++;
                        return false;//download entityimage, but skip downloading JPEG
                    }
                }
                else
                {
                    // A size property that metadata does not define gives -1, and so does a null
                    // size value on the record. Since -1 is below any positive limit, unknown
                    // sizes pass the size check and only the blob filter can reject them.
                    if (sizeProperty == null)
                        sizeProperty = Metadata.GetFileSizeProperty(meta);
                    if (string.IsNullOrEmpty(sizeProperty))
                        size = -1;
                    else if (remote.TryGetValue(sizeProperty, out attachment))
                        size = (int?)attachment ?? -1;

                    string name = null;
                    if (nameProperty == null)
                        nameProperty = Metadata.GetFileNameProperty(meta);
                    if (!string.IsNullOrEmpty(nameProperty) && remote.TryGetValue(nameProperty, out attachment))
                        name = attachment as string;
                    // The parent type passed to the blob filter comes from a lookup target on CRM
                    // records: objectidTarget when the server version is 1000, objecttypecode
                    // otherwise. On Salesforce it depends on the entity kind: parentidTarget for
                    // sf_attachment, and the fixed parents sf_quote and sf_folder for quote
                    // documents and documents.
                    string parentTypeCode = null;
                    if (!IsSalesforce)
                    {
                        string parentTypeProperty = m_service.ServerVersion == 1000 ? "objectidTarget" : "objecttypecode";
                        if (remote.TryGetValue(parentTypeProperty, out attachment))
                            parentTypeCode = attachment as string;
                    }
                    else
                    {
                        if (meta.Name == "sf_attachment")
                        {
                            if (remote.TryGetValue("parentidTarget", out attachment))
                                parentTypeCode = attachment as string;
                        }
                        else if (meta.Name == "sf_quotedocument")
                        {
                            parentTypeCode = "sf_quote";
                        }
                        else if (meta.Name == "sf_document")
                        {
                            parentTypeCode = "sf_folder";
                        }
                    }
                    // A record is rejected when it is larger than the limit, or when a configured
                    // blob filter's attachment rules do not match its entity name, size, file name
                    // and parent type. With no filter, only size decides. Example: limit 1000000
                    // and size 2000000 means the record is skipped and counted.
                    BlobStoreFilter blobFilter = GetBlobFilter();
                    if (size > m_maxAttachmentSize || (blobFilter != null && !blobFilter.AttachmentsFilter.Matches(meta.Name, size, name, parentTypeCode)))
                    {
                        n_skippedAttachments++;
                        return false;
                    }
                }
                // Adds the id to AttachmentQueue with the size used above, which may be an
                // estimate or -1.
                EnqueueAttachment(db, meta, id, size);
                return true;
            }

            // Nothing to download. The local binary column is cleared when a writable record is
            // supplied, and the stored blob is scheduled for deletion once the entity pass
            // finishes.
            if (record != null)
                record.TrySetValue(binaryProperty, null);
            if (m_blobsToDelete == null)
                m_blobsToDelete = new List<Guid>();
            m_blobsToDelete.Add(id);
            return false;
        }

        /// <summary>
        /// Called at the end of an entity's pass. It detaches the collected ids so later calls
        /// start a new list, then deletes their blobs on a separate thread, but only when the blob
        /// store holds something for this entity. The lambda captures the detached list, so
        /// resetting the field does not affect the running thread.
        /// </summary>
        private void EntityAttachmentsDone(MetaEntity meta)
        {
            if (m_blobsToDelete != null)
            {
                var ids = m_blobsToDelete;
                m_blobsToDelete = null;
                if (!BlobStore.IsEmpty(m_config, meta.Name))
                {
                    var thread = new Thread(() => DeleteBlobThread(meta.Name, ids, m_config));
                    thread.Start();
                }
            }
        }

		/// <summary>
		/// Runs on the worker thread started by EntityAttachmentsDone. An exception ends the loop
		/// and is discarded, leaving later ids in the store, and never reaches the sync itself.
		/// </summary>
		private static void DeleteBlobThread(string entityName, List<Guid> ids, Configuration config)
		{
			try
			{
                foreach (Guid id in ids)
                    BlobStore.Delete(config, entityName, id);
			}
			catch (Exception)
			{
			}
		}

        #region Salesforce attachments
        /// <summary>
        /// Returns true when a Salesforce record should be treated as having no content. For
        /// sf_contentversion with a contenturl value, a non-empty URL makes the record count as
        /// empty. Knowledge article versions count as empty when their file name value is blank.
        /// Every other record counts as having content.
        /// </summary>
        private static bool CheckIsEmptySalesforceAttachment(MetaEntity meta, ServerEntity remote)
        {
            object attachment;
            if (remote.LogicalName == "sf_contentversion" && remote.TryGetValue("contenturl", out attachment))
                return !string.IsNullOrEmpty(attachment as string);
            if (SalesforceMetadata.IsKnowledgeArticleVersionEntity(remote.LogicalName))
            {
                string nameProperty = Metadata.GetFileNameProperty(meta);
                if (!string.IsNullOrEmpty(nameProperty) && remote.TryGetValue(nameProperty, out attachment))
                    return string.IsNullOrEmpty(attachment as string);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Inserts or updates one AttachmentQueue row holding id, entity name and size. The table
        /// check runs once per engine, guarded by m_attachmentQueueCreated. If the table was new or
        /// empty at that point, later calls insert directly without looking for an existing row.
        /// </summary>
        private void EnqueueAttachment(IDatabase db, MetaEntity meta, Guid id, int size)
        {
            if (!m_attachmentQueueCreated)
            {
                if (db.TableExists("AttachmentQueue"))
                {
                    m_attachmentQueueWasEmpty = db.IsTableEmpty("AttachmentQueue");
                }
                else
                {
					// The id is the primary key, so one record can hold only one queue row.
					db.ExecuteSingleNonQuery("CREATE TABLE IF NOT EXISTS AttachmentQueue(ID UNIQUEIDENTIFIER primary key, Name NVARCHAR(100), Size INT)");
					m_attachmentQueueWasEmpty = true;
                }
                m_attachmentQueueCreated = true;
            }

            IWritableDataRecord record;
            // An existing row is updated through its id, so its name and size are refreshed
            // instead of a second row being added.
            if (!m_attachmentQueueWasEmpty && db.ExecuteSingleScalar("SELECT 1 FROM AttachmentQueue WHERE ID=?", id) != null)
            {
                record = DataWriter.CreateUpdateRecord(db, "AttachmentQueue", queueColumns, queueIdxColumns, new object[] { id });
            }
            else
            {
                record = DataWriter.CreateInsertRecord(db, "AttachmentQueue", queueColumns);
            }
            record.SetValue(0, id);
            record.SetValue(1, meta.Name);
            record.SetValue(2, size);
            // A failed write of a single queue row is ignored, so it does not stop the entity
            // pass.
            try
            {
                record.Update();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reports how many attachments are queued and the sum of their sizes. A null size still
        /// counts toward count but adds nothing, and a -1 size is summed as stored. Example: sizes
        /// 100, null and -1 give count 3 and totalSize 99. Returns false with zeros when the table
        /// is missing or empty.
        /// </summary>
        public static bool GetAttachmentQueueInfo(IDatabase db, out int count, out long totalSize)
        {
            count = 0;
            totalSize = 0;

            if (db.TableExists("AttachmentQueue"))
            {
                using (IDataReader reader = db.ExecuteReader("SELECT Size FROM AttachmentQueue"))
                {
                    while (reader.Read())
                    {
                        count++;
                        int? attachmentSize = reader.GetSafeInt32(0);
                        if (attachmentSize.HasValue)
                            totalSize += attachmentSize.Value;
                    }
                }
            }
            return count > 0;

        }

        /// <summary>
        /// Refreshes entity images for every enabled entity whose metadata has an entityimage
        /// property, and returns the number of records processed. For each entity it first asks the
        /// server for the single newest entityimage_timestamp. If that equals the value saved in
        /// the anchor under rs_&lt;entity&gt;entityimage, the entity is skipped. Otherwise it
        /// fetches the records newer than the saved timestamp, or all with a timestamp on a first
        /// run, queues their images and saves the new timestamp.
        /// </summary>
        private int DownloadEntityImages(IDatabase db, Anchor anchor, SyncFilter syncFilter)
        {
            int count = 0;
            bool titleSet = false;
            foreach (MetaEntity meta in Metadata.Entities.Values)
            {
                if (!Metadata.IsEntityEnabled(meta) || meta["entityimage"] == null)
                    continue;

                // The progress title and log heading are emitted lazily, so nothing is shown when
                // no entity has images.
                if (!titleSet)
                {
                    SetSyncTitle("Images");
                    LogDetails("\n*** DownloadEntityImages ***");
                    titleSet = true;
                }

                string anchorName = "rs_" + meta.Name + "entityimage";
                string lastTimestamp;
                DateTime? lastSync;
                anchor.GetTableLastSync(anchorName, out lastTimestamp, out lastSync);

                string newestImageFetch = "<fetch><entity name='{0}'><attribute name='entityimage_timestamp'/><order attribute='entityimage_timestamp' descending='true'/></entity></fetch>";
                var requestParams = new FetchRequestParams { MaxCount = 1 };
                ServerEntity newest = m_service.ExecuteFetch(string.Format(CultureInfo.InvariantCulture, newestImageFetch, meta.Name), requestParams).FirstOrDefault();
                string timestamp = null;
                object value;
                // If the newest record lacks the attribute, timestamp stays null; if the value is
                // null, timestamp becomes an empty string. Either can still equal the saved value
                // and cause the entity to be skipped.
                if (newest != null && newest.TryGetValue("entityimage_timestamp", out value))
                    timestamp = value?.ToString() ?? "";

                if (timestamp == lastTimestamp)
                    continue;

                // Clears the local image of a record whose server row came back without an
                // entityimageid.
                string clearImageSql = string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET entityimage=NULL WHERE {1}=?", meta.Name, meta.PrimaryKeyName);
                Fetch fetch = m_service.CreateFullSyncFetch(meta, syncFilter);
                // The full-sync fetch keeps its filters but returns only the primary key and
                // entityimageid. It is restricted to rows with an image timestamp and, when a
                // timestamp was saved, to rows newer than it.
                fetch.Entity.Attributes.Clear();
                fetch.Entity.AddAttribute(meta.PrimaryKeyName, false);
                fetch.Entity.AddAttribute("entityimageid", false);
                fetch.Entity.Filter.Where("entityimage_timestamp", "not-null", null);
                if (!string.IsNullOrEmpty(lastTimestamp))
                    fetch.Entity.Filter.Where("entityimage_timestamp", "gt", lastTimestamp);

                int pageSize = 2500;
                requestParams = new FetchRequestParams { PageSize = pageSize, IsDistinct = fetch.CheckNeedsDistinct() };
                // Results are consumed in batches of up to pageSize records. Each batch is written
                // in its own transaction, and progress advances by the batch size. Example: 6000
                // results give batches of 2500, 2500 and 1000.
                using (IEnumerator<ServerEntity> enumerator = m_service.ExecuteFetch(fetch, requestParams).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var batch = new List<ServerEntity>(SharedBatchSize);
                        do
                        {
                            batch.Add(enumerator.Current);
                        }
                        while (batch.Count < pageSize && enumerator.MoveNext());

                        using (ITransaction transaction = db.BeginTransaction())
                        {
                            foreach (ServerEntity remote in batch)
                            {
                                count++;
                                Guid id = remote.GetKey(meta.PrimaryKeyName);
                                // skipIfSent is false and no record is passed, so this step only
                                // queues the image or schedules its deletion; it never writes the
                                // local row.
                                AttachmentReceived(false, meta, id, remote, db, null, "entityimage");
                                if (!remote.ContainsKey("entityimageid"))
                                    db.ExecuteSingleNonQuery(clearImageSql, id);
                            }
                            transaction.Commit();
                        }
                        IncrementProgressAndUpdate(batch.Count, 0);
                    }
                }
                // The anchor is updated only after every batch has committed. An exception before
                // this point leaves the old timestamp in place, so the next run fetches the same
                // range again.
                anchor.MarkTableSynced(db, anchorName, DateTime.UtcNow, timestamp);
            }
            return count;
        }

        /// <summary>
        /// Applies automatic rules before any callback. It returns -1 or 1 when the conflict is
        /// settled, or null to let HandleConflictCallback continue. For entities with a parent, a
        /// missing server record sets forceFullUpload and returns -1, and a server modifiedon at or
        /// after m_serverSyncStartDate also returns -1.
        /// </summary>
        private int? TryResolveConflict(IDatabase db, MetaEntity meta, IDataRecord local, ServerEntity remote, ref bool forceFullUpload)
        {
            if (Metadata.GetEntityParent(meta.Name, false) != null)
            {
                if (remote == null)
                {
                    forceFullUpload = true;
                    return -1;
                }
                object modifiedOn;
                if (remote.TryGetValue("modifiedon", out modifiedOn) && (DateTime)modifiedOn >= m_serverSyncStartDate)
                    return -1;
            }
            if (remote != null)
            {
                // Modification times are compared to the whole second, with milliseconds dropped
                // on both sides. Example: local 10:00:05.120 and remote 10:00:05.980 both become
                // 10:00:05, match, and -1 is returned.
                int modDateIndex = local.GetOrdinal("RS_MOD_DATE");
                if (modDateIndex >= 0 && !local.IsDBNull(modDateIndex))
                {
                    DateTime localModified = DateTimeExt.SpecifyKind(local.GetDateTime(modDateIndex), DateTimeKind.Utc);
                    DateTime remoteModified = remote.LastModified;
                    localModified = localModified.AddMilliseconds(-localModified.Millisecond);
                    remoteModified = remoteModified.AddMilliseconds(-remoteModified.Millisecond);
                    if (localModified == remoteModified)
                        return -1;
                }
                // Entities whose names start with progres_ skip the status check and return null.
                // For other entities with a status field, a server status that DynamicEntity
                // reports as not editable makes the server win (1). That conflict is logged
                // without writing to the change log.
                string statusField = meta.StatusFieldName;
                if (!string.IsNullOrEmpty(statusField))
                {
                    if (meta.Name.StartsWith("progres_"))
                        return null;
                    int? status = remote.TryGetInt(statusField);
                    if (status.HasValue && !DynamicEntity.IsEditableStatus(meta, status.Value))
                    {
                        LogConflict(db, local, meta, "Server Record not editable -> ServerEntityWins", false, false, null);
                        return 1;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses a resolution for one changed local record against its server counterpart and
        /// returns it as an int; forceFullUpload tells the caller whether the device record must be
        /// sent in full. The order is: both deleted gives 1, then TryResolveConflict, then a
        /// registered ConflictCallback whose Resolution is used as is. After that, an RS_EXKIND of
        /// 8 gives -1, and finally metadata flags choose the outcome, with server-wins as the
        /// default.
        /// </summary>
        private int HandleConflictCallback(IDatabase db, MetaEntity meta, IDataRecord local, ServerEntity remote, out bool forceFullUpload, Func<string> editDesc = null, bool calledFromSyncShared = false)
        {
            forceFullUpload = false;
            // An RS_CHANGE_TYPE of 2 counts as a device delete and any other value as an update. A
            // missing server record counts as a server delete.
            EntityAction deviceAction = (int)local.GetValue(local.GetOrdinal("RS_CHANGE_TYPE")) == 2 ? EntityAction.Delete : EntityAction.Update;
            EntityAction serverAction = remote == null ? EntityAction.Delete : EntityAction.Update;
            if (deviceAction == EntityAction.Delete && serverAction == EntityAction.Delete)
                return 1;

            int? resolved = TryResolveConflict(db, meta, local, remote, ref forceFullUpload);
            if (resolved.HasValue)
                return resolved.Value;

            if (ConflictCallback != null)
            {
                // The callback receives the local row as a dictionary of its non-null columns.
                // ServerEntityWins is preset, so a handler that changes nothing keeps the server
                // version. No conflict log entry is written on this path.
                var deviceEntity = new Dictionary<string, object>();
                for (int i = 0; i < local.FieldCount; i++)
                {
                    if (!local.IsDBNull(i))
                        deviceEntity[local.GetName(i)] = local.GetValue(i);
                }
                var args = new ConflictDetectedEventArgs();
                args.Resolution = ConflictResolution.ServerEntityWins;
                args.CrmService = m_service;
                args.Database = db;
                args.DeviceEntity = deviceEntity;
                args.DeviceEntityLastAction = deviceAction;
                args.ServerEntity = remote;
                args.ServerEntityLastAction = serverAction;
                args.MetaEntity = meta;
                ConflictCallback(this, args);
                return (int)args.Resolution;
            }

            object exKind = local.GetValue(local.GetOrdinal("RS_EXKIND"));
            if (exKind != DBNull.Value && (int)exKind == 8)
                return -1;

            ConflictResolution resolution = ConflictResolution.ServerEntityWins;
            // The flags are tested in order, so ConflictDeviceWins takes precedence over
            // ConflictForceFullUpload and ConflictCustomHandling.
            if ((meta.Attributes & MetaAttributes.ConflictDeviceWins) != 0)
            {
                resolution = ConflictResolution.DeviceEntityWins;
            }
            else if ((meta.Attributes & MetaAttributes.ConflictForceFullUpload) != 0)
            {
                forceFullUpload = true;
                resolution = ConflictResolution.DeviceEntityWins;
            }
            else if ((meta.Attributes & MetaAttributes.ConflictCustomHandling) != 0)
            {
                resolution = ConflictResolution.CustomHandling;
            }

            // A server delete is reported as AccessRevoked when the call comes from shared-record
            // sync. Example message: Device:Update|Server:Delete -> DeviceEntityWins.
            string serverDesc = serverAction == EntityAction.Update ? "Update" : calledFromSyncShared ? "AccessRevoked" : "Delete";
            string message = "Device:" + deviceAction.ToString() + "|Server:" + serverDesc + " -> " + resolution.ToString();
            // Only when an edit description is supplied does a device-wins outcome for a
            // server-deleted record also force a full upload; the suffix records the reason in the
            // log.
            if (editDesc != null)
            {
                if (forceFullUpload)
                {
                    message += "(ForceFullUpload)";
                }
                else if (remote == null && (meta.Attributes & MetaAttributes.ConflictDeviceWins) != 0)
                {
                    forceFullUpload = true;
                    message += "(ForceFullUploadForSrvRecDeleted)";
                }
            }
            // Custom-handled conflicts are also written to the change log with extra details. Edit
            // details are withheld when the device action was a delete.
            bool customHandling = resolution == ConflictResolution.CustomHandling;
            LogConflict(db, local, meta, message, customHandling, customHandling, deviceAction == EntityAction.Delete ? null : editDesc);
            return (int)resolution;
        }

        /// <summary>
        /// Writes a conflict line to the sync log, labelled with entity, local id, record name and,
        /// on Salesforce, the external id. With customHandling it appends the record's modifiedon
        /// in UTC and, when the setting allows, the user edit description; a failing description
        /// callback is ignored. With writeToChangeLog, the change-log row for the id gets exkind 4
        /// and the message as its text.
        /// </summary>
        private void LogConflict(IDatabase db, IDataRecord local, MetaEntity meta, string message, bool writeToChangeLog = false, bool customHandling = false, Func<string> editDesc = null)
        {
            if (customHandling)
            {
                if (meta["modifiedon"] != null)
                {
                    DateTime? modifiedOn = local["modifiedon"] as DateTime?;
                    if (modifiedOn.HasValue)
                    {
                        // The invariant culture and a fixed pattern keep the appended timestamp
                        // independent of the device locale.
                        string modified = modifiedOn.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                        message = message + "; modifiedon='" + modified + "'";
                    }
                }
                if (editDesc != null && m_config.Settings.LogUnresolvedSyncConflictDetails)
                {
                    try
                    {
                        string edits = editDesc();
                        if (!string.IsNullOrEmpty(edits))
                            message = message + "\n<UserEdits> " + edits + "\n</UserEdits>";
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            string name = GetRecordName(local, meta);
            int keyIndex = local.GetOrdinal("RS_PRIMARYKEY");
            Guid id = local.GetGuid(keyIndex);
            Log("Conflict: " + GetRecordLabel(meta, id, name) + ": " + message + "\n");
            if (writeToChangeLog)
                db.ExecuteNonQuery("UPDATE rs_changelog SET exkind=?, extext=? WHERE id=?", 4, message, id);
        }

        /// <summary>
        /// The SFID suffix appears only when a Salesforce service exists and maps the local id.
        /// Otherwise the label ends after the Name part.
        /// </summary>
        private string GetRecordLabel(MetaEntity meta, Guid localId, string localName)
        {
            string externalId = SalesforceService?.IdMapper.FindExternalId(localId);
            if (!string.IsNullOrEmpty(externalId))
                externalId = " SFID[" + externalId + "]";
            return meta.Name + " ID[" + localId.ToString() + "] Name[" + localName + "]" + externalId;
        }

        static bool m_lastSyncExecutedCleanup;
        static bool m_cleanupNeeded;
        /// <summary>
        /// Receive limit that DownloadActivityParty scales by five to cap party rows, unless
        /// scaling would overflow.
        /// </summary>
        int m_maxRecv;

        private int m_nSent;		// number of objects sent
		private int m_nRecv;		// number of objects received
		private int m_nUploadErrors;

		private int m_nUploaderWebCalls;
		/// <summary>
		/// Server time at which this sync began. TryResolveConflict compares server modifiedon
		/// values against it.
		/// </summary>
		private DateTime m_serverSyncStartDate;
		private int m_progressPercent;
		private uint m_nextTick;
		private Func<string[], int, bool> ProgressCallback;

		private int cntToBeUploaded;
		private int cntUploaded;
		private string fmtUploadProgress;

		/// <summary>
		/// When set, HandleConflictCallback passes unresolved conflicts to it and uses the
		/// resolution left in the event args.
		/// </summary>
		private SyncConflict ConflictCallback;

        private static Dictionary<string, string> g_sharedObjects;
        private int m_nConflicts;
        private int m_nDeletes;
        private int m_nDeleteAttempts;
        private int m_nnDeletes;
        private int m_nFetches;
        /// <summary>
        /// Used in this file only as the initial capacity of each image batch list.
        /// </summary>
        private const int SharedBatchSize = 1000;
        private const int MaxSharedActivities = 10000;
        private bool m_bUseDownloader;
        private SyncEngine.EntityDownloader m_downloader;
        private ICrmService m_service;
        private int m_serviceVersion;
        private bool m_forceExistsCheck;
        private Configuration m_config;
        private Dictionary<string, int> m_changeCounts;

        private List<string> m_createIndexCommands;

		private BlobStoreFilter m_blobFilter;
		private bool m_blobFilterLoaded;


        //-- Analytics data --
		private int m_apiCallsPrepare;
		private int m_apiCallsDelPlugin;

		private int m_apiCallsUploader;
		private int m_apiCallsAnalyzer;
		private int m_apiCallsDownloader;
		private int m_apiCallsNNDownloader;

		private int m_apiCallsMarketingLists;
		private int m_apiCallsSyncShared;
		private int m_apiCallsImages;
		private int m_apiCallsAttachments;

		private int m_apiCallsSalesforceXrm;
		private int m_apiCallsSalesforceLayouts;

		private int m_apiCallsTotal;

		private SyncEngine.CrmServiceWrapper m_serviceWrapper;
		private SESetup.SEAdvancedSetup m_advancedSetup;
		private SESetup.UploadOrderSetup m_uploadOrderSetup;

		private const int Uploader_GetWriteAccess_Timeout = 5000;
		private const int Uploader_Retrys = 10;

		private string m_warning;
		private int m_nWarnings;

		private string m_tooManyRowsEntitys;
		private int m_nTooManyRowsEntitys;

		private string m_tooManyRowsForBkSyncEntitys;
		private int m_nTooManyRowsForBkSyncEntitys;

		private SyncEngine.SyncFlags m_syncFlags;
		private bool m_restartSyncInBackground;

		private int m_logTruncPos;

		private const int MaxLogSize = 200000;
		private const string syncLogLabel = "" + "SyncStart:";

        /// <summary>
        /// True only for entities that can be connected in a fetch and have at least one party-list
        /// property. Other entities skip the activity party download.
        /// </summary>
        private static bool HasActivityPartyProperties(MetaEntity meta)
        {
            return (meta.Attributes & MetaAttributes.CanBeConnectedInFetch) != 0 && meta.Properties.Any(p => p.Type == CrmType.PartyList);
        }

        /// <summary>
        /// Builds the incremental activity-party fetch from a clone of the entity's sync filter, so
        /// the shared filter stays unchanged. With a saved row version, rows with versionnumber at
        /// or above it are selected. Otherwise rows modified at or after the last sync date,
        /// converted to server time, are selected. With neither, the whole filtered set is fetched.
        /// </summary>
        private void DownloadActivityParty(IDatabase db, TableSyncAnchor anchor, MetaEntity meta, SyncFilter syncFilter, List<Guid> changedActivities)
        {
            if (!HasActivityPartyProperties(meta))
                return;

            var fetch = syncFilter.GetFilter(meta.Name).Clone();
            fetch.Entity.Attributes = new List<Attribute>();
            var lastSync = anchor.LastSyncDate;
            string lastVersion = anchor.LastRowVersion;
            if (lastSync.HasValue || !string.IsNullOrEmpty(lastVersion))
            {
                Filter filter = fetch.Entity.Filter.And();
                if (string.IsNullOrEmpty(lastVersion))
                {
                    filter.Where("modifiedon", "ge", m_service.ToServerTime(lastSync.Value));
                }
                else
                {
                    filter.Where("versionnumber", "ge", lastVersion);
                }
            }
            DownloadActivityParty(db, anchor, meta, fetch, changedActivities);
        }

        /// <summary>
        /// Fetches matching activities joined to their activityparty rows and writes those rows
        /// locally. Results are ordered by activity id, so each activity's old parties are deleted
        /// once, at its first row, before new rows are inserted; this happens only when the table
        /// already holds parties for this entity. Activities left in changedActivities with no
        /// returned rows lose their parties at the end.
        /// </summary>
        private void DownloadActivityParty(IDatabase db, TableSyncAnchor anchor, MetaEntity meta, Fetch fetch, List<Guid> changedActivities)
        {
            int tickCount = Environment.TickCount;

            string tableName = meta.Name;
            string entityPrimaryKey = meta.PrimaryKeyName;

            fetch.Entity.Attributes.Clear();
            fetch.Entity.AddAttribute(entityPrimaryKey);
            fetch.Entity.Orders = null;
            fetch.Entity.OrderBy(entityPrimaryKey, false);
            fetch.NoLock = "true";
            fetch.Distinct = null;

            // This applies when the server version is not 1000 and the filter is a single
            // versionnumber condition, possibly inside one nested filter. In that case the query
            // moves to activitypointer, filtered by this entity's object type code, provided every
            // link joins through one of the listed columns. Any other link keeps the original
            // entity.
            if (m_service.ServerVersion != 1000)
            {
                Filter filter = fetch.Entity.Filter;
                if (filter.Conditions == null && filter.Filters != null && filter.Filters.Count == 1)
                    filter = filter.Filters[0];
                if (filter.Conditions != null && filter.Conditions.Count == 1 && filter.Conditions[0].Attribute == "versionnumber")
                {
                    bool canUse = true;
                    var fetchLinks = fetch.Entity.Links;
                    if (fetchLinks != null)
                    {
                        foreach (LinkEntity l in fetchLinks)
                        {
                            switch (l.To)
                            {
                                case "regardingobjectid":
                                case "serviceid":
                                case "owningbusinessunit":
                                case "owningteam":
                                case "owninguser":
                                    break;
                                default:
                                    canUse = false;
                                    break;
                            }
                            if (!canUse)
                                break;
                        }
                    }
                    if (canUse)
                    {
                        fetch.Entity.Name = "activitypointer";
						filter.Where("activitytypecode", meta.ObjectTypeCode);
                    }
                }
            }

            // Each result row carries party columns under the alias p, while the activity key
            // keeps its own name. aliasMeta maps both back to metadata so values get their
            // property types.
            MetaEntity metaParty = Metadata.Entities["activityparty"];
           
            LinkEntity link = fetch.Entity.AddLink(metaParty.Name, "activityid", entityPrimaryKey);
            link.Alias = "p";
            link.Meta = metaParty;
            link.AddAttributes(metaParty, p => p.Name != "activityid");

            // Only participation types used by this entity's party-list or single-party properties
            // are requested. With none, all local party rows whose activityidTarget is this entity
            // are deleted and nothing is fetched.
            var typeMasks = meta.Properties.Where(p => p.Type == CrmType.PartyList || p.IsSingularParty).Select(p => p.ActivityPartyType).ToArray();
            if(!typeMasks.Any())//by default entities don't have any party lists, clear activity party 
            {
                db.ExecuteNonQuery("DELETE FROM activityparty WHERE activityidTarget=?", tableName);
                return;

            }
            link.Filter.In("participationtypemask", typeMasks);


            var aliasMeta = metaParty.Properties.ToDictionary(p => p.Name == entityPrimaryKey ? p.Name : "p." + p.Name, p => p);

            // Example: an m_maxRecv of 10000 allows 50000 party rows. A value at or above
            // Int32.MaxValue / 10 is used unchanged so the multiplication cannot overflow.
            int maxCount = m_maxRecv < Int32.MaxValue / 10 ? m_maxRecv * 5 : m_maxRecv;
            int deleted = 0;
            int count = 0;
            // With no existing rows for this entity there is nothing stale to remove, so both the
            // per-activity deletes and the final cleanup are skipped.
            bool needsCleanup = (long)db.ExecuteSingleScalar("SELECT EXISTS (SELECT 1 FROM activityparty WHERE activityidTarget=?)", tableName) == 1;

            var multiInserter = new MultiInsertDataRecord(db, "activityparty", true, null); //name has no meaning here
            using (var writer = db.OpenTable("activityparty"))
            {
                // Table columns are mapped to result keys: activityid reads the entity's primary
                // key, and every other column reads its p-prefixed alias.
                string[] fields = new string[writer.FieldCount];
                for (int i = 0; i < writer.FieldCount; i++)
                {
                    string name = writer.GetName(i);
                    fields[i] = name == "activityid" ? entityPrimaryKey : "p." + name;
                }
                Guid currentActivityId = Guid.Empty;
                const int pageSize = 2500;

                int maxNNCount = int.MaxValue; //temporarily always download whole result page, as it could affect totalCount value, which is then used for previous page calculation

                foreach (ServerEntity remote in 
                    m_service.ExecuteFetch(fetch.Serialize(), true, pageSize, maxNNCount, 0, propName =>
                    { MetaProperty p; aliasMeta.TryGetValue(propName, out p); return p; }, false))
                {
                    if (needsCleanup) 
                    {
                        Guid activity = (Guid)remote[entityPrimaryKey];
                        if (currentActivityId != activity)
                        {
                            currentActivityId = activity;
                            deleted += db.ExecuteNonQuery("DELETE FROM activityparty WHERE activityid=?", activity);
                            if (changedActivities != null)
                                changedActivities.Remove(activity);
                        }
                    }
                    var record = writer.CreateInsertRecord();
                    int n = record.FieldCount;
                    for (int i = 0; i < n; i++) 
                    {
                        string fieldName = fields[i];
                        object attribute;
                        // A missing or null value falls back to the column default. The exception
                        // is activityidTarget, which is filled with the entity name so deletes by
                        // target can find the row.
                        if (remote.TryGetValue(fieldName, out attribute) && attribute != null)
                            record.SetValue(i, attribute);
                        else
                            if (fieldName == "p.activityidTarget")
                                record.SetValue(i, tableName);
                            else
                                record.SetDefault(i);
                    }

                    if (multiInserter != null)
                        multiInserter.Add(record);
                    else
                        record.Update();

                    ++count;
                    // Every 2500 rows, progress advances, and the anchor is checkpointed if
                    // another writer is waiting on the database.
                    if (count % pageSize == 0)
                    {
                        IncrementProgressAndUpdate(pageSize, 0);
                        if (db.HasWaitingWriter())
                            AnchorCheckPoint(db, anchor);
                    }
                    // Rows beyond maxCount are dropped with a warning; the flush and cleanup below
                    // still run.
                    if (count >= maxCount)
                    {
                        Log("WARN: activityparty." + tableName + ": max # of objects received (" + maxCount + "), the rest is ignored\n");
                        break;
                    }
                }

                // Reports the remainder not yet counted. Example: 6200 rows report 2500 twice in
                // the loop and 1200 here.
                IncrementProgressAndUpdate(count % pageSize, 0);
                if (multiInserter != null)
                    multiInserter.Flush();

                // Activities that returned party rows were removed from changedActivities in the
                // loop, so those left had no rows and have their local parties deleted. For emails
                // with email integration enabled, pending outgoing emails are taken off the list
                // first, so their parties stay.
                if (needsCleanup && changedActivities != null)
                {
                    if (meta.Name == MobileCrm.Data.Integration.EmailModel.Schema.EntityName && MobileCrm.Data.Integration.Synchronization.IsEmailEnabled) 
                    {
                        using (IDataReader reader = db.ExecuteReader(MobileCrm.Data.Integration.EmailModel.Query.SqlGetPendingSendEmails))
                        {
                            while (reader.Read())
                                changedActivities.Remove(reader.GetGuid(0));
                        }
                    }

                    foreach (var id in changedActivities)
                        deleted += db.ExecuteNonQuery("DELETE FROM activityparty WHERE activityid=?", id);
                }
            }

            // Runs slower than 300 ms are recorded in the sync details with their row count and
            // elapsed time.
            int time = Environment.TickCount - tickCount;
            if (time > 300)
                m_syncDetails.AppendLine().Append(string.Format("<ActivityParty.{0} {1};{2}ms/>", tableName, count, time));
            if (count + deleted > 0)
                LogDetails("ActivityParty:" + tableName + ", Added:" + count + ", Deleted:" + deleted);
        }




        #region Shared base entities
        /// <summary>
        /// Fetch for field permissions granted to the current user through a field security
        /// profile. The grant can come directly via systemuserprofiles (L1) or through one of the
        /// user's teams via teamprofiles (L2). The or-filter keeps rows reached by either outer
        /// link, and distinct removes duplicates when both paths apply.
        /// </summary>
        private const string FieldPermissionFetch =
	        "<fetch distinct='1'>\r\n" +
	        "\t<entity name='fieldpermission'>\r\n" +
	        "\t\t<attribute name='attributelogicalname' />\r\n" +
	        "\t\t<attribute name='cancreate' />\r\n" +
	        "\t\t<attribute name='canread' />\r\n" +
	        "\t\t<attribute name='canupdate' />\r\n" +
	        "\t\t<attribute name='entityname' />\r\n" +
	        "\t\t<!--<attribute name='fieldpermissionid' />\r\n" +
	        "\t\t<attribute name='fieldsecurityprofileid' />-->\r\n" +
	        "\t\t<filter type='and'>\r\n" +
	        "\t\t\t<!--<condition attribute='fieldsecurityprofileid' operator='eq' value='572329c1-a042-4e22-be47-367c6374ea45'' />-->\r\n" +
	        "\t\t\t<filter type='or'>\r\n" +
	        "\t\t\t\t<condition entityname='L1' attribute='systemuserid' operator='not-null' />\r\n" +
	        "\t\t\t\t<condition entityname='L2' attribute='teamid' operator='not-null' />\r\n" +
	        "\t\t\t</filter>\r\n" +
	        "\t\t</filter>\r\n" +
	        "\t\t<link-entity name='fieldsecurityprofile' from='fieldsecurityprofileid' to='fieldsecurityprofileid' link-type='inner' alias='L0'>\r\n" +
	        "\t\t\t<link-entity name='systemuserprofiles' from='fieldsecurityprofileid' to='fieldsecurityprofileid' link-type='outer' alias='L1'>\r\n" +
	        "\t\t\t\t<filter type='and'>\r\n" +
	        "\t\t\t\t\t<condition attribute='systemuserid' operator='eq-userid' />\r\n" +
	        "\t\t\t\t</filter>\r\n" +
	        "\t\t\t</link-entity>\r\n" +
	        "\t\t\t<link-entity name='teamprofiles' from='fieldsecurityprofileid' to='fieldsecurityprofileid' link-type='outer' alias='L2'>\r\n" +
	        "\t\t\t\t<filter type='and'>\r\n" +
	        "\t\t\t\t\t<condition attribute='teamid' operator='eq-userteams' />\r\n" +
	        "\t\t\t\t</filter>\r\n" +
	        "\t\t\t</link-entity>\r\n" +
	        "\t\t</link-entity>\r\n" +
	        "\t</entity>\r\n" +
	        "</fetch>";
        #endregion
	}
}
