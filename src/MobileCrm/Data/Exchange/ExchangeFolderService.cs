/*
 * Mirrors an Exchange mailbox's folder tree into the local renvaren_folder table and decides which
 * folders have their items synchronized. GetServerFolders reads the live tree from the server for
 * editing, merging sync types already stored locally with per-well-known-folder defaults, and
 * SaveSyncTypes writes the chosen sync types back. Sync runs incremental Exchange folder
 * synchronization below the message root, upserting or deleting rows and keeping the returned sync
 * state on the root's row. LoadFolders and LoadEmailSyncFolders rebuild the parent/child tree from
 * stored rows. Deleting a folder also removes its subfolders and their linked items through
 * renvaren_folderitem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Renvaren.Data;
using Renvaren.Common;
using System.Data;

namespace MobileCrm.Data.Exchange
{
	using ChangeType = Microsoft.Exchange.WebServices.Data.ChangeType;
    /// <summary>
    /// All members are static, so the cached property sets and the well-known-id map below are
    /// shared by every caller and every account.
    /// </summary>
    public class ExchangeFolderService
    {
        /// <summary>
        /// Pairs the fixed local Guid of a well-known folder with the sync type it gets when no
        /// choice is stored for it.
        /// </summary>
        class FolderDefaults
        {
            public Guid FolderId { get; set; }
            public Integration.SyncType SyncType { get; set; }
            public FolderDefaults(Guid folderId, Integration.SyncType syncType)
            {
                this.FolderId = folderId;
                this.SyncType = syncType;
            }
        }

        /// <summary>
        /// Properties fetched for every folder: class, display name and parent id, which is what an
        /// Integration.Folder row needs. Built in the static constructor.
        /// </summary>
        private static PropertySet FolderProperties = null;
        /// <summary>
        /// Base set plus WellKnownFolderName, used only against Exchange 2013 or later, where
        /// GetFolderDefaults reads that property.
        /// </summary>
        private static PropertySet FolderProperties2013 = null;

        /// <summary>
        /// Well-known folders get constant FolderWellKnownIds Guids instead of random ones, so
        /// their FolderId is the same for every account. Calendar, Contacts, Inbox, SentItems and
        /// Tasks default to All, MsgFolderRoot to Children, the rest to None. The keys also decide
        /// which folders are bound when the pre-2013 id map is built.
        /// </summary>
        static readonly Dictionary<WellKnownFolderName, FolderDefaults> WellKnownFolderDefaults = new Dictionary<WellKnownFolderName, FolderDefaults>()
        {
            { WellKnownFolderName.Calendar, new FolderDefaults(FolderWellKnownIds.CalendarId, Integration.SyncType.All) },
            { WellKnownFolderName.Clutter, new FolderDefaults(FolderWellKnownIds.ClutterId, Integration.SyncType.None) },
            { WellKnownFolderName.Conflicts, new FolderDefaults(FolderWellKnownIds.ConflictsId, Integration.SyncType.None) },
            { WellKnownFolderName.Contacts, new FolderDefaults(FolderWellKnownIds.ContactsId, Integration.SyncType.All) },
            { WellKnownFolderName.ConversationHistory, new FolderDefaults(FolderWellKnownIds.ConversationHistoryId, Integration.SyncType.None) },
            { WellKnownFolderName.DeletedItems, new FolderDefaults(FolderWellKnownIds.DeletedItemsId, Integration.SyncType.None) },
            { WellKnownFolderName.Drafts, new FolderDefaults(FolderWellKnownIds.DraftsId, Integration.SyncType.None) },
            { WellKnownFolderName.Inbox, new FolderDefaults(FolderWellKnownIds.InboxId, Integration.SyncType.All) },
            { WellKnownFolderName.Journal, new FolderDefaults(FolderWellKnownIds.JournalId, Integration.SyncType.None) },
            { WellKnownFolderName.JunkEmail, new FolderDefaults(FolderWellKnownIds.JunkEmailId, Integration.SyncType.None) },
            { WellKnownFolderName.LocalFailures, new FolderDefaults(FolderWellKnownIds.LocalFailuresId, Integration.SyncType.None) },
            { WellKnownFolderName.MsgFolderRoot, new FolderDefaults(FolderWellKnownIds.MsgFolderRootId, Integration.SyncType.Children) },
            { WellKnownFolderName.Notes, new FolderDefaults(FolderWellKnownIds.NotesId, Integration.SyncType.None) },
            { WellKnownFolderName.Outbox, new FolderDefaults(FolderWellKnownIds.OutboxId, Integration.SyncType.None) },
            { WellKnownFolderName.SentItems, new FolderDefaults(FolderWellKnownIds.SentItemsId, Integration.SyncType.All) },
            { WellKnownFolderName.ServerFailures, new FolderDefaults(FolderWellKnownIds.ServerFailuresId, Integration.SyncType.None) },
            { WellKnownFolderName.SyncIssues, new FolderDefaults(FolderWellKnownIds.SyncIssuesId, Integration.SyncType.None) },
            { WellKnownFolderName.Tasks, new FolderDefaults(FolderWellKnownIds.TasksId, Integration.SyncType.All) }
        };
  
        /// <summary>
        /// Maps an Exchange folder UniqueId to its well-known name; used only for servers older
        /// than Exchange 2013, and valid only for the SourceId held in
        /// FolderIdToWellKnownNameMapSourceId.
        /// </summary>
        static Dictionary<string, WellKnownFolderName?> FolderIdToWellKnownNameMap;
        static string FolderIdToWellKnownNameMapSourceId;

        static ExchangeFolderService()
        {
            FolderProperties = new PropertySet();
            FolderProperties.Add(FolderSchema.FolderClass);
            FolderProperties.Add(FolderSchema.DisplayName);
            FolderProperties.Add(FolderSchema.ParentFolderId);

            // The 2013 set starts from the base properties and then adds WellKnownFolderName.
            FolderProperties2013 = new PropertySet(FolderProperties);
            FolderProperties2013.Add(FolderSchema.WellKnownFolderName);
        }

        /// <summary>
        /// Returns the current server tree without writing to the database. Stored sync types for
        /// this source are read first, then the root is bound and a SyncFolders call without sync
        /// state lists the folders below it, and the result is linked into a tree. The out values
        /// are assigned only once all of this has succeeded.
        /// </summary>
        public static void GetServerFolders(IDatabase db, ExchangeAccount account, out string accountId, out IList<Integration.Folder> accountFolders)
        {
            var ts = Environment.TickCount;

            using (var context = ExchangeSyncContext.CreateInstance(db, account))
            {
                var folders = new List<Integration.Folder>();

                var service = context.Service;
                var database = context.Database;

                var syncTypes = new Dictionary<string, MobileCrm.Data.Integration.SyncType?>();
                using (var reader = database.ExecuteReader("SELECT [renvaren_id], [renvaren_synctype] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ?", context.SourceId))
                {
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        MobileCrm.Data.Integration.SyncType? syncType = (MobileCrm.Data.Integration.SyncType?)reader.GetSafeInt32(1);
                        // Dictionary.Add throws if the same renvaren_id appears twice for one
                        // source.
                        syncTypes.Add(id, syncType);
                    }
                }

                // Version-dependent property set, so WellKnownFolderName is never requested from
                // older servers.
                var props = context.Version >= ExchangeVersion.Exchange2013 ? FolderProperties2013 : FolderProperties;

                var rootFolder = Folder.Bind(service, WellKnownFolderName.MsgFolderRoot, props);
                var rootData = new Integration.Folder();
                // The root is built directly, not through GetFolderDefaults or the stored sync
                // types: it gets a fresh Guid and no SyncType.
                rootData.FolderId = Guid.NewGuid();
                rootData.Id = rootFolder.Id.UniqueId;
                rootData.ParentId = rootFolder.ParentFolderId.UniqueId;
                rootData.DisplayName = rootFolder.DisplayName;
                rootData.Class = rootFolder.FolderClass;
                folders.Add(rootData);

                // With no sync state the server reports the folders below root as changes; only
                // change.Folder is read, so the change type does not matter here.
                foreach (var change in service.SyncFolders(rootFolder.Id, props))
                {
                    var folder = change.Folder;

                    var folderDefaults = GetFolderDefaults(context, folder);

                    var folderData = new Integration.Folder();
                    folderData.FolderId = folderDefaults == null ? Guid.NewGuid() : folderDefaults.FolderId;
                    folderData.Id = folder.Id.UniqueId;
                    folderData.ParentId = folder.ParentFolderId.UniqueId;
                    folderData.DisplayName = folder.DisplayName;
                    folderData.Class = folder.FolderClass;
                    MobileCrm.Data.Integration.SyncType? syncType;
                    // A stored row wins over the default whatever value it holds; the default
                    // applies only to folders without a stored row, and other folders keep
                    // SyncType unset.
                    if (syncTypes.TryGetValue(folderData.Id, out syncType))
                        folderData.SyncType = syncType;
                    else if (folderDefaults != null)
                        folderData.SyncType = folderDefaults.SyncType;
                    folders.Add(folderData);
                }

                // Sets Parent and Children on every entry so callers receive a tree, not a flat
                // list.
                BuildForderHierarchy(folders);

                accountId = context.SourceId;
                accountFolders = folders;
            }
        }

        /// <summary>
        /// Writes only folders whose SyncType has a value, all in one transaction; a null list does
        /// nothing and folders with no SyncType keep their stored values. Each folder is first
        /// updated by source and Exchange id; when no row matched, a full row is inserted with a
        /// NULL sync state, which lets output of GetServerFolders be saved before any Sync has
        /// created rows.
        /// </summary>
        public static void SaveSyncTypes(string sourceId, IList<Integration.Folder> folders)
        {
            IDatabase database = Renvaren.Data.Database.Instance;
            if (folders != null)
            {
                int done = 0;
                using (var tr = database.BeginTransaction())
                {
                    foreach (var folder in folders)
                    {
                        if (folder.SyncType.HasValue)
                        {
                            if (database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_synctype] = ? WHERE [renvaren_sourceid] = ? AND [renvaren_id] = ?", folder.SyncType, sourceId, folder.Id) == 0)
                            {
                                // The row keeps the FolderId chosen earlier, so a well-known
                                // folder such as Inbox is stored under its constant Guid.
                                database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_source], [renvaren_sourceid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, NULL)",
                                    folder.FolderId, Integration.Source.Exchange, sourceId, folder.Id, folder.ParentId, folder.DisplayName, folder.Class, folder.SyncType);

                            }
                            done++;
                        }
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Incremental folder sync. The root is upserted first, then the sync state stored on the
        /// root's row is passed to SyncFolders so only changes since the last run are returned. All
        /// changes and the new state are written in one transaction, with the state written last.
        /// </summary>
        internal static void Sync(ExchangeSyncContext context)
        {
            context.SetTitle("Exchange: Folders");
            var sourceId = context.SourceId;
            var service = context.Service;
            var database = context.Database;
            var props = context.Version >= ExchangeVersion.Exchange2013 ? FolderProperties2013 : FolderProperties;

            var ts = Environment.TickCount;

            // root
            var root = Folder.Bind(service, WellKnownFolderName.MsgFolderRoot, props);
            // The root row must exist before its sync state is read; on the first run it is
            // inserted with NULL state, so the first SyncFolders call is a full one.
            CreateOrUpdate(context, sourceId, root);
            context.CheckAbort();

            // children
            var syncState = (string)database.ExecuteScalar("SELECT [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ? AND [renvaren_id] = ?", sourceId, root.Id.UniqueId);

            ChangeCollection<FolderChange> changes;
            try
            {
                // With a stored state the server returns only changes made since that state was
                // issued.
                changes = service.SyncFolders(root.Id, props, syncState);
            }
            catch (ServiceResponseException ex)
            {
                // Only a rejected sync state is recovered from; any other server error propagates.
                if (ex.ErrorCode != ServiceError.ErrorInvalidSyncStateData)
                    throw;

                context.CheckAbort();
                // Clearing the local state also makes the later comparison see a new state, so the
                // state from this full resync gets saved.
                syncState = null;
                changes = service.SyncFolders(root.Id, props);
            }

            context.SyncFoldersChanges = changes.Count;
            // Example: zero changes and the same state as stored means there is nothing to write,
            // so no transaction is opened.
            if (changes.Count == 0 && syncState == changes.SyncState)
                return;

            context.CheckAbort();
            using (var tr = database.BeginTransaction())
            {
                foreach (var change in changes)
                {
                    // Create and Update share CreateOrUpdate because it upserts on its own; Delete
                    // gets only the FolderId since the folder no longer exists. Any other change
                    // type throws inside the transaction, before the commit.
                    switch (change.ChangeType)
                    {
                        case ChangeType.Create:
                        case ChangeType.Update:
                            CreateOrUpdate(context, sourceId, change.Folder);
                            break;
                        case ChangeType.Delete:
                            Delete(context, change.FolderId);
                            break;
                        default:
                            throw new Exception(string.Format("Invalid exchange folder change type '{0}'.", change.ChangeType));
                    }
                }

                context.CheckAbort();
                // Written only when the server handed back a different state.
                if (syncState != changes.SyncState)
                    database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_id] = ?", changes.SyncState, root.Id.UniqueId);

                tr.Commit();
            }
        }

        /// <summary>
        /// Reduces the stored tree to what email sync needs. First it removes leaves that neither
        /// are email folders nor sit below one; removing a leaf can turn its parent into a leaf, so
        /// the scan restarts after each removal. Example: Root &gt; Calendar &gt; Holidays with no
        /// email classes loses Holidays in one pass and Calendar in the next. Optionally it then
        /// clears state and email items of folders not syncing items, and finally drops leaves that
        /// do not sync items.
        /// </summary>
        public static IList<Integration.Folder> LoadEmailSyncFolders(IDatabase database, string exchangeSourceId = null, bool cleanUnusedFolders = false)
        {
            var folders = LoadFolders(database, exchangeSourceId);
            for (; ; )
            {
                Integration.Folder f = null;
                foreach (var x in folders)
                {
                    // Children reflects earlier removals, because each removed folder is also
                    // taken out of its parent's Children.
                    if (x.Children.Count == 0) // leaf
                    {
                        var isEmail = x.Class == FolderClass.Email;
                        var p = x.Parent;
                        // Walks every ancestor up to the root; an email-class ancestor keeps a
                        // non-email leaf.
                        while (!isEmail && p != null)
                        {
                            isEmail = (p.Class == FolderClass.Email);
                            p = p.Parent;
                        }
                        if (!isEmail) // no parent is email folder
                        {
                            f = x;
                            break;
                        }
                    }
                }

                if (f == null)
                    break;

                if (f.Parent != null)
                    f.Parent.Children.Remove(f);
                folders.Remove(f);
            }

            if (cleanUnusedFolders)
            {
                MetaEntity metaEmail = Metadata.Entities[Integration.EmailModel.Schema.EntityName];
                using (var tr = database.BeginTransaction())
                {
                    foreach (var f in folders)
                    {
                        // The root, which has no Parent, is never cleaned; other folders whose
                        // inherited sync type lacks Items lose their stored sync state and their
                        // linked email rows.
                        if (f.Parent != null && !f.InheritedSyncType.HasFlag(Integration.SyncType.Items))
                        {
                            database.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", null, f.FolderId);
                            DeleteItems(database, metaEmail, f);
                        }
                    }
                    tr.Commit();
                }
            }

            for (; ; )
            {
                // Same repeated leaf pruning as above, now by sync type: afterwards every
                // remaining folder syncs items or has a descendant that does.
                var f = folders.FirstOrDefault(x => !x.InheritedSyncType.HasFlag(Integration.SyncType.Items) && (x.Children == null || x.Children.Count == 0));
                if (f == null)
                    break;
                folders.Remove(f);

                // The removed folder is taken out of every Children list, not only its parent's.
                foreach (var p in folders)
                {
                    if (p.Children != null)
                        p.Children.Remove(f);
                }
            }

            return folders;
        }

        /// <summary>
        /// Without a source id the configured Exchange account supplies one, and with no account
        /// the result is empty. The filter is applied twice: to each Children list while the tree
        /// is built and to the returned list, yet Parent is set before filtering, so a kept folder
        /// may point to a parent that was filtered out.
        /// </summary>
        internal static IList<Integration.Folder> LoadFolders(IDatabase database, string exchangeSourceId = null, Func<Integration.Folder, bool> folderFilter = null)
        {
            if (exchangeSourceId == null)
            {
                var account = ServerAccount.Load<ExchangeAccount>(Configuration.Instance);
                if (account == null)
                    return new List<Integration.Folder>();
                exchangeSourceId = account.GetAccountId();
            }

            var folders = new List<Integration.Folder>();
            var sql = "SELECT [renvaren_folderid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ?";
            using (var reader = database.ExecuteReader(sql, exchangeSourceId))
            {
                while (reader.Read())
                {
                    folders.Add(new Integration.Folder()
                        {
                            FolderId = reader.GetGuid(0),
                            Id = reader.GetSafeString(1),
                            ParentId = reader.GetSafeString(2),
                            DisplayName = reader.GetSafeString(3),
                            Class = reader.GetSafeString(4),
                            SyncType = (Integration.SyncType?)reader.GetSafeInt32(5),
                            SyncState = reader.GetSafeString(6)
                        });
                }
            }

            BuildForderHierarchy(folders, folderFilter);
            if (folderFilter != null)
                folders = folders.Where(i => folderFilter(i)).ToList();

            return folders;
        }

        /// <summary>
        /// For each folder, scans the whole list for entries whose ParentId equals its Id, which is
        /// quadratic in the folder count. Every folder ends with a non-null Children list, possibly
        /// empty; a folder whose parent is not in the list, such as the root, keeps Parent unset.
        /// </summary>
        static void BuildForderHierarchy(List<Integration.Folder> folders, Func<Integration.Folder, bool> folderFilter = null)
        {
            foreach (var folder in folders)
            {
                var children = folders.Where(i => i.ParentId == folder.Id).ToList();
                foreach (var c in children)
                    c.Parent = folder;

                if (folderFilter != null)
                    children = children.Where(i => folderFilter(i)).ToList();

                folder.Children = children;
            }
        }

        /// <summary>
        /// Matches the row by Exchange id and updates only parent and display name; class, sync
        /// type, sync state and FolderId are left alone. When nothing matched, a row is inserted:
        /// well-known folders get their constant Guid and default sync type stored as an int, other
        /// folders a random Guid and NULL sync type.
        /// </summary>
        static void CreateOrUpdate(ExchangeSyncContext context, string sourceId, Folder folder)
        {
            var database = context.Database;

            if (database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_parentid] = ?, [renvaren_displayname] = ? WHERE [renvaren_id] = ?", folder.ParentFolderId.UniqueId, folder.DisplayName, folder.Id.UniqueId) == 0)
            {
                var folderDefaults = GetFolderDefaults(context, folder);
                var folderId = folderDefaults == null ? Guid.NewGuid() : folderDefaults.FolderId;
                object syncType = folderDefaults == null ? null : (object)(int)folderDefaults.SyncType;
                database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_source], [renvaren_sourceid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, NULL)",
                    folderId, Integration.Source.Exchange, sourceId, folder.Id.UniqueId, folder.ParentFolderId.UniqueId, folder.DisplayName, folder.FolderClass, syncType);
            }
        }

        /// <summary>
        /// Loads the stored tree to find the folder and every descendant; an id with no stored row
        /// deletes nothing. All collected FolderIds share one IN list.
        /// </summary>
        static void Delete(ExchangeSyncContext context, FolderId id)
        {
            var database = context.Database;

            var folder = LoadFolders(database, context.SourceId).FirstOrDefault(f => f.Id == id.UniqueId);
            if (folder != null)
            {
                var ids = new List<object>();
                ids.Add(folder.FolderId);
                AddChildrenIds(ids, folder);

                var sb = new StringBuilder("?");
                if (ids.Count > 1)
                    sb.Insert(1, ",?", ids.Count - 1); // all ?, last already added

                var parameters = sb.ToString();
                var pars = ids.ToArray();

                // Items are deleted through renvaren_folderitem before those links and the folder
                // rows are removed below, because the subqueries read those links.
                if (Exchange.IsCalendarEnabled)
                    DeleteFolterItems(database, "appointment", parameters, pars);

                // Item tables are touched only for modules that are enabled; link and folder rows
                // are deleted below whatever the settings.
                if (Exchange.IsContactEnabled)
                    DeleteFolterItems(database, "renvaren_contact", parameters, pars);

                if (Exchange.IsEmailEnabled)
                    database.ExecuteSingleNonQuery(MobileCrm.Data.Integration.EmailModel.Query.GetSqlDeleteAllEmailsFromFolders(parameters), pars);

                if (Exchange.IsTaskEnabled)
                    DeleteFolterItems(database, "task", parameters, pars);

                database.ExecuteSingleNonQuery(string.Format("DELETE FROM [renvaren_folderitem] WHERE [renvaren_folderid] IN ({0})", parameters), pars);
                database.ExecuteSingleNonQuery(string.Format("DELETE FROM [renvaren_folder] WHERE [renvaren_folderid] IN ({0})", parameters), pars);
            }
        }

        /// <summary>
        /// Depth-first, adding each child before its own descendants, so the list covers the whole
        /// subtree.
        /// </summary>
        static void AddChildrenIds(List<object> ids, Integration.Folder folder)
        {
            if (folder.Children != null)
                foreach (var c in folder.Children)
                {
                    ids.Add(c.FolderId);
                    AddChildrenIds(ids, c);
                }
        }

        /// <summary>
        /// Deletes rows of the named entity whose primary key is linked to any of the given
        /// folders; an entity missing from metadata is skipped.
        /// </summary>
        static void DeleteFolterItems(IDatabase database, string entityName, string parameters, object[] values)
        {
            var m = Metadata.Entities[entityName];
            if (m != null)
            {
                var sql = string.Format("DELETE FROM [{0}] WHERE [{1}] IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderid] IN ({2}))", m.Name, m.PrimaryKeyName, parameters);
                database.ExecuteSingleNonQuery(sql, values);
            }
        }

        /// <summary>
        /// Deletes the entity rows linked to one folder; the renvaren_folderitem links themselves
        /// stay, and the changelog step below relies on them.
        /// </summary>
        internal static void DeleteItems(IDatabase database, MetaEntity meta, Integration.Folder folder)
        {
            var sql = string.Format("DELETE FROM [{0}] WHERE [{1}] IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderitem].[renvaren_folderid] = ?)",
                    meta.Name, meta.PrimaryKeyName);
            int total = database.ExecuteNonQuery(sql, folder.FolderId);

            if (total > 0)
            {
                int changes = 0;
                // Change-log entries for the deleted items are removed only when something was
                // deleted and the table has rows.
                if (!database.IsTableEmpty("rs_changelog"))
                    changes = database.ExecuteNonQuery("DELETE FROM rs_changelog WHERE id IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderitem].[renvaren_folderid] = ?)", folder.FolderId);

                string s = meta.Name + "." + folder.DisplayName + ": " + total.ToString() + " deleted";
                if (changes > 0)
                    s += " (" + changes.ToString() + " changed)";
            }
        }

        /// <summary>
        /// Returns defaults only for well-known folders listed in WellKnownFolderDefaults and null
        /// for every other folder. On Exchange 2013 or later the name comes from the folder itself,
        /// which requires it to have been fetched with FolderProperties2013.
        /// </summary>
        static FolderDefaults GetFolderDefaults(ExchangeSyncContext context, Folder folder)
        {
            WellKnownFolderName? well;

            if (context.Version >= ExchangeVersion.Exchange2013)
            {
                well = folder.WellKnownFolderName;
            }
            else
            {
                // Before Exchange 2013 the server cannot report a folder's well-known name, so
                // each well-known folder is bound once and its id remembered. The map is static
                // and is rebuilt from the current account's service whenever a different account
                // is synced.
                if (FolderIdToWellKnownNameMap == null || FolderIdToWellKnownNameMapSourceId != context.SourceId)
                {
                    var dict = new Dictionary<string, WellKnownFolderName?>();
                    var service = context.Service;

                    foreach (var wkfn in WellKnownFolderDefaults.Keys)
                    {
                        try
                        {
                            // A bind that fails is swallowed, so a well-known folder the mailbox
                            // cannot bind is left out of the map; if two names resolve to one id,
                            // the second Add throws inside the try and only one name is kept.
                            var folderId = Folder.Bind(service, wkfn);
                            if (folderId != null)
                                dict.Add(folderId.Id.UniqueId, wkfn);
                        }
                        catch
                        {
                        }
                    }

                    FolderIdToWellKnownNameMap = dict;
                    FolderIdToWellKnownNameMapSourceId = context.SourceId;
                }

                FolderIdToWellKnownNameMap.TryGetValue(folder.Id.UniqueId, out well);
            }

            FolderDefaults folderDefs = null;
            if (well.HasValue)
                WellKnownFolderDefaults.TryGetValue(well.Value, out folderDefs);
            return folderDefs;
        }
    }
}
