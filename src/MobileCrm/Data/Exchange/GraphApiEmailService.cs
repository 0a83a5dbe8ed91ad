/*
 * Synchronizes a CRM mailbox with Exchange through the Microsoft Graph API. It sends local emails
 * by building and sending server drafts, pushes local read-state and folder-move changes,
 * downloads message bodies and attachments, and turns downloaded Graph messages into local email
 * records. The instance methods SendInternal, DownloadAttachment and SetStatusInternal use the
 * sync context stored at construction and connect it on first use; the other entry points take
 * their context as an argument. DownloadEmails queues one job per folder, and Downloader drains
 * that queue, sharing the queue, stop flag, first error and counters with it under one lock.
 * Per-email sync state lives in the renvaren_email side table and in renvaren_folderitem rows next
 * to the email entity.
 */
using Renvaren.Data;
using MobileCrm.Data.Offline;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

using MobileCrm.Data.Integration;

using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Me.Messages.Item.Attachments.CreateUploadSession;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using System.Text.Json;
using MobileCrm.Data.Logging.Usage;


namespace MobileCrm.Data.Exchange
{
	internal class GraphApiEmailService : EmailService
	{
		/// <summary>
		/// Context used by the instance methods that receive no context argument; its Graph client
		/// can be null until GetGraphClient connects it.
		/// </summary>
		readonly GraphApiSyncContext _syncContext;


		GraphApiEmailService(GraphApiSyncContext syncContext)
		{
			_syncContext = syncContext;
		}

		/// <summary>
		/// The instance wraps a fresh sync context for this database and account, so the first
		/// send, attachment download or status change connects it through GetGraphClient.
		/// </summary>
		internal static EmailService CreateInstance(IDatabase db, ExchangeAccount account)
		{
			return new GraphApiEmailService(new GraphApiSyncContext(db, account, null));
		}

		/// <summary>
		/// Fetches the server body of one email and, when an attachment repository is given, saves
		/// a local attachment record for every server attachment, adding each one to attachmentList
		/// if that list is not null. The tuple carries the raw body and "text/plain" or "text/html"
		/// for DownloadEmail to return unchanged.
		/// </summary>
		internal static async Task<(string bodyContent, string mimeType)> DownloadInternal(GraphApiSyncContext context, DynamicRepository attachmentsRepo, DynamicEntity email, List<DynamicEntity> attachmentList)
		{
			var emailId = email.TryGetValue<string>(EmailModel.Schema.renvaren_emailid);
			// With no repository the handler stays null, and DownloadEmail then skips the
			// attachment listing entirely and returns only the body.
			Action<Microsoft.Graph.Models.Attachment> attachmentHandler = attachmentsRepo != null ? attachment =>
			{
				var att_Id = attachment.Id;
				var att_type = attachment.ContentType;

				// Worked cases: a non-inline "application/pdf" attachment loses its id, a
				// non-inline "image/png" keeps it, and an inline attachment of any type always
				// keeps it.
				if (!attachment.IsInline.GetValueOrDefault())
				{
					// if it's not an inline attachment remove the Id.
					// Inline attachments have Id's because they have to be renderable inline in the body.
					// Also check if this attachment is not an image. If it is an image, we don't remove the Id;
					// Those attachments are not added as children to the email, and are files that are referenced inline,
					// but still considered attachments.
					// If we remove the Id, it is not considered an inline attachment anymore.
					if (string.IsNullOrEmpty(att_type) || att_type.IndexOf("image", StringComparison.OrdinalIgnoreCase) < 0)
						att_Id = null;
				}

				// Special case: attachment is an "Item" aka a pseudo-file that contains an item such as an email
				// This item is contained in the raw data of the attachment, which we will read out later since we want to substitute the confusing "Supported Output" text with the actual content
				byte[] itemData = null;
				// Only item attachments whose item is a Message with a body get data here; any
				// other item type, or a message without a body, leaves itemData null and saves
				// only the shell.
				Microsoft.Graph.Models.ItemAttachment itemAtt = attachment as Microsoft.Graph.Models.ItemAttachment;
				if (itemAtt != null && itemAtt.Item != null)
				{
					// Currently the only supported item type is an email
					var emailItem = itemAtt.Item as Microsoft.Graph.Models.Message;
					if (emailItem?.Body != null)
					{
						// The embedded message's body type replaces the attachment's content type,
						// so the stored blob is opened as plain text or HTML.
						att_type = emailItem.Body.ContentType == BodyType.Text ? "text/plain" : "text/html";
						var emailBody = emailItem.Body.Content;
						if (!string.IsNullOrEmpty(emailBody))
						{
							itemData = Encoding.UTF8.GetBytes(emailBody);
						}
					}
				}

				// The server attachment id is always passed, while att_Id is null for non-inline,
				// non-image files, as decided above.
				var att = SaveAttachmentShell(context.Database, attachmentsRepo, email, emailId,
					attachment.Id, att_Id, attachment.Name, (int)attachment.Size, att_type, Source.Exchange);

				if (itemData != null)
				{
					// The embedded message body is written into the new record's blob right away,
					// so it needs no later content download.
					using (var raw = BlobStore.OpenCreate(Configuration.Instance, att.EntityName, att.Id))
					{
						raw.Write(itemData, 0, itemData.Length);
					}
				}

				// The null-conditional lets callers pass no list when they only need the records
				// saved.
				attachmentList?.Add(att);
			} : null;
			// Attachments are handled one at a time while the listing is paged, so every shell is
			// saved before this call completes.
			return await DownloadEmail(context, emailId, attachmentHandler);
		}

