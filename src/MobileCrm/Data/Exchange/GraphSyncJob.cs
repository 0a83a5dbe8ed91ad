/*
 * Pulls changes for one mail folder from Microsoft Graph with a delta query and mirrors them into
 * the local database. ExecuteAsync repeatedly calls FetchDeltaPageAsync, which follows every Graph
 * page, classifies each message with ClassifyChange and keeps the new delta link in _newDeltaLink.
 * Deletes, read-flag changes and flag updates are applied in one transaction under ctx.dbLock,
 * while messages that need a local record are only queued by category. Queued messages are then
 * fetched in full through Graph batch requests and written in a second transaction. The delta link
 * is saved to the folder row last, and the public counters add up across all passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using MobileCrm.Data;
using MobileCrm.Data.Integration;
using Renvaren.Data;
using ApiException = Microsoft.Kiota.Abstractions.ApiException;

namespace MobileCrm.Data.Exchange
{
    /// <summary>
    /// Handles a single folder per instance; the cnt fields are incremented by ExecuteAsync and its
    /// helpers and are not reset anywhere in this class.
    /// </summary>
    internal class GraphSyncJob
    {
        /// <summary>
        /// Sent as both $top and the odata.maxpagesize preference on an initial delta request;
        /// ExecuteAsync also compares each fetched change count against it to decide whether to
        /// loop again.
        /// </summary>
        const int SyncItemsPageSize = 500;

        MobileCrm.Data.Integration.Folder folder;

        public string Name { get { return folder.DisplayName; } }
        public GraphSyncJobContext ctx;
        private GraphServiceClient graph;
        private Renvaren.Data.IDatabase database;
        public int downloadStart;

        public int id;

        /// <summary>
        /// Read once in the constructor; when false, IsSynchronizedByServer returns false without
        /// querying the database.
        /// </summary>
        private bool hasMessageIdField;

        public int cntAdded;
        public int cntDeleted;
        public int cntReadFlagChanged;
        public int cntFlagsUpdated;

        /// <summary>
        /// Set by FetchDeltaPageAsync after its last page and copied into folder.SyncState only
        /// after both transactions in ExecuteAsync have committed, so an exception earlier in the
        /// pass leaves the previously stored link in the database.
        /// </summary>
        private string? _newDeltaLink;

        /// <summary>
        /// Maximum number of message requests per Graph JSON batch; AddItemsAsync splits ids into
        /// chunks of this size, e.g. 45 ids become chunks of 20, 20 and 5, giving three batch
        /// posts.
        /// </summary>
        private const int BatchRequestSize = 20;

        public static class GraphSyncProperties
        {
            /// <summary>
            /// Properties requested by the delta query; the full content of new messages is fetched
            /// afterwards with EmailFields.
            /// </summary>
            public static readonly string[] DeltaFields = new string[]
            {
                "id", "internetMessageId",
                "isRead", "flag",
                "receivedDateTime", "hasAttachments", "subject",
                "conversationId"
            };

            /// <summary>
            /// Properties requested for each queued message in the batch fetch, including body and
            /// recipients, before the message is passed to GraphApiEmailService.CreateEmail.
            /// </summary>
            public static readonly string[] EmailFields = new string[]
            {
                "id", "internetMessageId", 
                "createdDateTime", "subject",
                "body", "bodyPreview",
                "from", "sender",
                "toRecipients", "ccRecipients", "bccRecipients",
                "receivedDateTime", "sentDateTime",
                "isRead", "isDraft", "hasAttachments", "importance", "flag",
                "conversationId", "parentFolderId"
            };
        }

        public GraphSyncJob(int id, GraphSyncJobContext ctx, MobileCrm.Data.Integration.Folder folder)
        {
            this.id = id;
            this.ctx = ctx;
            this.folder = folder;
            graph = ctx.context.Client;
            database = ctx.context.Database;
            hasMessageIdField = EmailModel.IsEmailPropertyEnabled(EmailModel.Schema.MessageId);
        }

        public async Task ExecuteAsync()
        {
            // Use delta query for incremental processing
            int syncItemsPageSize = SyncItemsPageSize;
            List<GraphItemChange> changes;

            do
            {

                // Only elapsed tick counts are derived from this value; it is reset before each
                // processing phase.
                int timeStart = Environment.TickCount;

                try
                {
                    changes = await FetchDeltaPageAsync(syncItemsPageSize);
                    // Checked after each network call so an abort stops the pass before any
                    // database writes happen.
                    ctx.context.CheckAbort();
                }
                catch (ApiException gex) when (gex.ResponseStatusCode == 410) // Gone - delta token expired
                {
                    // Reset delta link and retry with full sync
                    folder.SyncState = null;
                    // Clearing SyncState sends the retry below down the initial-sync branch of
                    // FetchDeltaPageAsync; the null lives only in memory until a new delta link is
                    // saved later in this pass.
                    ctx.context.CheckAbort();
                    changes = await FetchDeltaPageAsync(syncItemsPageSize);
                }
                catch (ApiException gex) when (gex.ResponseStatusCode == 404) // Not Found
                {
                    // A 404 means the folder could not be found on the server, so its local row is
                    // deleted under the shared lock and the job ends without processing changes.
                    lock (ctx.dbLock)
                    {
                        // Folder doesn't exist anymore, remove local folder
                        database.ExecuteNonQuery("DELETE FROM [renvaren_folder] WHERE [renvaren_folderid] = ?", folder.FolderId);
                    }
                    return;
                }

                var emails = new List<Message>();
                var meetingRequests = new List<Message>();
                var meetingResponses = new List<Message>();

                timeStart = Environment.TickCount;
                ctx.context.CheckAbort();

                if (changes.Count > 0)
                {
                    // First transaction: applies every change that needs no further server call
                    // and queues new messages into the three lists.
                    lock (ctx.dbLock)
                    {
                        using (var trans = database.BeginTransaction())
                        {
                            foreach (var change in changes)
                            {
                                // Items whose type IsEmailItem rejects are skipped for creates and
                                // updates, but deletes and read-flag changes pass through
                                // regardless of type.
                                if (!GraphSyncJob.IsEmailItem(change.Message) && change.ChangeType != GraphChangeType.Delete && change.ChangeType != GraphChangeType.ReadFlagChange)
                                    continue;

                                // This local holds the Graph message id and hides the instance
                                // field of the same name inside the loop.
                                var id = change.Message.Id;

                                switch (change.ChangeType)
                                {
                                    case GraphChangeType.Update:
                                        int flags = GraphApiEmailService.GetItemFlags(change.Message);
                                        // A flag value of 0 skips the update and leaves
                                        // cntFlagsUpdated unchanged.
                                        if (flags != 0 && EmailService.UpdateMessageFlags(database, id!, flags))
                                            cntFlagsUpdated++;
                                        ctx.context.Received();
                                        break;
                                    case GraphChangeType.Create:
                                        // ProcessCreateChange may only add the message to one of
                                        // the lists; the full message is fetched after this
                                        // transaction commits and the lock is released, so no
                                        // batch request is sent while dbLock is held.
                                        ProcessCreateChange(change, id!, emails, meetingRequests, meetingResponses);
                                        ctx.context.Received();
                                        break;
                                    case GraphChangeType.ReadFlagChange:
                                        if (ExchangeEmailService.ChangeItemReadFlag(database, ctx.sqlGetEmailId, id!, change.IsRead))
                                            cntReadFlagChanged++;
                                        ctx.context.Received();
                                        break;
                                    case GraphChangeType.Delete:
                                        // DeleteItem is given both lookup queries from the
                                        // context; the counter rises only when it reports a
                                        // deletion.
                                        if (ExchangeEmailService.DeleteItem(database, ctx.sqlGetLocalEmailId, ctx.sqlGetEmailId, id!))
                                            cntDeleted++;
                                        ctx.context.Received();
                                        break;
                                    default:
                                        throw new Exception($"Invalid change type '{change.ChangeType}'.");
                                }
                            }

                            trans.Commit();

                            int ts = Environment.TickCount - timeStart;
                        }
                    }
                }

                // Collects fetched messages from all three categories, in the order emails,
                // meeting requests, responses.
                var newItems = new List<Message>();

                if (emails.Count > 0)
                    await AddItemsAsync(emails, GraphSyncProperties.EmailFields, "emails", newItems);

                if (meetingRequests.Count > 0)
                    await AddItemsAsync(meetingRequests, GraphSyncProperties.EmailFields, "meetings", newItems);

                if (meetingResponses.Count > 0)
                    await AddItemsAsync(meetingResponses, GraphSyncProperties.EmailFields, "responses", newItems);

                if (newItems.Count > 0)
                {
                    // Second transaction: writes each fetched message through a table writer
                    // opened on the email entity's primary key.
                    lock (ctx.dbLock)
                    {
                        ctx.context.CheckAbort();
                        timeStart = Environment.TickCount;
                        using (var trans = database.BeginTransaction())
                        using (var writer = database.OpenTableOnPrimaryKey(EmailModel.Schema.EntityName, null))
                        {
                            foreach (var item in newItems)
                            {
                                // Placeholder built by FetchMessageBatchAsync when the server
                                // returned 404 for this id, so the local copy is deleted instead
                                // of being created.
                                if (item.AdditionalData.ContainsKey("@error.itemNotFound"))
                                {
                                    if (ExchangeEmailService.DeleteItem(database, ctx.sqlGetLocalEmailId, ctx.sqlGetEmailId, item.Id!))
                                        cntDeleted++;
                                    continue;
                                }

                                // With useFolderItems set, the new email is tied to this folder's
                                // FolderId; otherwise null is passed.
                                GraphApiEmailService.CreateEmail(ctx.context, ctx.repository, item, ctx.useFolderItems ? folder.FolderId : (Guid?)null, writer);
                                cntAdded++;
                                ctx.context.Received();
                            }
                            trans.Commit();
                        }
                    }
                }

                // Save new delta link after successful processing
                if (_newDeltaLink != null && folder.SyncState != _newDeltaLink)
                {
                    // The in-memory folder and its database row are both updated, and only when
                    // the link has changed.
                    folder.SyncState = _newDeltaLink;
                    lock (ctx.dbLock)
                    {
                        database.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", folder.SyncState, folder.FolderId);
                    }
                }

                meetingRequests = meetingResponses = null;
                newItems = null;
            }
            while (changes.Count == syncItemsPageSize);
        }

        /// <summary>
        /// Returns every change reachable from the stored delta link, or from a fresh delta query
        /// when no link is stored, and records the server's new delta link.
        /// </summary>
        private async Task<List<GraphItemChange>> FetchDeltaPageAsync(int pageSize)
        {
            List<GraphItemChange> changes = new List<GraphItemChange>();

            Microsoft.Graph.Me.MailFolders.Item.Messages.Delta.DeltaGetResponse? response = null;

            // Use stored delta link if available, otherwise fetch delta from start
            if (folder.SyncState != null && folder.SyncState.StartsWith("http"))
            {
                // Continue from previous delta link - use WithUrl to access the delta link
                var request0 = new RequestInformation()
                {
                    HttpMethod = Method.GET,
                    URI = new Uri(folder.SyncState),
                };
                // WithUrl sends the stored link as given, so the query options of the later
                // request come from that link rather than from the configuration in the else
                // branch.
                response = await graph.Me.MailFolders[folder.Id].Messages.Delta.WithUrl(folder.SyncState).GetAsDeltaGetResponseAsync();
            }
            else
            {
                // Initial sync - get all messages via delta query
                response = await graph.Me.MailFolders[folder.Id].Messages.Delta.GetAsDeltaGetResponseAsync(cfg =>
                {
                    // Page size and selected fields are set only on the initial request.
                    cfg.QueryParameters.Top = pageSize;
                    cfg.QueryParameters.Select = GraphSyncProperties.DeltaFields;

                    // Apply date filter if configured
                    if (ctx.daysToSync > 0)
                    {
                        // With daysToSync set to 30, the filter becomes "receivedDateTime ge "
                        // followed by the UTC time 30 days before now, formatted as
                        // yyyy-MM-ddTHH:mm:ssZ.
                        string filterDate = DateTimeOffset.UtcNow.AddDays(-ctx.daysToSync).ToString("yyyy-MM-ddTHH:mm:ssZ");
                        cfg.QueryParameters.Filter = $"receivedDateTime ge {filterDate}";
                    }

                    cfg.Headers.Add("Prefer", $"odata.maxpagesize={pageSize}");
                });
            }

            // A missing response or value returns an empty list, which ends ExecuteAsync's loop
            // for any positive page size.
            if (response?.Value == null)
                return changes;

            // Process all items in the page
            var iterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.Message, Microsoft.Graph.Me.MailFolders.Item.Messages.Delta.DeltaGetResponse>.CreatePageIterator(graph, response, (message) =>
            {
                var change = ClassifyChange(message);
                changes.Add(change);
                return true; // Continue iteration to get all changes
            });

            await iterator.IterateAsync();
            
            // Store the new delta link for next sync
            _newDeltaLink = iterator.Deltalink;

            return changes;
        }

        private GraphItemChange ClassifyChange(Message message)
        {
            // Check if item was deleted (removed from delta query results)
            if (message.AdditionalData.TryGetValue("@removed", out var removedInfo))
            {
                return new GraphItemChange
                {
                    ChangeType = GraphChangeType.Delete, 
                    Message = message, 
                    IsDeleted = true
                };
            }

            // Check if this is a read flag only change
            if (IsReadFlagOnlyChange(message))
            {
                return new GraphItemChange
                {
                    ChangeType = GraphChangeType.ReadFlagChange, 
                    Message = message, 
                    IsRead = message.IsRead.GetValueOrDefault()
                };
            }

            // Default to create/update
            return new GraphItemChange
            {
                ChangeType = GraphChangeType.Create, 
                Message = message, 
                IsRead = message.IsRead.GetValueOrDefault()
            };
        }

        /// <summary>
        /// All five conditions must hold; e.g. an item with IsRead false and Subject "Hi" is
        /// classified as Create, not ReadFlagChange.
        /// </summary>
        private static bool IsReadFlagOnlyChange(Message message)
        {
            // Check if message only has read/unread status changed and minimal other fields populated
            // This is a heuristic - delta query returns changed properties only
            return message.IsRead.HasValue &&  
                   message.Flag == null && 
                   string.IsNullOrEmpty(message.Subject) && 
                   message.ReceivedDateTime == null &&
                   message.From == null;
        }

        private static bool IsEmailItem(Message message)
        {
            // A null OdataType becomes an empty string, which is accepted as a plain message.
            string odataType = message.OdataType ?? string.Empty;
            return odataType == "#microsoft.graph.message" || 
                   odataType == "#microsoft.graph.eventMessage" || 
                   odataType == "#microsoft.graph.eventMessageRequest" ||
                   odataType == "#microsoft.graph.eventMessageResponse" ||
                   odataType == string.Empty; // Default message type
        }

        /// <summary>
        /// Only the Request and Response odata types get their own category; an eventMessage or any
        /// other type falls through to Email.
        /// </summary>
        private static MessageCategory GetMessageCategory(Message message)
        {
            string odataType = message.OdataType ?? string.Empty;
            if (odataType == "#microsoft.graph.eventMessageRequest")
                return MessageCategory.MeetingRequest;
            if (odataType == "#microsoft.graph.eventMessageResponse")
                return MessageCategory.MeetingResponse;
            return MessageCategory.Email;
        }

        /// <summary>
        /// True when a local email with the same internet message id exists whose source is not
        /// CRM; ProcessCreateChange skips such messages. Values are passed as parameters, and the
        /// table and column names come from schema constants.
        /// </summary>
        protected bool IsSynchronizedByServer(Message item)
        {
            bool synchronizedByServer = false;

            if (hasMessageIdField)
            {
                string messageId = item.InternetMessageId;

                if (!string.IsNullOrEmpty(messageId))
                {
                    synchronizedByServer = database.ExecuteSingleScalar("SELECT 1 FROM [" + EmailModel.Schema.EntityName + "] WHERE [" + EmailModel.Schema.MessageId + "] = ? AND [" + EmailModel.Schema.renvaren_source + "] != ?", messageId, (int)Source.CRM) != null;
                }
            }

            return synchronizedByServer;
        }

        /// <summary>
        /// Filters a created item, queues it for download when no local email matches, or otherwise
        /// updates the existing email's folder link, state row and flags.
        /// </summary>
        private void ProcessCreateChange(GraphItemChange change, string itemId, List<Message> emails, List<Message> meetingRequests, List<Message> meetingResponses)
        {
            var message = change.Message;

            // A null ReceivedDateTime makes the lifted comparison false, so messages without a
            // date are not skipped here.
            if (message.ReceivedDateTime < ctx.lastDate)
                return;

            if (IsSynchronizedByServer(message))
                return;

            List<Message> list = GetMessageCategory(message) switch
            {
                MessageCategory.MeetingRequest => meetingRequests,
                MessageCategory.MeetingResponse => meetingResponses,
                _ => emails
            };

            // While firstEmail is set, messages are queued without looking for an existing local
            // email.
            if (ctx.firstEmail)
            {
                list.Add(message);
                return;
            }

            // Looks up by Graph id first and, failing that, by internet message id; a hit on the
            // second lookup runs SqlUpdateEmailByIdWithLocalState with the Graph id and the found
            // email id.
            object? emailId = database.ExecuteScalar(ctx.sqlGetEmailId, itemId);

            if (emailId == null)
            {
                string internetMessageId = message.InternetMessageId;
                if (!string.IsNullOrEmpty(internetMessageId))
                {
                    emailId = database.ExecuteScalar(ctx.sqlGetEmailId, internetMessageId);
                    if (emailId != null)
                        database.ExecuteNonQuery(EmailModel.Query.SqlUpdateEmailByIdWithLocalState, itemId, emailId);
                }
            }
            if (emailId == null)
            {
                // Guards against queuing the same Graph id twice in one pass.
                if (!list.Any(m => m.Id == itemId))
                    list.Add(message);
            }
            else
            {
                if (ctx.useFolderItems)
                    GraphApiEmailService.UpdateEmailFolderItem(database, folder.FolderId, emailId);

                int flags = GraphApiEmailService.GetItemFlags(message);
                // A missing IsRead value counts as unread.
                bool isUnread = message.IsRead.HasValue == false || message.IsRead.Value == false;
                // INSERT OR IGNORE adds the state row only when none exists for this email; an
                // existing row is left as it was.
                database.ExecuteSingleNonQuery("INSERT OR IGNORE INTO [renvaren_email] (renvaren_activityid, renvaren_modified, renvaren_unread, renvaren_flags) VALUES (?, 0, ?, ?)", emailId, isUnread, flags);

                if (flags != 0 && EmailService.UpdateMessageFlags(database, itemId, flags))
                    cntFlagsUpdated++;
            }
        }

        private async Task AddItemsAsync(List<Message> items, string[] selectFields, string category, List<Message> output)
        {
            // Returns immediately for an empty list.
            if (items.Count == 0)
                return;

            int timeStart = Environment.TickCount;
            List<string> itemIds = items.Select(m => m.Id!).ToList();

            // Fetch in chunks, each chunk sent as one batch request
            const int batchSize = BatchRequestSize;
            for (int i = 0; i < itemIds.Count; i += batchSize)
            {
                ctx.context.CheckAbort();

                // Skip and Take are lazy, so each chunk is enumerated only when
                // FetchMessageBatchAsync walks it.
                var chunk = itemIds.Skip(i).Take(batchSize);
                var results = await FetchMessageBatchAsync(chunk, selectFields);
                output.AddRange(results);
            }
        }

        /// <summary>
        /// Sends one Graph batch request for the given ids and returns one message per step that
        /// yielded a message, plus a placeholder for each id that returned 404.
        /// </summary>
        private async Task<List<Message>> FetchMessageBatchAsync(IEnumerable<string> messageIds, string[] selectFields)
        {
            var messages = new List<Message>();

            var graph = ctx.context.Client;
            Action<RequestConfiguration<Microsoft.Graph.Me.Messages.Item.MessageItemRequestBuilder.MessageItemRequestBuilderGetQueryParameters>> configBuilder =
                cfg => cfg.QueryParameters.Select = selectFields;

            // Create batch content
            var batchRequestContent = new BatchRequestContentCollection(graph, BatchRequestSize);
            
            // Track which request ID corresponds to which message ID
            var requestIdToMessageId = new Dictionary<string, string>();
            
            foreach (var messageId in messageIds)
            {
                var requestInfo = graph.Me.Messages[messageId].ToGetRequestInformation(configBuilder);
                var requestId = await batchRequestContent.AddBatchRequestStepAsync(requestInfo);
                // The mapping lets a failed step be traced back to its message id, since a 404
                // response carries no message.
                requestIdToMessageId[requestId] = messageId;
            }

            // Send batch request
            var batchResponseContent = await graph.Batch.PostAsync(batchRequestContent);

            // Process responses
            foreach (var kvp in requestIdToMessageId)
            {
                var requestId = kvp.Key;
                var messageId = kvp.Value;
                
                // Each step's response is read on its own; a 404 becomes a placeholder without
                // failing the other steps, and any other error propagates to the caller.
                try
                {
                    var response = await batchResponseContent.GetResponseByIdAsync<Microsoft.Graph.Models.Message>(requestId);
                    if (response != null)
                        messages.Add(response);
                }
                catch (Microsoft.Kiota.Abstractions.ApiException gex) when (gex.ResponseStatusCode == 404)
                {
                    // Email not found on server, create error indicator
                    var errorItem = new Message
                    {
                        Id = messageId,
                        AdditionalData = new Dictionary<string, object> { { "@error.itemNotFound", true } }
                    };
                    // ExecuteAsync recognises this placeholder by the "@error.itemNotFound" key
                    // and deletes the local copy.
                    messages.Add(errorItem);
                }
            }

            return messages;
        }
    }
}
