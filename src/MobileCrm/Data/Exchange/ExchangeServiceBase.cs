/*
 * Downloads Exchange items of one folder class into a local entity table and keeps a table of
 * links between folders and local rows. A derived service sets SyncTitle, Meta and FolderClass and
 * supplies CopyFields, then calls SyncInternal. SyncInternal walks the matching folders, clears
 * those whose sync type excludes items, and hands delete and batch callbacks to SyncFolderChanges
 * for the rest, storing each new sync state after a batch. Existing rows are found by external id;
 * new rows are flagged as local Exchange copies, and Cleanup later merges local rows into
 * server-side rows that share their external id. ExchangeSyncContext carries the connection,
 * account settings and counters that GetSyncSummary turns into a timing report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MobileCrm.Data.Integration;
using Microsoft.Exchange.WebServices.Data;
using MobileCrm.Data.Logging.Usage;
using Renvaren.Data;

namespace MobileCrm.Data.Exchange
{
    abstract partial class ExchangeServiceBase<T> where T : Item
    {
        protected ExchangeSyncContext m_context;
        /// <summary>
        /// Properties requested on every item load; it starts with only the creation time, which is
        /// also the default DateTimeProperty.
        /// </summary>
        protected PropertySet m_exchangePropertiesBase;
        /// <summary>
        /// Per-item-type property set from the derived service, kept apart from the base set.
        /// </summary>
        private PropertySet m_exchangeProperties;
        /// <summary>
        /// Page size for item sync; 500 unless the derived service passes another value.
        /// </summary>
        private int m_syncItemsPageSize;
        private int m_daysToSync;

        protected ExchangeServiceBase(ExchangeSyncContext context, PropertySet exchangeProperties, int syncItemsPageSize = 500, int daysToSync = 0)
        {
            m_context = context;
            m_exchangePropertiesBase = new PropertySet();
            m_exchangePropertiesBase.Add(ItemSchema.DateTimeCreated);
            m_exchangeProperties = exchangeProperties;
            m_syncItemsPageSize = syncItemsPageSize;
            m_daysToSync = daysToSync;
        }

        /// <summary>
        /// The derived service's constructor assigns these fields. SyncInternal and GetEntityIdSql
        /// read them, so they must be set before a sync starts. Meta decides the table and key used
        /// by every query here.
        /// </summary>
        protected string SyncTitle;
        protected MetaEntity Meta;
        protected string FolderClass;
        protected PropertyDefinition DateTimeProperty = ItemSchema.DateTimeCreated;
        protected bool UseFindItems;

        /// <summary>
        /// Maps an Exchange record onto the local entity; it runs for both new and existing rows,
        /// before each save.
        /// </summary>
        protected abstract void CopyFields(DynamicEntity entity, T record);

        private string _getEntityIdSql;
        /// <summary>
        /// Built from Meta on first read and then cached, so Meta must be set before first use, and
        /// a later change to Meta has no effect. COLLATE BINARY compares external ids byte for
        /// byte, so ids that differ only in letter case match different rows.
        /// </summary>
        protected string GetEntityIdSql
        {
            get { return _getEntityIdSql ?? (_getEntityIdSql = "SELECT [" + Meta.PrimaryKeyName + "] FROM [" + Meta.Name + "] WHERE [renvaren_externalid] = ? COLLATE BINARY"); }
        }

        #region Synchronization

        /// <summary>
        /// Keeps items whose DateTimeProperty is on or after lastDate; it is virtual, so a derived
        /// service can supply another filter.
        /// </summary>
        protected virtual SearchFilter GetFindItemsFilter(DateTime lastDate)
        {
            return new SearchFilter.IsGreaterThanOrEqualTo(DateTimeProperty, lastDate);
        }

        /// <summary>
        /// Meta must already be set, because both the repository and the usage log read it. Each
        /// folder is handled on its own, and Cleanup runs once after all folders are done.
        /// </summary>
        protected void SyncInternal()
        {
            m_context.SetTitle(SyncTitle);
            UsageLogger.LogFeature("ExchangeSync", Meta != null ? Meta.Name : null);
            var service = m_context.Service;
            var database = m_context.Database;
            var repository = DynamicRepository.GetInstance(Meta);
            foreach (var folder in ExchangeFolderService.LoadFolders(m_context.Database, m_context.SourceId, f => f.Class == FolderClass))
            {
                // A folder whose inherited sync type lacks Items has its saved sync state cleared
                // and its items removed in one transaction, so both changes apply together or not
                // at all.
                if (!folder.InheritedSyncType.HasFlag(SyncType.Items))
                {
                    using (var t = database.BeginTransaction())
                    {
                        database.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", null, folder.FolderId);
                        ExchangeFolderService.DeleteItems(database, repository.MetaEntity, folder);
                        t.Commit();
                    }
                    continue;
                }

                // Deletions reported for this folder are routed to Delete using the Exchange
                // unique id.
                Action<string> onDelete = id => Delete(repository, database, id);
                SyncFolderChanges(folder,
                    onDelete,
                    (ids, changes, syncState) =>
                        {
                            // An empty batch skips ProcessItems but can still carry a new sync
                            // state.
                            if (ids.Count > 0)
                                ProcessItems(database, service, repository, folder.FolderId, ids, changes);

                            // The state is written only when it changed. The in-memory folder is
                            // updated first, so later batches compare against the latest value.
                            if (folder.SyncState != syncState)
                            {
                                folder.SyncState = syncState;
                                database.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", folder.SyncState, folder.FolderId);
                            }
                        });
            }

            Cleanup(database);
        }

        /// <summary>
        /// Inserts a link only when the same entity name, folder and item are not already linked,
        /// so repeated calls for one item leave a single row.
        /// </summary>
        protected void CreateFolderItemAssociation(IDatabase database, Guid folderId, string entityName, Guid entityId)
        {
            if (database.ExecuteSingleScalar("SELECT 1 FROM [renvaren_folderitem] WHERE [renvaren_entityname] = ? AND [renvaren_folderid] = ? AND [renvaren_itemid] = ? LIMIT 1", entityName, folderId, entityId) == null)
            {
                database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folderitem] ([renvaren_folderitemid], [renvaren_entityname], [renvaren_folderid], [renvaren_itemid]) VALUES (?, ?, ?, ?)",
                Guid.NewGuid(), entityName, folderId, entityId);
            }
        }

        /// <summary>
        /// Looks up the local row by Exchange unique id and ignores ids that have no local row. For
        /// a match it calls DeleteEntity, removes the row's links from every folder, and counts one
        /// received change on the context.
        /// </summary>
        protected virtual void Delete(DynamicRepository repository, IDatabase database, string uniqueId)
        {
            var entityId = database.ExecuteScalar(GetEntityIdSql, uniqueId);
            if (entityId != null)
            {
                DeleteEntity(repository, (Guid)entityId);
                database.ExecuteSingleNonQuery("DELETE FROM [renvaren_folderitem] WHERE [renvaren_itemid] = ?", entityId);
                m_context.Received();
            }
        }

        /// <summary>
        /// Returns the local entity id: the existing id after an update, a new id after a create,
        /// or null when no row exists and IsSynchronizedByServer returns true.
        /// </summary>
        protected virtual object CreateOrUpdate(DynamicRepository repository, IDatabase database, T record)
        {
            var entityId = database.ExecuteScalar(GetEntityIdSql, record.Id.UniqueId);
            if (entityId == null)
            {
                if (!IsSynchronizedByServer(database, record))
                    entityId = CreateEntity(repository, record);
            }
            else
                UpdateEntity(repository, (Guid)entityId, record);
            return entityId;
        }

        /// <summary>
        /// New rows are marked as untracked local copies sourced from Exchange. Cleanup relies on
        /// renvaren_islocal = 1 to find rows that a server-side row has superseded.
        /// </summary>
        protected Guid CreateEntity(DynamicRepository repository, T record)
        {
            var entity = repository.CreateNewInstance();
            CopyFields(entity, record);
            entity.TrySetValue("renvaren_source", Source.Exchange);
            entity.TrySetValue("renvaren_islocal", true);
            entity.IsTracked = false;
            EmailService.SaveEntity(m_context.Database, entity);
            return entity.Id;
        }

        /// <summary>
        /// Reloads the row and applies the fields; change tracking stays on only for rows that are
        /// not external.
        /// </summary>
        private void UpdateEntity(DynamicRepository repository, Guid entityid, T record)
        {
            var entity = repository.LoadInstanceById(entityid);
            CopyFields(entity, record);
            entity.IsTracked = !entity.IsExternal;
            EmailService.SaveEntity(m_context.Database, entity);
        }

        private void DeleteEntity(DynamicRepository repository, Guid entityid)
        {
        }

        /// <summary>
        /// Entity types lacking either the external id column or the local flag column are skipped,
        /// because the duplicate query needs both.
        /// </summary>
        protected virtual void Cleanup(IDatabase db)
        {
            var meta = Meta;
            if (meta["renvaren_externalid"] == null || meta["renvaren_islocal"] == null)
                return;
            using (var tr = db.BeginTransaction())
            {
                // delete localy modified and created entities which were re-created server side
                var primaryKeyName = meta.PrimaryKeyName;
                var entityName = meta.Name;
                // Pairs each local row A with any non-local row B that has the same external id.
                // For example, a local row L and a server row R that both carry external id X
                // yield the pair (L, R).
                var findDuplicatetSql = string.Format(@"SELECT A.{0}, B.{0} FROM {1} AS A JOIN {1} AS B ON (A.renvaren_externalid=B.renvaren_externalid COLLATE BINARY AND B.renvaren_islocal=0) WHERE A.renvaren_islocal=1", 
                    primaryKeyName, entityName);
                var deleteDuplicateId = "DELETE FROM [" + entityName + "] WHERE " + primaryKeyName + "=?";
                using (var reader = db.ExecuteReader(findDuplicatetSql))
                {
                    while (reader.Read())
                    {
                        var localId = reader.GetGuid(0);
                        var remoteId = reader.GetGuid(1);
                        // Links are moved to the server row before the local row is deleted, so
                        // folder membership survives. In the example, the links of L now point at
                        // R and L is removed.
                        db.ExecuteSingleNonQuery("UPDATE [renvaren_folderitem] SET [renvaren_itemid] = ? WHERE [renvaren_itemid] = ?", remoteId, localId);
                        db.ExecuteSingleNonQuery(deleteDuplicateId, localId);
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// The default lets CreateOrUpdate create rows for every unknown record; a derived service
        /// can return true to stop the create.
        /// </summary>
        protected virtual bool IsSynchronizedByServer(IDatabase db, T record)
        {
            return false;
        }

        #endregion
    }

    static class ExchangeServiceExt
    {
        /// <summary>
        /// Wraps SyncFolderHierarchy. When the requested properties include FolderClass, a folder
        /// returned with an empty class gets the email class if it has no parent or its parent is
        /// not in this result; folders whose parent is in the result keep the empty class. Example:
        /// classless P and C with C under P, and P's parent absent, set only P to email.
        /// </summary>
        public static ChangeCollection<FolderChange> SyncFolders(this ExchangeService service, FolderId syncFolderId, PropertySet propertySet, string syncState = null)
        {
            var result = service.SyncFolderHierarchy(syncFolderId, propertySet, syncState);

            if (propertySet.Any(p => p == FolderSchema.FolderClass))
            {
                // Ids of all returned folders, used for the parent lookups.
                var ids = new HashSet<string>(result.Select(f => f.FolderId.UniqueId));
                foreach (var f in result.Where(f => f.Folder != null && string.IsNullOrEmpty(f.Folder.FolderClass) && (f.Folder.ParentFolderId == null || !ids.Contains(f.Folder.ParentFolderId.UniqueId))))
                    f.Folder.FolderClass = MobileCrm.Data.Exchange.FolderClass.Email;
            }

            return result;
        }
    }

    /// <summary>
    /// Sync session state for one Exchange account: the connection, the server version, settings
    /// copied from configuration, and counters reported by GetSyncSummary.
    /// </summary>
    class ExchangeSyncContext : SyncContext
    {
        internal ExchangeService Service;
        internal ExchangeVersion Version;
        internal ExchangeAccount Account;
        internal int SyncFoldersChanges;
        /// <summary>
        /// Counters that email sync fills in; in this code only GetSyncSummary reads them.
        /// </summary>
        internal int cntMyEmailsReadFlagChanged, cntMyEmailsMoved, cntEmailsAdded, cntEmailsDeleted, cntEmailsReadFlagChanged, cntEmailsFlagsUpdated;

        /// <summary>
        /// Builds an XML-like summary. The root element always holds versions, days, connect time,
        /// email time and total time. Child elements appear only when their count is nonzero or
        /// their time passes a threshold: 50 ms for cleanup and 100 ms for the rest. For example,
        /// dt_contacts of 80 omits the Contacts element, while 120 adds it.
        /// </summary>
        internal string GetSyncSummary(int dt_total, int dt_connect, int dt_folders, int dt_emails, int dt_contacts, int dt_calendar, int dt_cleanup, string error)
        {
            var result = new StringBuilder();
            result.Append("<Exchange Server='").Append(Version).Append('\'')
                  .Append(" Client='V").Append(Configuration.Instance.Exchange.Version).Append('\'')
                  .Append(" DaysToSync='").Append(DaysToSync).Append('\'')
                  .Append(" Connect='").Append(dt_connect).Append("ms'")
                  .Append(" TotalEmailSync='").Append(dt_emails).Append("ms'");
            if (dt_cleanup > 50)
                result.Append(" Cleanup='").Append(dt_cleanup).Append("ms'");
            result.Append(" TotalTim='").Append(dt_total).Append("ms'");
            result.AppendLine(">");

            if (dt_folders > 100)
                result.Append("\t<SyncFolders ChangeCount='").Append(SyncFoldersChanges)
                      .Append("' Tim='").Append(dt_folders).AppendLine("ms'/>");
            if (SendEmailsCount > 0 || SendEmailsTime > 100)
                result.Append("\t<SendEmails Count='").Append(SendEmailsCount)
                      .Append("' Tim='").Append(SendEmailsTime).AppendLine("ms'/>");

            if (cntMyEmailsReadFlagChanged > 0 || cntMyEmailsMoved > 0 || ModifyEmailsTime > 100)
            {
                result.Append("\t<ModifyEmails ");
                if (cntMyEmailsReadFlagChanged > 0)
                    result.Append(" ReadFlag='").Append(cntMyEmailsReadFlagChanged).Append('\'');
                if (cntMyEmailsMoved > 0)
                    result.Append(" Moves='").Append(cntMyEmailsMoved).Append('\'');
                result.Append(" Tim='").Append(ModifyEmailsTime).AppendLine("ms'/>");
            }

            // The element appears when the deleted, read-flag or flag counts are nonzero or the
            // time passes 100 ms. The added count is printed inside it but does not by itself make
            // the element appear.
            if (cntEmailsDeleted > 0 || cntEmailsReadFlagChanged > 0 || cntEmailsFlagsUpdated > 0 || DownloadEmailsTime > 100)
            {
                result.Append("\t<DownloadEmails Added='").Append(cntEmailsAdded).Append('\'');
                if (cntEmailsDeleted > 0)
                    result.Append(" Deleted='").Append(cntEmailsDeleted).Append('\'');
                if (cntEmailsReadFlagChanged > 0)
                    result.Append(" ReadFlagChanged='").Append(cntEmailsReadFlagChanged).Append('\'');
                if (cntEmailsFlagsUpdated > 0)
                    result.Append(" FlagsUpdated='").Append(cntEmailsFlagsUpdated).Append('\'');
                result.Append(" Tim='").Append(DownloadEmailsTime).AppendLine("ms'/>");
            }

            if (dt_contacts > 100)
                result.Append("\t<Contacts Tim='").Append(dt_contacts).AppendLine("ms'/>");
            if (dt_calendar > 100)
                result.Append("\t<Calendar DaysToSync='").Append(CalendarDaysToSync).Append("'")
                      .Append(" Tim='").Append(dt_calendar).AppendLine("ms'/>");
            if (error != null)
                result.Append("\t<Error>").Append(error).AppendLine("</Error>");

            result.Append("</Exchange>");
            return result.ToString();
        }

        internal override Source Source
        {
            get { return Source.Exchange; }
        }

        /// <summary>
        /// Account id computed once in the constructor and returned as SourceId.
        /// </summary>
        string m_sourceId;

        internal override string SourceId
        {
            get { return m_sourceId; }
        }

        /// <summary>
        /// Falls back to the account stored in configuration when none is given. It connects before
        /// returning, so Service and Version are set on the returned context.
        /// </summary>
        internal static ExchangeSyncContext CreateInstance(IDatabase db, ExchangeAccount account = null, Func<string, int, int, bool> progressCallback = null)
        {
            if (account == null)
                account = ServerAccount.Load<ExchangeAccount>(Configuration.Instance);
            var context = new ExchangeSyncContext(db, account, progressCallback);
            context.Connect();
            return context;
        }

        /// <summary>
        /// Copies sync settings from the Exchange configuration and the account but does not
        /// connect, so Service stays unset until Connect runs.
        /// </summary>
        internal ExchangeSyncContext(IDatabase db, ExchangeAccount account, Func<string, int, int, bool> progressCallback)
            : base(db, progressCallback)
        {
            Account = account;
            m_sourceId = account.GetAccountId();
            var config = Configuration.Instance.Exchange;
            DaysToSync = config.DaysToSync;
            CalendarDaysToSync = config.CalendarDaysToSync;
            MarkPastAppointmentAsCompleted = config.MarkPastAppointmentAsCompleted;
            DaysToExpand = config.DaysToExpand;
            CurrentUserEmail = account.Email;
            TrackThreads = account.TrackThreads;
        }

        internal void Connect()
        {
            SetTitle("Exchange: Connect");
            Service = Exchange.CreateServiceInstance(Account);
            Version = Exchange.GetVersion(Service);
        }

        /// <summary>
        /// Creates a second service for the same account, with the version the current service
        /// requested and its trace settings. Connect must have run first, because Service is read
        /// here.
        /// </summary>
        internal ExchangeService DupService()
        {
            var service = Exchange.CreateServiceInstance(Service.RequestedServerVersion, Account);
            service.TraceFlags = Service.TraceFlags;
            service.TraceListener = Service.TraceListener;
            service.TraceEnabled = Service.TraceEnabled;
            return service;
        }

        /// <summary>
        /// When the entity holds a party list for the property, the list is emptied and rebuilt
        /// from the addresses. Otherwise each address is added as text with the flag set to true.
        /// </summary>
        internal void AddPartyList(DynamicEntity entity, string propertyName, IEnumerable<EmailAddress> addresses)
        {
            ActivityPartyList partyList = entity.TryGetValue<ActivityPartyList>(propertyName);
            if (partyList != null)
            {
                partyList.Clear();
                foreach (var a in addresses)
                    AddParty(partyList, a.Address, a.Name);
            }
            else
            {
                foreach (var a in addresses)
                    EmailService.TryAddPartyAsString(entity, propertyName, a.Address, true);
            }
        }

        /// <summary>
        /// A null address leaves the property untouched. Otherwise an existing party list is
        /// replaced by this single address, or the address is added as text with the flag set to
        /// false.
        /// </summary>
        internal void AddParty(DynamicEntity entity, string propertyName, EmailAddress address)
        {
            if (address != null)
            {
                ActivityPartyList partyList = entity.TryGetValue<ActivityPartyList>(propertyName);
                if (partyList != null)
                {
                    partyList.Clear();
                    AddParty(partyList, address.Address, address.Name);
                }
                else
                {
                    EmailService.TryAddPartyAsString(entity, propertyName, address.Address, false);
                }
            }
        }
    }
}