		/// <summary>
		/// Gets the message first and then, only when a handler exists and HasAttachments is not
		/// false, lists attachments page by page. A null HasAttachments also triggers the listing.
		/// </summary>
		static async Task<(string bodyContent, string mimeType)> DownloadEmail(GraphApiSyncContext context, string emailId, Action<Microsoft.Graph.Models.Attachment> attachmentHandler)
		{
			var client = context.Client;

			// get email message
			var message = await client.Me.Messages[emailId].GetAsync();
			var content = message.Body;
			string bodyContent = content.Content;
			var mimeType = content.ContentType == BodyType.Text ? "text/plain" : "text/html";

			// Each page's OdataNextLink is requested through WithUrl until a page comes back
			// without one, so every attachment on the server reaches the handler.
			if (attachmentHandler != null && message.HasAttachments != false)
				for (var attachments = await client.Me.Messages[emailId].Attachments.GetAsync(); attachments != null; attachments = string.IsNullOrEmpty(attachments.OdataNextLink) ? null : await client.Me.Messages[emailId].Attachments.WithUrl(attachments.OdataNextLink).GetAsync())
				{
					// A page can carry a next link with a null Value; the loop then only moves on
					// to the following page.
					if (attachments.Value != null)
						foreach (Microsoft.Graph.Models.Attachment attachment in attachments.Value)
						{
							attachmentHandler(attachment);// download those attachments synchronously because this call will likely occur within a transaction (inside SaveInternal() in EmailService.cs)
						}
				}

			return (bodyContent, mimeType);
		}

		/// <summary>
		/// Blocks until the send finishes; the context must be a GraphApiSyncContext or the cast
		/// throws InvalidCastException. The bool result of the send is discarded here, and failures
		/// are recorded on the local row inside SendInternal.
		/// </summary>
		internal override void SendEmail(SyncContext context, DynamicEntity email)
		{
			var gsContext = (GraphApiSyncContext)context;
			SendInternal(gsContext.Database, gsContext.Client, email).Wait();
		}

		internal override void ModifyEmails(SyncContext context, List<EmailModification> modifications)
		{
			// Blocks on the async work; any non-404 error from Graph comes out of Wait wrapped in
			// an AggregateException.
			ModifyEmailsInternal((GraphApiSyncContext)context, modifications).Wait();
		}

		/// <summary>
		/// For each pending modification it first applies the read flag, then the folder move, then
		/// clears the local pending markers in one transaction. A 404 from Graph deletes the local
		/// side-table row and skips to the next item; any other exception ends the whole loop,
		/// leaving that item and the rest still marked modified.
		/// </summary>
		static async Task ModifyEmailsInternal(GraphApiSyncContext ctx, List<EmailModification> modifications)
		{
			ctx.SetTitle("Exchange: ModifyEmails");
			var graph = ctx.Client;
			var database = ctx.Database;

			foreach (var mod in modifications)
			{
				// UniqueId is the Graph message id used in the requests, while Id is the local
				// activity key used in the SQL.
				var rowId    = mod.Id;
				var uniqueId = mod.UniqueId;
				var flagChange = mod.IsModified;
				var moveTo   = mod.MoveFolderId;
				string newEmailId = null;
				try
				{
					// Abort is checked before each Graph call so a cancelled sync stops between
					// requests rather than after the whole batch.
					ctx.CheckAbort();
					var emailId = uniqueId;

					// Toggle read / unread status
					if (flagChange)
					{
						// Graph stores read state, so the local unread value is inverted: unread
						// true is sent as IsRead false.
						var unreadStatus = mod.IsUnread;

						await graph.Me.Messages[emailId].PatchAsync(new Microsoft.Graph.Models.Message
						{
							IsRead = !unreadStatus
						});

						ctx.CheckAbort();
						ctx.cntMyEmailsReadFlagChanged++;
					}

					// Move item to different folder
					if (moveTo != null)
					{
						ctx.CheckAbort();

                        // A move gives the message a new server id. The returned id replaces
                        // renvaren_emailid below; keeping the old id would make later calls on this
                        // message fail with 404.
                        var message = await graph.Me.Messages[emailId].Move.PostAsync(new Microsoft.Graph.Me.Messages.Item.Move.MovePostRequestBody
                        {
                            DestinationId = moveTo,
                        });
						
						// save new message id after "move"
						newEmailId = message?.Id;
						// If the move succeeded but returned no message, newEmailId stays null and
						// the stored id is left unchanged.
						ctx.cntMyEmailsMoved++;
					}
				}
				catch (Microsoft.Kiota.Abstractions.ApiException gmex) when (gmex.ResponseStatusCode == 404)
				{
					// Something went wrong.
					// Assume the message has been permanently deleted and we cannot change it anymore.
					database.ExecuteSingleNonQuery(@"DELETE FROM [renvaren_email] WHERE [renvaren_activityid] = ?", rowId);
					// Skipping the rest of the loop body also skips ctx.Sent() for this item.
					continue;
				}

				// Update local database so we are in sync again
				using (var trans = database.BeginTransaction())
				{
					// The movefolderid column is cleared only when a move was requested, so a pure
					// read-flag change keeps it untouched.
					string query = @"UPDATE [renvaren_email] SET [renvaren_modified] = 0 WHERE [renvaren_activityid] = ?";
					if (mod.MoveFolderId != null)
						query = @"UPDATE [renvaren_email] SET [renvaren_modified] = 0, [renvaren_movefolderid] = NULL WHERE [renvaren_activityid] = ?";
					// Clearing renvaren_modified removes the row from the next batch of pending
					// modifications.
					database.ExecuteSingleNonQuery(query, rowId);
					if (newEmailId != null)
					{
						database.ExecuteSingleNonQuery("UPDATE [" + EmailModel.Schema.EntityName + "] SET [" + EmailModel.Schema.renvaren_emailid + "] = ? WHERE [" + EmailModel.Schema.Entity.PrimaryKeyName + "] = ?", newEmailId, rowId);
						// The new renvaren_emailid is marked dirty so the change is carried into
						// later synchronization.
						DatabaseService.MarkPropertiesDirty(database, rowId, EmailModel.Schema.EntityName, new string[] { EmailModel.Schema.renvaren_emailid });
					}
					trans.Commit();
				}
				// Reported once per item that reached the local update, whether one or both
				// changes were applied.
				ctx.Sent();
			}
		}

