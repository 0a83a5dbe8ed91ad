/*
 * Mirrors the signed-in user's mail, contact and calendar folders from Microsoft Graph into the
 * local renvaren_folder table, and lets the user choose which folders sync. An instance serves the
 * folder picker. GetServerFolders builds each folder class's tree once from Graph and merges in
 * saved FolderIds and sync types through a lazily loaded cache. SaveSyncTypes then writes the
 * flattened trees back. The static Sync pass works without an instance: it reads stored folders
 * with LoadFolders, seeds defaults on the first run or refreshes and discovers folders later, then
 * applies inserts, updates and deletes in one transaction. Folder ids are held in memory with '/'
 * and '+' turned into '-' and '_', and RevertFolderId maps them back to match rows stored in the
 * other form.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using MobileCrm.Data.Integration;
using Folder = MobileCrm.Data.Integration.Folder;
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MobileCrm.Data.Exchange
{
    /// <summary>
    /// Instance state is a lazily built Graph client plus three per-class folder caches. They live
    /// until Dispose, so a second GetServerFolders call for the same class returns the same list
    /// without contacting Graph.
    /// </summary>
    internal class GraphFolderService : Disposable, IFolderService
    {
        ExchangeAccount account;
        /// <summary>
        /// Filled on the first TryGetSyncType call and later passed to Exchange.SaveSyncTypes, so
        /// SaveSyncTypes depends on a folder list having been built first.
        /// </summary>
        private string exchangeAccountId;
        IDatabase db;
        IIdentityProvider identityProvider;
        private GraphServiceClient graphApiClient;

        /// <summary>
        /// Maps a stored folder id string to its saved FolderId and sync type. It is null until the
        /// first TryGetSyncType call, then loaded once for the instance's lifetime.
        /// </summary>
        private Dictionary<string, (Guid, SyncType?)> _syncTypesCache;
        /// <summary>
        /// These per-class trees are returned by reference from GetServerFolders, so SyncType edits
        /// that callers make on them are what SaveSyncTypes persists.
        /// </summary>
        private List<Folder> _mailFolders;
        private List<Folder> _contactsFolders;
        private List<Folder> _calendarFolders;

        /// <summary>
        /// Only stores its arguments; no Graph request or database read happens until a folder list
        /// is asked for.
        /// </summary>
        public GraphFolderService(ExchangeAccount account, IDatabase db, IIdentityProvider identityProvider)
        {
            this.account = account;
            this.db = db;
            this.identityProvider = identityProvider;
        }

        /// <summary>
        /// Creates the client on first use and reuses it afterwards. Dispose releases it and sets
        /// the field back to null, so a later call would build a new one.
        /// </summary>
        private GraphServiceClient GetGraphClient()
        {
            if (graphApiClient == null)
            {
                GraphService graphService = new GraphService();
                graphApiClient = graphService.GetGraphClient(identityProvider, account);
            }
            return graphApiClient;
        }

        /// <summary>
        /// Chooses the loader by the Exchange item class of the folder.
        /// </summary>
        public async Task<IList<Folder>> GetServerFolders(string folderClass)
        {
            GraphServiceClient client = GetGraphClient();
            switch (folderClass)
            {
                case "IPF.Note":
                    return await GetEmailFolders(client);
                case "IPF.Contact":
                    return await GetContactFolders(client);
                case "IPF.Appointment":
                    return await GetCalendarFolders(client);
            }
            // Any other class, null included, yields a fresh empty list that is not cached.
            return new List<Folder>();
        }

        /// <summary>
        /// Looks up saved settings for a Graph folder. The cache is loaded from the database once,
        /// then the id is tried as given and again after RevertFolderId, so a row stored with '/'
        /// and '+' still matches an id using '-' and '_'. Example: for id "a-b", the keys "a-b" and
        /// then "a/b" are tried. On a miss both outputs are null and false is returned.
        /// </summary>
        private bool TryGetSyncType(
          string id,
          out Guid? folderId,
          out SyncType? syncType)
        {
            if (this._syncTypesCache == null)
            {
                // The account id is computed once and kept, because SaveSyncTypes reads this field
                // later.
                var accountId = this.exchangeAccountId ?? (this.exchangeAccountId = this.account.GetAccountId());
                this._syncTypesCache = Exchange.FetchSyncTypes(this.db, accountId);
            }
            if (this._syncTypesCache.TryGetValue(id, out var cachedEntry) || this._syncTypesCache.TryGetValue(RevertFolderId(id), out cachedEntry))
            {
                folderId = new Guid?(cachedEntry.Item1);
                syncType = cachedEntry.Item2;
                return true;
            }
            folderId = new Guid?();
            syncType = new SyncType?();
            return false;
        }

        /// <summary>
        /// Builds the mail tree once. It pages through all top-level folders, hidden ones included,
        /// and adds each with its subtree through AddEmailFolder. It then makes sure the well-known
        /// folders carry their fixed FolderIds, and on an account with no saved sync types it
        /// preselects inbox and sent items.
        /// </summary>
        private async Task<IList<Folder>> GetEmailFolders(GraphServiceClient client)
        {
            GraphFolderService graphFolderService = this;
            if (_mailFolders == null)
            {
                // The list is assigned before the first await, so the catch block below must reset
                // it; otherwise a failed load would leave a partial list that later calls return
                // as if complete.
                _mailFolders = new List<Folder>();
                try
                {
                var allFolders = new List<MailFolder>();
                var response = await client.Me.MailFolders.GetAsync(cfg =>
                {
                    cfg.QueryParameters.IncludeHiddenFolders = "true";
                });

                while (response != null)
                {
                    if (response.Value != null)
                        allFolders.AddRange(response.Value);

                    // Pages are followed until OdataNextLink is null or empty; each page's Value,
                    // when present, is appended to allFolders.
                    if (string.IsNullOrEmpty(response.OdataNextLink))
                        response = null;
                    else
                        response = await client.Me.MailFolders
                            .WithUrl(response.OdataNextLink)
                            .GetAsync(); // No need for the request configuration lambda
                }

                // Well-known Graph folder names paired with the fixed FolderIds used for them
                // elsewhere in the program.
                List<(string wellKnownName, Guid id)> wellKnownFolders = new List<(string, Guid)>()
                {
                    ("sentitems", FolderWellKnownIds.SentItemsId),
                    ("deleteditems", FolderWellKnownIds.DeletedItemsId),
                    ("outbox", FolderWellKnownIds.OutboxId)
                };

                if (allFolders != null)
                {
                    foreach (MailFolder mailFolder in allFolders)
                        await AddEmailFolder(mailFolder, this._mailFolders);
                }
                else
                {
                    wellKnownFolders.Insert(0, ("inbox", FolderWellKnownIds.InboxId));
                }
                foreach (var wkFolderRec in wellKnownFolders)
                {
                    var wkFolder = await client.Me.MailFolders[wkFolderRec.wellKnownName].GetAsync();
                    if (wkFolder != null)
                    {
                        // The search covers only the top-level entries, not Children. A well-known
                        // folder that is not found there is added with its fixed id. If it is
                        // present but has no saved settings, its FolderId is overwritten with the
                        // fixed id. A saved FolderId therefore always wins.
                        Folder folder = this._mailFolders.FirstOrDefault<Folder>(f => f.Id == wkFolder.Id);
                        if (folder == null)
                            await graphFolderService.AddEmailFolder(wkFolder, this._mailFolders, new Guid?(wkFolderRec.id));
                        else if (!graphFolderService.TryGetSyncType(wkFolder.Id, out _, out _))
                            folder.FolderId = wkFolderRec.id;

                    }
                }

                // No saved sync types means the account has never been configured, so inbox and
                // sent items default to SyncType.All; this lookup is again top-level only.
                if (_syncTypesCache == null || _syncTypesCache.Count == 0)
                {
                    foreach (string folderName in new string[] { "inbox", "sentitems" })
                    {
                        var wkFolder = await client.Me.MailFolders[folderName].GetAsync();
                        if (wkFolder != null)
                        {
                            Folder folder = _mailFolders.FirstOrDefault<Folder>(f => f.Id == wkFolder.Id);
                            if (folder != null)
                                folder.SyncType = SyncType.All;
                        }
                    }
                }
                }
                catch
                {
                    // Clearing the cache lets the next call start over; the exception is rethrown
                    // unchanged.
                    _mailFolders = null;
                    throw;
                }
            }
            return _mailFolders;
        }

        /// <summary>
        /// Lists the folders beside the default contacts folder by asking its parent for its
        /// children, so the default folder and its siblings form the roots. AddContactFolder
        /// expands each root, and the default folder is preselected when it has no saved sync type.
        /// </summary>
        private async Task<IList<Folder>> GetContactFolders(GraphServiceClient client)
        {
            if (_contactsFolders == null)
            {
                _contactsFolders = new List<Folder>();
                // The default folder is fetched first because two of its values are needed: its
                // ParentFolderId is the listing root, and its Id is used for preselection.
                ContactFolder defaultContacts = await client.Me.ContactFolders["contacts"]
                    .GetAsync();

                var allFolders = new List<ContactFolder>();
                // The first page is requested under the parent id; later pages follow
                // OdataNextLink from the same request builder.
                var response = (await client.Me.ContactFolders[defaultContacts.ParentFolderId].ChildFolders.GetAsync())!;
                while (response != null)
                {
                    if (response.Value != null)
                        allFolders.AddRange(response.Value);

                    if (string.IsNullOrEmpty(response.OdataNextLink))
                        response = null;
                    else
                        response = await client.Me.ContactFolders[defaultContacts.ParentFolderId].ChildFolders
                            .WithUrl(response.OdataNextLink)
                            .GetAsync(); // No need for the request configuration lambda

                }

                if (allFolders != null)
                {
                    foreach (ContactFolder folder in allFolders)
                        await AddContactFolder(folder, this._contactsFolders, defaultContacts);
                }
            }

            return _contactsFolders;
        }

        /// <summary>
        /// Calendars are flat, so each page entry becomes one folder without children. A saved
        /// FolderId and sync type are reused. Otherwise a new Guid is made, and only the calendar
        /// flagged IsDefaultCalendar gets SyncType.All while the others keep null.
        /// </summary>
        private async Task<IList<Folder>> GetCalendarFolders(GraphServiceClient client)
        {
            if (_calendarFolders == null)
            {
                _calendarFolders = new List<Folder>();

                var allCalendars = new List<Calendar>();

                var response = await client.Me.Calendars.GetAsync();

                while (response != null)
                {
                    if (response.Value != null)
                        allCalendars.AddRange(response.Value);

                    if (string.IsNullOrEmpty(response.OdataNextLink))
                        response = null;
                    else
                        response = await client.Me.Calendars
                            .WithUrl(response.OdataNextLink)
                            .GetAsync();
                }

                if (allCalendars != null)
                {
                    foreach (Calendar calendar in allCalendars)
                    {
                        // The return value is ignored because on a miss both outputs are null and
                        // the fallbacks below apply.
                        TryGetSyncType(calendar.Id, out Guid? id, out SyncType? syncType);

                        _calendarFolders.Add(calendar.ToFolder(id ?? Guid.NewGuid(),
                            syncType ?? (calendar.IsDefaultCalendar.GetValueOrDefault() ? SyncType.All : (SyncType?)null)));
                    }
                }
            }

            return _calendarFolders;
        }

        /// <summary>
        /// Reconciles stored folders with the server. With no stored folders it seeds a first
        /// selection; otherwise it checks each folder whose sync type is set and not None. All
        /// database writes are collected in the three lists below and applied together at the end,
        /// so nothing is written until every Graph call has finished.
        /// </summary>
        internal static async Task Sync(GraphApiSyncContext context)
        {
            context.SetTitle("Exchange: Folders");
            string sourceId = context.SourceId;
            context.CheckAbort();
            List<Folder> dbFolders = GraphFolderService.LoadFolders(context.Database, sourceId);
            context.CheckAbort();
            List<Folder> newFolders = new List<Folder>();
            List<Folder> updatedfolders = new List<Folder>();
            List<Folder> deletedFolders = new List<Folder>();
            // First run. Inbox and sent items get their fixed FolderIds, and every subfolder is
            // added with SyncType.All. dbFolders is empty here, so the recursion keeps every
            // folder it finds.
            if (dbFolders.Count == 0)
            {
                if (Exchange.IsEmailEnabled)
                {
                    // A 404 from any request in this block skips the rest of that item class, and
                    // the other classes still seed.
                    try
                    {
                        MailFolder wkFolder = await context.Client.Me.MailFolders["inbox"].GetAsync();
                        newFolders.Add(wkFolder.ToFolder(FolderWellKnownIds.InboxId, new SyncType?(SyncType.All)));
                        newFolders.AddRange(await GraphFolderService.RecurseNewEmailSubfolders(context.Client, wkFolder.Id, dbFolders));
                        context.CheckAbort();
                        wkFolder = await context.Client.Me.MailFolders["sentitems"].GetAsync();
                        newFolders.Add(wkFolder.ToFolder(FolderWellKnownIds.SentItemsId, new SyncType?(SyncType.All)));
                        newFolders.AddRange(await GraphFolderService.RecurseNewEmailSubfolders(context.Client, wkFolder.Id, dbFolders));
                        context.CheckAbort();
                    }
                    catch (Microsoft.Kiota.Abstractions.ApiException ex) when (ex.ResponseStatusCode == 404) { }
                }
                if (Exchange.IsContactEnabled)
                {
                    try
                    {
                        ContactFolder wkFolder = await context.Client.Me.ContactFolders["contacts"].GetAsync();
                        // Only the default contacts folder and its descendants are seeded, not its
                        // siblings.
                        newFolders.Add(wkFolder.ToFolder(FolderWellKnownIds.ContactsId, new List<Folder>(), new SyncType?(SyncType.All)));
                        newFolders.AddRange(await GraphFolderService.RecurseNewContactSubfolders(context.Client, wkFolder.Id, dbFolders));
                        context.CheckAbort();
                    }
                    catch (Microsoft.Kiota.Abstractions.ApiException ex) when (ex.ResponseStatusCode == 404) { }
                }
                if (Exchange.IsCalendarEnabled)
                {
                    try
                    {
                        // All calendar pages are read, but only calendars flagged
                        // IsDefaultCalendar are added, each with a new Guid and SyncType.All.
                        CalendarCollectionResponse allCalendarsResp = await context.Client.Me.Calendars.GetAsync();

                        while (allCalendarsResp != null)
                        {
                            if (allCalendarsResp.Value != null)
                            {
                                newFolders.AddRange(
                                    allCalendarsResp.Value.Where(c => c.IsDefaultCalendar.GetValueOrDefault())
                                        .Select(c => c.ToFolder(Guid.NewGuid(), SyncType.All))
                                );
                            }

                            if (string.IsNullOrEmpty(allCalendarsResp.OdataNextLink))
                                allCalendarsResp = null;
                            else
                                allCalendarsResp = await context.Client.Me.Calendars
                                    .WithUrl(allCalendarsResp.OdataNextLink)
                                    .GetAsync();
                        }
                        context.CheckAbort();
                    }
                    catch (Microsoft.Kiota.Abstractions.ApiException ex) when (ex.ResponseStatusCode == 404) { }
                }
                dbFolders.AddRange(newFolders);
            }
            else
            {
                // LoadFolders returns a flat list that includes children, so each stored folder is
                // checked exactly once. Folders whose sync type is null or None are not requested
                // from Graph at all.
                foreach (Folder folder in dbFolders)
                {
                    SyncType? syncType = folder.SyncType;
                    if (syncType.HasValue && syncType.GetValueOrDefault() != SyncType.None) {
                        context.CheckAbort();

                        try
                        {
                            switch (folder.Class)
                            {
                                case "IPF.Note":

                                    // folder.Id is in the '-' and '_' form produced by LoadFolders
                                    // and is sent to Graph in that form.
                                    MailFolder emailFolder = await context.Client.Me.MailFolders[folder.Id].GetAsync();
                                    if (emailFolder == null) 
                                        deletedFolders.Add(folder);
                                    else
                                    {
                                        // Only the name and parent are compared; a change to
                                        // either queues one UPDATE.
                                        if (emailFolder.DisplayName != folder.DisplayName || emailFolder.ParentFolderId != folder.ParentId)
                                        {
                                            folder.DisplayName = emailFolder.DisplayName;
                                            folder.ParentId = emailFolder.ParentFolderId;
                                            updatedfolders.Add(folder);
                                        }
                                        // For All or Children, new descendants are discovered.
                                        // dbFolders filters out known ids, and the Where drops ids
                                        // already queued by an earlier folder. This matters
                                        // because a parent and its stored child both walk the same
                                        // subtree.
                                        if (folder.SyncType == SyncType.All || folder.SyncType == SyncType.Children)
                                        {
                                            newFolders.AddRange(
                                                (await GraphFolderService.RecurseNewEmailSubfolders(
                                                    context.Client, folder.Id, dbFolders))
                                                    .Where(f => !newFolders.Any(n => n.Id == f.Id)).ToList()
                                            );
                                        }

                                    }

                                    break;

                                case "IPF.Contact":

                                    ContactFolder contactFolder = await context.Client.Me.ContactFolders[folder.Id]
                                        .GetAsync();

                                    if (contactFolder == null)
                                        deletedFolders.Add(folder);
                                    else
                                    {
                                        if (contactFolder.DisplayName != folder.DisplayName ||
                                            contactFolder.ParentFolderId != folder.ParentId)
                                        {
                                            folder.DisplayName = contactFolder.DisplayName;
                                            folder.ParentId = contactFolder.ParentFolderId;
                                            updatedfolders.Add(folder);
                                        }

                                        if (folder.SyncType == SyncType.All || folder.SyncType == SyncType.Children)
                                        {
                                            newFolders.AddRange(
                                                (await GraphFolderService.RecurseNewContactSubfolders(context.Client,
                                                    folder.Id, dbFolders))
                                                    .Where(f => !newFolders.Any(n => n.Id == f.Id)).ToList());
                                        }
                                    }

                                    break;

                                case "IPF.Appointment":

                                    // Calendars have no parent here, so only the name is compared
                                    // and no subfolders are searched.
                                    Calendar calendar = await context.Client.Me.Calendars[folder.Id].GetAsync();

                                    if (calendar == null)
                                        deletedFolders.Add(folder);
                                    else
                                    {
                                        if (calendar.Name != folder.DisplayName)
                                        {
                                            folder.DisplayName = calendar.Name;
                                            updatedfolders.Add(folder);
                                        }
                                        break;
                                    }
                                    break;

                            }
                        }
                        catch (Microsoft.Kiota.Abstractions.ApiException ex) when (ex.ResponseStatusCode == 404)
                        {
                            // Graph reports a missing folder with a 404 ApiException; the null
                            // checks above handle an empty response. Either way the folder and its
                            // stored descendants are removed in the transaction.
                            deletedFolders.Add(folder);
                        }
                    }
                }
            }
            context.CheckAbort();
            // Inserts, updates and deletes run in one transaction and commit together; if any
            // statement throws, Commit is not reached.
            using (ITransaction transaction = context.Database.BeginTransaction())
            {
                foreach (Folder folder in newFolders)
                    Exchange.InsertNewFolder(context.Database, sourceId, folder);
                foreach (Folder updatedFolder in updatedfolders)
                {
                    // Rows may hold the id in either form. The first UPDATE matches the '-' and
                    // '_' form. If it touches no row, the second UPDATE matches the reverted form
                    // and also rewrites renvaren_id to the new form. Example: Id "x-y" first tries
                    // renvaren_id = "x-y", then finds "x/y" and sets it to "x-y".
                    if (context.Database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_parentid] = ?, [renvaren_displayname] = ? WHERE [renvaren_id] = ?", updatedFolder.ParentId, updatedFolder.DisplayName, updatedFolder.Id) == 0)
                        context.Database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_parentid] = ?, [renvaren_displayname] = ?, [renvaren_id] = ? WHERE [renvaren_id] = ?", updatedFolder.ParentId, updatedFolder.DisplayName, updatedFolder.Id, RevertFolderId(updatedFolder.Id));
                }
                // Delete also clears the items and the descendant folders of each deleted folder.
                foreach (Folder deletedFolder in deletedFolders)
                    GraphFolderService.Delete(context.Database, deletedFolder);
                transaction.Commit();
            }
        }

        /// <summary>
        /// FolderId priority is the saved value, then preDefinedId, then a new Guid. Example: a
        /// sent items folder with no saved row gets SentItemsId, while one with a saved row keeps
        /// its saved Guid. The folder is appended to the given list before its children are
        /// fetched.
        /// </summary>
        private async Task AddEmailFolder(MailFolder folder, List<Folder> folders, Guid? preDefinedId = null)
        {
            TryGetSyncType(folder.Id, out var folderId, out var syncType);

            MailFolder thisFolder = folder;
            Guid? savedFolderId = folderId;
            Guid folderGuid = savedFolderId.HasValue ? savedFolderId.GetValueOrDefault() : preDefinedId ?? Guid.NewGuid();
            SyncType? type = syncType;
            var folderInfo = thisFolder.ToFolder(folderGuid, type);

            folders.Add(folderInfo);

            // Children are requested only when Graph reports ChildFolderCount above zero, which
            // saves one request per leaf folder.
            if ((folder.ChildFolderCount ?? 0) > 0)
            {
                var subFolders = new List<Folder>();
                MailFolderCollectionResponse? subFoldersResp = await this.GetGraphClient().Me.MailFolders[folder.Id].ChildFolders.GetAsync();

                while (subFoldersResp != null)
                {
                    if (subFoldersResp.Value != null)
                        foreach (MailFolder subFolder in subFoldersResp.Value)
                            await this.AddEmailFolder(subFolder, subFolders);

                    if (string.IsNullOrEmpty(subFoldersResp.OdataNextLink))
                        subFoldersResp = null;
                    else
                        subFoldersResp = await this.GetGraphClient().Me.MailFolders[folder.Id].ChildFolders
                            .WithUrl(subFoldersResp.OdataNextLink)
                            .GetAsync();
                }


                // Children are collected in their own list and attached only when at least one was
                // found; otherwise this method leaves Children as ToFolder set it.
                if (subFolders.Count > 0)
                    folderInfo.Children = subFolders;
            }
        }

        /// <summary>
        /// Builds a contact folder and its subtree. A folder without a saved sync type gets
        /// SyncType.All only when it is the default contacts folder, whose reference is passed down
        /// unchanged through the recursion.
        /// </summary>
        private async Task AddContactFolder(ContactFolder folder, List<Folder> folders, ContactFolder defaultContacts)
        {
            var subFolders = new List<Folder>();
            TryGetSyncType(folder.Id, out Guid? folderId, out SyncType? syncType);

            // subFolders is handed to ToFolder here and filled afterwards by the recursive calls
            // below.
            folders.Add(folder.ToFolder(folderId ?? Guid.NewGuid(), subFolders, syncType 
                ??  (folder.Id == defaultContacts.Id ? SyncType.All : (SyncType?)null)));

            // Children are requested for every contact folder, one call per folder and per page.
            ContactFolderCollectionResponse? subFoldersResp = await this.GetGraphClient().Me.ContactFolders[folder.Id].ChildFolders.GetAsync();

            while (subFoldersResp != null)
            {
                if (subFoldersResp.Value != null)
                    foreach (ContactFolder subFolder in subFoldersResp.Value)
                        await this.AddContactFolder(subFolder, subFolders, defaultContacts);

                if (string.IsNullOrEmpty(subFoldersResp.OdataNextLink))
                    subFoldersResp = null;
                else
                    subFoldersResp = await this.GetGraphClient().Me.ContactFolders[folder.Id].ChildFolders
                        .WithUrl(subFoldersResp.OdataNextLink)
                        .GetAsync();
            }
        }

        /// <summary>
        /// Flattens every cached tree into one list, parents before their children, and passes it
        /// to Exchange.SaveSyncTypes. When no list was built, or all are empty, nothing is written.
        /// It uses exchangeAccountId, which TryGetSyncType fills as each folder is added, so it
        /// needs a prior GetServerFolders call that returned folders.
        /// </summary>
        public void SaveSyncTypes()
        {
            var flattenedFolders = new List<Folder>();

            if (_mailFolders != null)
            {
                foreach (var folder in _mailFolders)
                {
                    FlattenFolder(folder, flattenedFolders);
                }
            }

            if (_contactsFolders != null)
            {
                foreach (var folder in _contactsFolders)
                {
                    FlattenFolder(folder, flattenedFolders);
                }
            }

            if (_calendarFolders != null)
            {
                foreach (var folder in _calendarFolders)
                {
                    FlattenFolder(folder, flattenedFolders);
                }
            }

            if (flattenedFolders.Count > 0)
                Exchange.SaveSyncTypes(db, exchangeAccountId, flattenedFolders);
        }

        /// <summary>
        /// Depth-first and pre-order, so a parent always precedes its descendants. Example: A with
        /// children B (which has child C) and D yields A, B, C, D.
        /// </summary>
        private static void FlattenFolder(Folder folder, List<Folder> allFolders)
        {
            allFolders.Add(folder);
            if (folder.Children is { Count: > 0 })
                foreach (var child in folder.Children)
                    FlattenFolder(child, allFolders);
        }

        /// <summary>
        /// Releases the client and drops the three folder caches; the sync type cache and the
        /// account id are kept.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (graphApiClient != null)
            {
                graphApiClient.Dispose();
                graphApiClient = null;
            }
            _mailFolders = null;
            _calendarFolders = null;
            _contactsFolders = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Walks the whole subtree under id, with one ChildFolders request per folder and per page.
        /// A folder already in dbFolders is skipped but still descended into, so new folders under
        /// known ones are found. Each new folder gets a new Guid and SyncType.All.
        /// </summary>
        private static async Task<IEnumerable<Folder>> RecurseNewEmailSubfolders(
            GraphServiceClient client,
            string id,
            List<Folder> dbFolders
        )
        {

            // Results are chained with Append and Concat over values that have already been
            // awaited, so enumerating the result makes no further Graph calls.
            IEnumerable<Folder> result = Enumerable.Empty<Folder>();
            var subFoldersResp = await client.Me.MailFolders[id].ChildFolders.GetAsync();
            var response = subFoldersResp;

            while (response != null)
            {
                if (response.Value != null)
                {
                    foreach (var subFolder in response.Value)
                    {
                        if (!dbFolders.Any(f => f.Id == subFolder.Id))
                            result = result.Append(subFolder.ToFolder(Guid.NewGuid(), SyncType.All));

                        // The recursion runs for every child, known or new, before the next
                        // sibling is visited.
                        var resRecurse = await RecurseNewEmailSubfolders(client, subFolder.Id, dbFolders);
                        result = result.Concat(resRecurse);
                    }
                }

                // Move to next page if exists
                if (string.IsNullOrEmpty(response.OdataNextLink))
                    response = null;
                else
                    response = await client.Me.MailFolders[id].ChildFolders
                        .WithUrl(response.OdataNextLink)
                        .GetAsync();
            }

            return result;
        }

        /// <summary>
        /// Performs the same walk as RecurseNewEmailSubfolders for contact folders; new folders are
        /// built with null children.
        /// </summary>
        private static async Task<IEnumerable<Folder>> RecurseNewContactSubfolders(
            GraphServiceClient client,
            string id,
            List<Folder> dbFolders
        )
        {
            IEnumerable<Folder> result = Enumerable.Empty<Folder>();

            var subFoldersResp = await client.Me.ContactFolders[id].ChildFolders.GetAsync();
            var response = subFoldersResp;

            while (response != null)
            {
                if (response.Value != null)
                {
                    foreach (var subFolder in response.Value)
                    {
                        if (!dbFolders.Any(f => f.Id == subFolder.Id))
                            result = result.Append(subFolder.ToFolder(Guid.NewGuid(), null, SyncType.All));

                        var resRecurse = await RecurseNewContactSubfolders(client, subFolder.Id, dbFolders);
                        result = result.Concat(resRecurse);
                    }
                }

                if (string.IsNullOrEmpty(response.OdataNextLink))
                    response = null;
                else
                    response = await client.Me.ContactFolders[id].ChildFolders
                        .WithUrl(response.OdataNextLink)
                        .GetAsync();
            }

            return result;
        }

        /// <summary>
        /// Keeps a stored sync state only when it starts with "http" in any letter case; null,
        /// empty or other text becomes null.
        /// </summary>
        internal static string? ValidateSyncState(string? syncState)
        {
            return string.IsNullOrEmpty(syncState) || !syncState.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? (string)null : syncState;
        }

        /// <summary>
        /// Converts an id to the in-memory form, where '/' becomes '-' and '+' becomes '_'. For
        /// example, "a/b+c" becomes "a-b_c". Null passes through.
        /// </summary>
        internal static string? ValidateFolderId(string? folderId)
        {
            return folderId?.Replace('/', '-').Replace('+', '_');
        }

        /// <summary>
        /// The inverse mapping, used to find rows stored in the other form. It changes every '-'
        /// and '_', so "a-b_c" becomes "a/b+c". Null passes through.
        /// </summary>
        internal static string? RevertFolderId(string? folderId)
        {
            return folderId?.Replace('-', '/').Replace('_', '+');
        }

        /// <summary>
        /// Returns true when the id contains '-' or '_', the characters ValidateFolderId
        /// introduces; null gives false.
        /// </summary>
        internal static bool IsGraphFolderId(string? folderId)
        {
            return folderId != null && (folderId.Contains('-') || folderId.Contains('_'));
        }

        /// <summary>
        /// Reads the folders of one source. With no source id, the Exchange account is loaded from
        /// Configuration.Instance, and an empty list is returned when there is none. The result is
        /// the flat list of every kept folder, with Parent and Children links added by
        /// BuildForderHierarchy.
        /// </summary>
        internal static List<Folder> LoadFolders(
          IDatabase database,
          string exchangeSourceId = null,
          Func<Folder, bool> folderFilter = null)
        {
            if (exchangeSourceId == null)
            {
                ExchangeAccount exchangeAccount = ServerAccount.Load<ExchangeAccount>(Configuration.Instance);
                if (exchangeAccount == null)
                    return new List<Folder>();
                exchangeSourceId = exchangeAccount.GetAccountId();
            }
            List<Folder> folders = new List<Folder>();
            string sql = "SELECT [renvaren_folderid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_class], [renvaren_synctype], [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_sourceid] = ?";
            using (IDataReader dataReader = database.ExecuteReader(sql, exchangeSourceId))
            {
                while (dataReader.Read())
                {
                    // Id and ParentId are converted by ValidateFolderId, so in-memory ids use '-'
                    // and '_'. A null synctype column stays null rather than becoming SyncType's
                    // zero value.
                    Folder folder = new Folder()
                    {
                        FolderId = dataReader.GetGuid(0),
                        Id = GraphFolderService.ValidateFolderId(dataReader.GetSafeString(1)),
                        ParentId = GraphFolderService.ValidateFolderId(dataReader.GetSafeString(2)),
                        DisplayName = dataReader.GetSafeString(3),
                        Class = dataReader.GetSafeString(4),
                        SyncType = dataReader.GetSafeInt32(5).HasValue ? new SyncType?((SyncType)dataReader.GetSafeInt32(5).GetValueOrDefault()) : new SyncType?(),
                        SyncState = GraphFolderService.ValidateSyncState(dataReader.GetSafeString(6))
                    };
                    // Folders rejected by the filter are neither returned nor linked as any
                    // folder's parent or child.
                    if (folderFilter == null || folderFilter(folder))
                        folders.Add(folder);
                }
            }
            GraphFolderService.BuildForderHierarchy(folders, folderFilter);
            return folders;
        }

        /// <summary>
        /// Links each folder to the folders whose ParentId equals its Id, checking every pair, so n
        /// folders take n² comparisons. Every folder gets a Children list, which is empty for a
        /// leaf. Parent is assigned before the filter is applied to the children list.
        /// </summary>
        private static void BuildForderHierarchy(
            List<Folder> folders,
            Func<Folder, bool> folderFilter = null)
        {
            foreach (Folder folder in folders)
            {
                List<Folder> list = folders.Where<Folder>(i => i.ParentId == folder.Id).ToList<Folder>();
                foreach (Folder folder1 in list)
                    folder1.Parent = folder;
                if (folderFilter != null)
                    list = list.Where<Folder>(i => folderFilter(i)).ToList<Folder>();
                folder.Children = list;
            }
        }

        /// <summary>
        /// Removes a folder and all its descendants found through Children. Example: a folder with
        /// two children and one grandchild gives four ids and the placeholder text "?,?,?,?". Item
        /// rows go first because those statements find items through renvaren_folderitem, which is
        /// emptied next; the folder rows go last.
        /// </summary>
        private static void Delete(IDatabase database, Folder folder)
        {
            if (folder == null)
                return;
            List<object> ids = new List<object>() { folder.FolderId };
            GraphFolderService.AddChildrenIds(ids, folder);
            StringBuilder parameters = new StringBuilder("?");
            // StringBuilder.Insert with a count inserts ",?" that many times after the leading
            // "?", giving one placeholder per id.
            if (ids.Count > 1)
                parameters.Insert(1, ",?", ids.Count - 1);
            string parametersText = parameters.ToString();
            object[] arr = ids.ToArray();
            // Only the tables of enabled item kinds are cleared; every call binds the same id
            // array to the same placeholder list.
            if (Exchange.IsCalendarEnabled)
                GraphFolderService.DeleteFolterItems(database, "appointment", parametersText, arr);
            if (Exchange.IsContactEnabled)
                GraphFolderService.DeleteFolterItems(database, "renvaren_contact", parametersText, arr);
            if (Exchange.IsEmailEnabled)
                database.ExecuteSingleNonQuery(EmailModel.Query.GetSqlDeleteAllEmailsFromFolders(parameters.ToString()), arr);
            if (Exchange.IsTaskEnabled)
                GraphFolderService.DeleteFolterItems(database, "task", parametersText, arr);
            database.ExecuteSingleNonQuery(string.Format("DELETE FROM [renvaren_folderitem] WHERE [renvaren_folderid] IN ({0})", parameters), arr);
            database.ExecuteSingleNonQuery(string.Format("DELETE FROM [renvaren_folder] WHERE [renvaren_folderid] IN ({0})", parameters), arr);
        }

        /// <summary>
        /// Appends the FolderIds of descendants depth-first; a null Children ends that branch.
        /// </summary>
        private static void AddChildrenIds(List<object> ids, Folder folder)
        {
            if (folder.Children == null)
                return;
            foreach (Folder child in (IEnumerable<Folder>)folder.Children)
            {
                ids.Add(child.FolderId);
                GraphFolderService.AddChildrenIds(ids, child);
            }
        }

        /// <summary>
        /// Resolves the table and its key column through Metadata; an entity not found there is
        /// skipped without error.
        /// </summary>
        private static void DeleteFolterItems(
          IDatabase database,
          string entityName,
          string parameters,
          object[] values)
        {
            MetaEntity metaEntity = Metadata.Entities[entityName];
            if (metaEntity == null)
                return;
            string sql = string.Format("DELETE FROM [{0}] WHERE [{1}] IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderid] IN ({2}))", metaEntity.Name, metaEntity.PrimaryKeyName, parameters);
            database.ExecuteSingleNonQuery(sql, values);
        }

        /// <summary>
        /// Deletes one folder's items of the given entity. When rs_changelog has rows, it then
        /// deletes the change-log rows with the same item ids. The renvaren_folderitem links are
        /// left in place, which lets the second statement still find those ids. Nothing further
        /// happens when no item was deleted.
        /// </summary>
        internal static void DeleteItems(IDatabase database, MetaEntity meta, Folder folder)
        {
            string sql = string.Format("DELETE FROM [{0}] WHERE [{1}] IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderitem].[renvaren_folderid] = ?)", meta.Name, meta.PrimaryKeyName);
            int deletedCount = database.ExecuteNonQuery(sql, new object[1] { folder.FolderId });
            if (deletedCount <= 0)
                return;
            int changedCount = 0;
            if (!database.IsTableEmpty("rs_changelog"))
                changedCount = database.ExecuteNonQuery("DELETE FROM rs_changelog WHERE id IN (SELECT [renvaren_itemid] FROM [renvaren_folderitem] WHERE [renvaren_folderitem].[renvaren_folderid] = ?)", new object[] { folder.FolderId });
            string message = meta.Name + "." + folder.DisplayName + ": " + deletedCount.ToString() + " deleted";
            if (changedCount <= 0)
                return;
            message = message + " (" + changedCount.ToString() + " changed)";
        }
    }
}