		/// <summary>
		/// Loads the message folders (class "IPF.Note") whose inherited sync type includes items,
		/// queues one job per folder, runs them, rethrows the first job error, and only after a
		/// clean run calls the shared cleanup with the job context's folder-item flag.
		/// </summary>
		internal override void DownloadEmails(SyncContext context)
		{
			context.SetTitle("Exchange: Emails");
			var t0 = Environment.TickCount;

			var database = context.Database;

			var folders = GraphFolderService.LoadFolders(context.Database, context.SourceId, f => f.Class == "IPF.Note");

			// One job context wraps the sync context and is shared by every queued job; the jobs
			// add their counts back to it in Downloader.
			var syncContext = new GraphSyncJobContext((GraphApiSyncContext)context);
			// The queue and completion signal are created fresh for each run, before any job is
			// started.
			this.syncJobs = new Queue<GraphSyncJob>();
			this.m_downloadCompleted = new System.Threading.Signal();
			// Job ids run from 0 in folder order, so the first eligible folder gets 0, the next 1,
			// and so on.
			int jobId = 0;

			foreach (var folder in folders)
			{
				// already validated in syncInternal()
				if (folder.InheritedSyncType.HasFlag(SyncType.Items))
				{
					syncJobs.Enqueue(new GraphSyncJob(jobId++, syncContext, folder));
				}
			}

			// Called directly on this thread, so the folders are downloaded one after another and
			// this returns when the queue is empty or a job has failed.
			Downloader();
			if (m_syncException != null)
				throw m_syncException;

			ExchangeEmailService.Cleanup(database, syncContext.useFolderItems);
		}

		/// <summary>
		/// Guards the job queue, both thread counters, the first error and the per-job totals added
		/// to the sync context.
		/// </summary>
		object m_lock = new object();
		/// <summary>
		/// Set by a failing job; volatile so the while check sees it without taking the lock.
		/// </summary>
		volatile bool m_bStop;
		int m_threadCounter;
		int m_nActiveThreads;
		Exception m_syncException;
		Queue<GraphSyncJob> syncJobs;
		System.Threading.Signal m_downloadCompleted;

		/// <summary>
		/// The Conditional attribute removes every call to this method unless that symbol is
		/// defined in the build.
		/// </summary>
		[System.Diagnostics.Conditional("__REPORT_DOWNLOADER_DETAILS__")]
		void LogDetails(string fmt, params object[] args)
		{
		}

		/// <summary>
		/// Worker loop: each pass dequeues one job under the lock, runs it outside the lock, then
		/// adds its added, deleted, read-flag and flag-update counts to the sync context. The
		/// active-thread counter is incremented on entry and decremented on exit, and the thread
		/// that brings it to zero notifies m_downloadCompleted.
		/// </summary>
		void Downloader()
		{
			lock (m_lock)
			{
				++m_threadCounter;
				++m_nActiveThreads;
			}

			while (!m_bStop)
			{
				GraphSyncJob syncJob = null;

				try
				{
					lock (m_lock)
					{
						// The empty-queue check and the Dequeue share one lock, so two workers
						// never take the same job.
						if (syncJobs == null || syncJobs.Count == 0)
							break;

						syncJob = syncJobs.Dequeue();
						// The start tick is recorded inside the lock, at the moment the job is
						// taken.
						syncJob.downloadStart = Environment.TickCount;
					}

					// this can take minutes...
					syncJob.ExecuteAsync().Wait();

					// Job counts are added only after a job finishes without throwing, so a failed
					// folder contributes nothing to the totals.
					lock (m_lock)
					{
						var gsContext = syncJob.ctx.context;
						gsContext.cntEmailsAdded       += syncJob.cntAdded;
						gsContext.cntEmailsDeleted     += syncJob.cntDeleted;
						gsContext.cntEmailsReadFlagChanged += syncJob.cntReadFlagChanged;
						gsContext.cntEmailsFlagsUpdated    += syncJob.cntFlagsUpdated;
					}
				}
				catch (Exception ex)
				{
					lock (m_lock)
					{
						// Only the first failure is kept; later ones are dropped. A job failure is
						// wrapped with the folder name, while a failure with no job taken is
						// stored as is.
						if (m_syncException == null)
						{
							m_syncException =
								(syncJob != null) ?
								new Exception("Exception while downloading emails for folder " + syncJob.Name, ex) :
								ex;
						}

						// Setting the stop flag makes every worker leave after its current job,
						// leaving any remaining jobs in the queue.
						m_bStop = true;
					}
				}
			}

			lock (m_lock)
			{
				if (--m_nActiveThreads == 0)
					m_downloadCompleted.Notify();
			}
		}

		/// <summary>
		/// Returns the context's client, connecting with the configured identity provider the first
		/// time it is null; later calls reuse the connected client.
		/// </summary>
		GraphServiceClient GetGraphClient()
		{
			var client = _syncContext.Client;

			if (client == null)
			{
				_syncContext.Connect(Configuration.Instance.Settings.IdentityProvider);
				client = _syncContext.Client;
			}

			return client;
		}

		/// <summary>
		/// Blocks on the async send through GetAwaiter so a failure surfaces without
		/// AggregateException; the send itself reports failure by returning false.
		/// </summary>
		protected override bool SendInternal(DynamicEntity email)
		{
			var client = GetGraphClient();
			return SendInternal(_syncContext.Database, client, email).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Sends in four steps: create a draft (forward, reply, reply-all or new), upload
		/// attachments to it, patch recipients, subject and body, then send it. Draft creation
		/// comes first because the patch and the uploads address the draft by its server id. On
		/// failure it records the message on the local renvaren_email row, permanently deletes any
		/// draft created, and returns false instead of throwing.
		/// </summary>
		private async Task<bool> SendInternal(IDatabase database, GraphServiceClient graph, DynamicEntity email)
		{
			List<Stream> streams = null;
			bool sent = true;

			Microsoft.Graph.Models.Message draft = null;
			try
			{
				var renvaren_createdFromId = email.TryGetValue<String>(EmailModel.Schema.renvaren_createdfrom);
				// determine whether to creat a draft (aka blank message, reply, replyAll, forward)
				if (!string.IsNullOrEmpty(renvaren_createdFromId))
				{
					var renvaren_createdAs = email.TryGetValue<int?>(EmailModel.Schema.renvaren_createdas);
					// The renvaren_createdas values select forward or reply. Any other value,
					// including null, falls through to reply-all whenever renvaren_createdfrom is
					// set.
					if (renvaren_createdAs == (int)EmailCreatedAs.Forward)
					{
						var res = await graph.Me.Messages[renvaren_createdFromId].CreateForward.PostAsync(new Microsoft.Graph.Me.Messages.Item.CreateForward.CreateForwardPostRequestBody());
						draft = res;
					}
					else if (renvaren_createdAs == (int)EmailCreatedAs.Reply)
					{
						var res = await graph.Me.Messages[renvaren_createdFromId].CreateReply.PostAsync(new Microsoft.Graph.Me.Messages.Item.CreateReply.CreateReplyPostRequestBody());
						draft = res;
					}
					else
					{
						var res = await graph.Me.Messages[renvaren_createdFromId].CreateReplyAll.PostAsync(new Microsoft.Graph.Me.Messages.Item.CreateReplyAll.CreateReplyAllPostRequestBody());
						draft = res;
					}
				}
				// a regular email send. create a new draft
				if (draft == null)
				{
					// The new draft gets only an empty subject; recipients, subject and body
					// arrive in the later patch.
					var res = await graph.Me.Messages.PostAsync(new Microsoft.Graph.Models.Message { Subject = string.Empty });
					draft = res;
				}

				// update EmailId with server EmailId
				email.TrySetValue(EmailModel.Schema.renvaren_emailid, draft.Id);
				email.TrySetValue(EmailModel.Schema.MessageId, draft.InternetMessageId);

				Microsoft.Graph.Models.Message patch = new Microsoft.Graph.Models.Message();
				// to
				if (email.TryGetValue(EmailModel.Schema.to, out var toList))
				{
					// Recipient lists are created only when the email has a value for the field,
					// so absent fields are left out of the patch.
					AddHeader(patch.ToRecipients ?? (patch.ToRecipients = new List<Recipient>()), toList);
				}
				// cc
				if (email.TryGetValue(EmailModel.Schema.cc, out var ccList))
				{
					AddHeader(patch.CcRecipients ?? (patch.CcRecipients = new List<Recipient>()), ccList);
				}
				// bcc
				if (email.TryGetValue(EmailModel.Schema.bcc, out var bccList))
				{
					AddHeader(patch.BccRecipients ?? (patch.BccRecipients = new List<Recipient>()), bccList);
				}
				// subject
				if (email.TryGetValue(EmailModel.Schema.subject, out var subject))
				{
					patch.Subject = (string)subject;
				}

				// body
				string emailBody = null;
				if (email.TryGetValue(EmailModel.Schema.description, out var body))
				{
					emailBody = (string)body;
					// A missing mimetype counts as HTML; only a value starting with "text/plain"
					// sends a plain-text body. When a description is present, this body replaces
					// whatever body the server put into a reply or forward draft.
					if ((email.TryGetValue<string>(EmailModel.Schema.mimetype) ?? "text/html").StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
						patch.Body = new ItemBody { ContentType = BodyType.Text, Content = emailBody };
					else
						patch.Body = new ItemBody { ContentType = BodyType.Html, Content = emailBody };
				}

				// attachments
				var attMeta = Metadata.GetDefaultEmailAttachmentEntity();
				// With no default attachment entity in the metadata, the email is sent with no
				// attachments.
				var attachments = attMeta == null ? null : email.GetChildren<DynamicEntity>(attMeta.Name, Metadata.GetAttachmentParentProperty(attMeta));
				if (attachments != null && attachments.Count > 0)
				{
					// The buffer is 3 MiB plus one byte, so a read that fills it proves the file
					// exceeds 3 MiB. For example, a 2 MiB file reads short and is posted in one
					// request, while a 5 MiB file fills the buffer and goes through an upload
					// session.
					var buffer = new byte[3 * 1024 * 1024 + 1];
					foreach (var att in attachments)
					{
						var fileName = att.TryGetValue(Metadata.GetFileNameProperty(attMeta), out var val) ? (val as string ?? "unknown") : "unknown";
						var mimeType = att.TryGetValue(Metadata.GetMimeTypeProperty(attMeta), out val) ? (val as string ?? "application/octet-stream") : "application/octet-stream";
						var attDisplayName = att.TryGetValue<string>(Metadata.GetAttachmentDisplayName(attMeta));

						bool isInline = false;
						string contentId;
						// A display name such as "cid:logo1" gives content id "logo1", and the
						// attachment is marked inline only when the body text contains
						// "cid:logo1". Any other display name uses the attachment's local id as
						// its content id and is not inline.
						if (!string.IsNullOrEmpty(attDisplayName) && attDisplayName.StartsWith("cid:", StringComparison.Ordinal))
						{
							contentId = attDisplayName.Substring(4); // remove 'cid:' prefix
													 // check whether in body
							isInline = !string.IsNullOrEmpty(emailBody) && emailBody.IndexOf(attDisplayName, StringComparison.Ordinal) >= 0;
						}
						else
						{
							contentId = att.Id.ToString();
						}

						using (var stream = BlobStore.OpenRead(Configuration.Instance, att.EntityName, att.Id))
						{
							var read = await stream.ReadAsync(buffer, 0, buffer.Length);
							if (read < buffer.Length)
							{
								// attachment is bellow limit, send as usual
								FileAttachment attachment = new FileAttachment
								{
									Name = fileName,
									ContentType = mimeType,
									ContentId = contentId,
									IsInline = isInline,
									ContentBytes = buffer.AsSpan(0, read).ToArray()
								};

								await graph.Me.Messages[draft.Id].Attachments.PostAsync(attachment);
							}
							else
							{
								// attachment is over limit, sending via upload session
								using (var memStream = new MemoryStream())
								{
									// The bytes already read are written first and the rest of the
									// stream is copied after them, so the memory stream holds the
									// whole file in order.
									await memStream.WriteAsync(buffer, 0, read);
									await stream.CopyToAsync(memStream);
									// The position is reset to 0 because the upload task reads
									// from the current position, and both writes above left it at
									// the end.
									memStream.Seek(0, SeekOrigin.Begin); //must be at the start

									var req = new Microsoft.Graph.Me.Messages.Item.Attachments.CreateUploadSession.CreateUploadSessionPostRequestBody
									{
										AttachmentItem = new Microsoft.Graph.Models.AttachmentItem
										{
											AttachmentType = AttachmentType.File,
											Name = fileName,
											Size = memStream.Length,
											ContentType = mimeType,
											IsInline = isInline,
										}
									};
									var session = await graph.Me.Messages[draft.Id].Attachments.CreateUploadSession.PostAsync(req);
									if (session == null || session.UploadUrl == null)
										throw new InvalidOperationException("Failed to create upload session for attachment '" + fileName + "'");

									// The upload session sends the file in slices of 320 KiB each.
									var uploadTask = new Microsoft.Graph.LargeFileUploadTask<Microsoft.Graph.Models.AttachmentItem>(session, memStream, 320 * 1024);
									var uploadResult = await uploadTask.UploadAsync();
									if (!uploadResult.UploadSucceeded)
										throw new InvalidOperationException("Large attachment upload failed for '" + fileName + "'");
								}
							}
						}
					}
				}

				// update the draft
				await graph.Me.Messages[draft.Id].PatchAsync(patch);

				// and send
				await graph.Me.Messages[draft.Id].Send.PostAsync();

				// The sent email is filed under Sent Items locally, and the next incremental sync
				// detects the server copy of the item.
				if (Configuration.Instance.Exchange.Version > 1)
					UpdateEmailFolderItem(database, FolderWellKnownIds.SentItemsId, email.Id); //incremental sync will detect the item back
				email.TrySetValue(EmailModel.Schema.directioncode, EmailModel.Schema.MessageDirection.Outgoing);
				email.TrySetValue(EmailModel.Schema.statuscode, EmailModel.Schema.MessageStatus.Sent);
				email.TrySetValue(EmailModel.Schema.renvaren_statuscode, EmailStatusCode.Sent);
			}
			catch (Exception ex)
			{
				// INSERT OR IGNORE makes sure the side-table row exists, so the following UPDATE
				// always has a row to write the error message into.
				database.ExecuteSingleNonQuery("INSERT OR IGNORE INTO [renvaren_email] ([renvaren_activityid]) VALUES (?)", email.Id);
				database.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_error] = ? WHERE [renvaren_activityid] = ?", ex.Message, email.Id);
				sent = false;
				Integration.Synchronization.LogException(ex);

				// delete the draft if something went wrong
				if (draft != null)
				{
					// A failure while deleting the draft is logged and swallowed, so the method
					// still returns false and does not throw.
					try
					{
						// renvaren_emailid is cleared before the delete call, so the local record
						// never points at a draft that is about to be removed.
						email.TrySetValue(EmailModel.Schema.renvaren_emailid, (object)null);
						await graph.Me.Messages[draft.Id].PermanentDelete.PostAsync();
					}
					catch (Exception ex2)
					{
						Integration.Synchronization.LogException(ex2);
					}
				}
			}
			finally
			{
				if (streams != null)
					foreach (var item in streams)
						item.Dispose();
			}
			return sent;
		}

		/// <summary>
		/// Moves an email to the given folder by rewriting its existing folder-item row. When the
		/// UPDATE changes no row, a new link with a fresh id is inserted instead.
		/// </summary>
		internal static void UpdateEmailFolderItem(IDatabase database, Guid folderId, object emailId)
		{
			if (database.ExecuteNonQuery("UPDATE [renvaren_folderitem] SET [renvaren_folderid] = ? WHERE [renvaren_itemid] = ?", folderId, emailId) == 0)
				database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folderitem] ([renvaren_folderitemid], [renvaren_entityname], [renvaren_folderid], [renvaren_itemid]) VALUES (?, 'email', ?, ?)", Guid.NewGuid(), folderId, emailId);
		}

		void AddHeader(List<Recipient> header, object objList)
		{
			IList list = null;
			var tos = objList as ActivityPartyList;
			if (tos == null)
			{
				var tosString = objList as string;
				if (tosString != null)
					list = new List<ActivityParty>(tosString.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => { x = x.Trim(); return ActivityParty.Create(Guid.NewGuid(), null, "0", x, x); }));
			}
			else
				list = tos;

			if (list == null || list.Count == 0)
				return;

			for (int i = 0; i < list.Count; ++i)
			{
				var to = (ActivityParty)list[i];

				// find the email address
				string emailAddr = TryResolveEmailAddress(to);
				if (string.IsNullOrEmpty(emailAddr))
					throw new Exception("Can't send email to " + Localization.Get(to.EntityName) + "[" + to.PrimaryName + "," + to.Id + "].\nThat record does not contain email address field or the field is empty.");

				header.Add(new Recipient
				{
					EmailAddress = new EmailAddress()
					{
						Name = to.PrimaryName,
						Address = emailAddr
					}
				});
			}
		}

		/// <summary>
		/// Static sync entry point: it builds a new service around the given context, logs feature
		/// usage, then runs the shared sync.
		/// </summary>
		public static void Sync(GraphApiSyncContext context)
		{
			var s = new GraphApiEmailService(context);
			UsageLogger.LogFeature("GraphEmailSync", EmailModel.Schema.EntityName);
			s.SyncInternal(context);
		}

		/// <summary>
		/// Packs reply, forward and attachment markers into a bit set. For example, "RE: Offer"
		/// with attachments gives 1 | 4 = 5, "Fwd: Offer" gives 2, and "Subject: RE" gives 0
		/// because its colon is at index 7.
		/// </summary>
		internal static int GetItemFlags(Microsoft.Graph.Models.Message message)
		{
			int flags = 0;
			var subj = message.Subject;
			if (!string.IsNullOrEmpty(message?.ConversationId) && !string.IsNullOrEmpty(subj))//conversationId filtering is not supported in Exchange 2010, so we check manually
			{
				// MS lookahead
				var ofs = subj.IndexOf(':');
				// Only a colon at index 2 or 3 counts as a prefix, so "RE:" and "Fwd:" match but
				// longer words ending in a colon do not.
				if (ofs >= 2 && ofs <= 3)
				{
					if (subj.StartsWith("RE", StringComparison.OrdinalIgnoreCase))
						flags |= 1;
					else if (subj.StartsWith("FW", StringComparison.OrdinalIgnoreCase))
						flags |= 2;
				}
			}
			if (message.HasAttachments == true)
				flags |= 4;
			return flags;
		}

		/// <summary>
		/// Builds a local email from a Graph message: parties, dates, subject, body snippet,
		/// direction, meeting details and thread regarding, then writes it through emailTable.
		/// After that it inserts the renvaren_email side row and, when a folder is given, the
		/// folder link. Returns the local id.
		/// </summary>
		internal static Guid CreateEmail(GraphApiSyncContext context, DynamicRepository repository, Microsoft.Graph.Models.Message message, Guid? folderId, IDataWriter emailTable)
		{
			var database = context.Database;

			var email = repository.CreateNewInstance();
			email.IsTracked = false;
			context.AddParty(email, EmailModel.Schema.from, message.From);
			context.AddPartyList(email, EmailModel.Schema.to, message.ToRecipients);
			context.AddPartyList(email, EmailModel.Schema.cc, message.CcRecipients);
			context.AddPartyList(email, EmailModel.Schema.bcc, message.BccRecipients);

			// CreatedDateTime must have a value or .Value throws. The created time also fills
			// modified, scheduled start and end, and stands in for a missing sent or received
			// time.
			var createdon = message.CreatedDateTime.Value.UtcDateTime;
			email.TrySetValue(EmailModel.Schema.createdon, createdon);
			email.TrySetValue(EmailModel.Schema.modifiedon, createdon);
			email.TrySetValue(EmailModel.Schema.scheduledend, createdon);
			email.TrySetValue(EmailModel.Schema.scheduledstart, createdon);
			email.TrySetValue(EmailModel.Schema.actualstart, message.SentDateTime == null ? createdon : message.SentDateTime.Value.UtcDateTime);
			email.TrySetValue(EmailModel.Schema.actualend, message.ReceivedDateTime == null ? createdon : message.ReceivedDateTime.Value.UtcDateTime);
			if (message.Subject != null)
				email.TrySetValue(email.Meta.PrimaryFieldName, message.Subject);
			// An empty body clears the content and marks it None; any other body is stored as a
			// Snippet, so it is still considered incomplete.
			if (message.Body?.Content == null || string.IsNullOrEmpty(message.Body.Content))
			{
				EmailModel.Schema.SetBody(email, null, null);
				email.TrySetValue(EmailModel.Schema.mimetype, null);
				email.TrySetValue(EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.None);
			}
			else
			{
				EmailModel.Schema.SetBody(email, message.Body.Content, false);
				email.TrySetValue(EmailModel.Schema.mimetype, message.Body.ContentType == BodyType.Html ? "text/html" : "text/plain");
				email.TrySetValue(EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.Snippet);
			}
			int flags = GetItemFlags(message);
			var messageId = message.InternetMessageId;
			if (!string.IsNullOrEmpty(messageId))
				email.TrySetValue(EmailModel.Schema.MessageId, messageId);


			int direction = EmailModel.Schema.MessageDirection.Incoming;
			object status = EmailModel.Schema.MessageStatus.Received;

			// A message whose sender matches the current user, ignoring case, is recorded as
			// outgoing and sent even when it was found in the inbox.
			if (message.From != null && string.Compare(message.From?.EmailAddress?.Address, context.CurrentUserEmail, StringComparison.OrdinalIgnoreCase) == 0)
			{
				// an outgoing message placed in the inbox (e.g. the current user sent the message from another client to an external recipient)
				direction = EmailModel.Schema.MessageDirection.Outgoing;
				status = EmailModel.Schema.MessageStatus.Sent;
			}
			email.TrySetValue(EmailModel.Schema.directioncode, direction);
			email.TrySetValue(EmailModel.Schema.statuscode, status);
			email.TrySetValue(EmailModel.Schema.renvaren_source, Source.Exchange);
			email.TrySetValue(EmailModel.Schema.renvaren_emailid, message.Id);

			if (message.ConversationId != null)
				email.TrySetValue("renvaren_threadid", message.ConversationId);

			var unread = message.IsRead;
			var eventMessage = message as Microsoft.Graph.Models.EventMessage;
			if (eventMessage != null)
			{
				// A meeting request keeps its body and stores the event's ICalUId for the event
				// service. Every other meeting message gets a generated plain-text body marked
				// Full.
				if (eventMessage.MeetingMessageType == Microsoft.Graph.Models.MeetingMessageType.MeetingRequest)
				{
					// add eventId for Event service	
					var eventId = eventMessage.Event?.ICalUId;
					if (eventId != null)
					{
						email.TrySetValue(EmailModel.Schema.renvaren_eventid, eventId);
					}
				}
				else
				{
					// The switch maps the meeting message type to a label, with "Meeting Response"
					// for any type not listed.
					var text = (eventMessage).MeetingMessageType switch
					{
						Microsoft.Graph.Models.MeetingMessageType.MeetingAccepted => "Meeting Accepted",
						Microsoft.Graph.Models.MeetingMessageType.MeetingDeclined => "Meeting Declined",
						Microsoft.Graph.Models.MeetingMessageType.MeetingTenativelyAccepted => "Meeting Tentative",
						Microsoft.Graph.Models.MeetingMessageType.MeetingCancelled => "Meeting Cancelled",
						_ => "Meeting Response",
					};

					if (eventMessage.StartDateTime != null)
						text += "\r\nWhen: " + eventMessage.StartDateTime?.ToString();
					if (eventMessage.Location != null)
						text += "\r\nLocation: " + eventMessage.Location?.ToString();
					EmailModel.Schema.SetBody(email, text, false);
					email.TrySetValue(EmailModel.Schema.mimetype, "text/plain");
					email.TrySetValue(EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.Full);
				}
			}

			Reference regardingId = null;
			// When thread tracking is on and an earlier tracked email of the same conversation has
			// a regarding record, the new email inherits it. Its full content is then downloaded
			// and its parties resolved right away.
			if (context.TrackThreads)
			{
				regardingId = GetConversationRegardingId(database, message.ConversationId);
				if (regardingId != null)
				{
					email.TrySetValue(EmailModel.Schema.regardingobjectid, regardingId);
					EmailService.DownloadInternal(context, email, null, true);
					EmailService.ResolveParties(context, email);
				}
			}

			// An email that inherited a regarding record is stored as tracked and non-local; every
			// other email stays local.
			email.TrySetValue(EmailModel.Schema.renvaren_islocal, regardingId == null);
			email.IsTracked = regardingId != null;
			email.SaveTo(email.IsNew ? emailTable.CreateInsertRecord() : emailTable.CreateUpdateRecord(email.Id));

			// renvaren_unread stores the inverse of IsRead, and null when the server gave no read
			// state.
			database.ExecuteSingleNonQuery("INSERT INTO [renvaren_email] ([renvaren_activityid], [renvaren_modified], [renvaren_unread], renvaren_flags) VALUES (?, 0, ?, ?)", email.Id, (unread == null) ? (object)null : !unread.Value, flags);

			// Without a folder id no folder-item row is written.
			if (folderId != null)
				database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folderitem] ([renvaren_folderitemid], [renvaren_entityname], [renvaren_folderid], [renvaren_itemid]) VALUES (?, 'email', ?, ?)", Guid.NewGuid(), folderId, email.Id);

			return email.Id;
		}

		/// <summary>
		/// The regarding record of the newest tracked (non-local) email of the same Graph conversation, or null.
		/// </summary>
		static Reference GetConversationRegardingId(IDatabase database, string conversationId)
		{
			// A missing conversation id returns null without querying.
			if (string.IsNullOrEmpty(conversationId))
				return null;
			// Picks the regarding id and its target column from the most recently created
			// non-local email in the same thread that has a regarding record. LIMIT 1 returns only
			// that newest row.
			var sql = string.Format("SELECT [{1}], [{1}Target] FROM [{0}] WHERE [{1}] IS NOT NULL AND [{2}] = 0 AND [renvaren_threadid] = ? ORDER BY [{3}] DESC LIMIT 1",
				EmailModel.Schema.EntityName, EmailModel.Schema.regardingobjectid, EmailModel.Schema.renvaren_islocal, EmailModel.Schema.createdon);
			using (var reader = database.ExecuteReader(sql, conversationId))
			{
				if (reader.Read())
				{
					var id = reader.GetSafeGuid(0);
					if (id != null)
						return new Reference(id.Value, reader.GetSafeString(1));
				}
			}
			return null;
		}

		/// <summary>
		/// Fetches one attachment synchronously and returns its bytes. Null is returned when the
		/// attachment is not a file attachment.
		/// </summary>
		protected override byte[] DownloadAttachment(string emailId, string attachmentId)
		{
			var graph = GetGraphClient();
			var att = graph.Me.Messages[emailId].Attachments[attachmentId].GetAsync().GetAwaiter().GetResult() as Microsoft.Graph.Models.FileAttachment;

			if (att == null)
				return null;

			return att.ContentBytes;
		}

		/// <summary>
		/// Blocks until Graph has applied the read state for this message.
		/// </summary>
		protected override void SetStatusInternal(string emailId, bool unread)
		{
			var graph = GetGraphClient();

			// set the read value to the opposite of the unread value
			graph.Me.Messages[emailId].PatchAsync(new Microsoft.Graph.Models.Message
			{
				IsRead = !unread
			}).Wait();
		}

	}
}
