/*
 * Synchronizes a Gmail mailbox with the local email entities. It pushes read/unread changes and
 * outgoing mail through the Gmail API, and pulls message ids, metadata and bodies back.
 * DownloadEmails reads the last history id from the Gmail folder row. DownloadIds then yields ids
 * either from the history feed or from a full listing staged in the rs_gmailid table.
 * DownloadMessages consumes those ids in batches, updating or creating emails and tracking the
 * highest history id seen, after which DeleteNonMatching prunes local-only Google emails and the
 * new history id is saved. The renvaren_email side table holds each email's history id, unread
 * flag, modified flag and send error.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Mail;
using System.Collections.Generic;

using Renvaren.Data;
using System.Collections;
using System.Data;
using System.Linq;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.Google
{
	class GoogleEmailService : Integration.EmailService
	{
		/// <summary>
		/// Supplies the password that serves as the credential for the GmailService instances this
		/// class creates for itself, in SendInternal, DownloadAttachment and SetStatusInternal.
		/// </summary>
		GoogleAccount m_account;
		/// <summary>
		/// Read state is kept as the UNREAD label, so the same one-element array is used both to
		/// add the label and to remove it.
		/// </summary>
		private static string[] UnreadLabel = new[] { "UNREAD" };
		/// <summary>
		/// Page size for the full id listing and for history queries, and also the number of ids
		/// stored under each rs_gmailid page number.
		/// </summary>
		private static int IdGetCount = 500;
		/// <summary>
		/// DownloadEmails hands queued ids to DownloadMessages once this many are pending, and
		/// DownloadMessages pauses when a batch stays at or above it.
		/// </summary>
		private static int MessageGetCount = 20;
		/// <summary>
		/// ModifyEmails sends the collected modify requests once this many are pending.
		/// </summary>
		private static int ModifyCount = 500;

		/// <summary>
		/// Fixed id of the local folder row whose renvaren_syncstate column stores the last Gmail
		/// history id between runs.
		/// </summary>
		internal const string GmailRootFolderId = "2f02ceba-305f-4a0a-b11a-682eb14b4c71";

		public GoogleEmailService(GoogleAccount account)
		{
			// With no account given, the server account stored in the configuration is used.
			if (account == null)
				account = ServerAccount.Load<GoogleAccount>(Configuration.Instance);
			m_account = account;
		}

		/// <summary>
		/// Entry point for the email step of a Google sync: titles the progress, records feature
		/// usage, then runs the inherited SyncInternal with this service.
		/// </summary>
		public static void Sync(GoogleSyncContext context)
		{
			context.SetTitle("Google: Email");
			GoogleEmailService service = new GoogleEmailService(context.Account);
			Logging.Usage.UsageLogger.LogFeature("GoogleSync", EmailModel.Schema.EntityName, null);
			service.SyncInternal(context);
		}

		#region Push

		internal override void SendEmail(Integration.SyncContext context, DynamicEntity email)
		{
			// Reuses the sync context's authorized service and database instead of creating a new
			// GmailService.
			SendInternal((context as GoogleSyncContext).Service, context.Database, email);
		}

		/// <summary>
		/// Pushes local read/unread changes in batches of up to ModifyCount. With 1203 rows, for
		/// example, flushes happen at 500, at 1000 and at the final 203 once the reader is
		/// exhausted. Requests that must be retried stay queued, and the loop keeps flushing them
		/// after the reader ends.
		/// </summary>
		internal override void ModifyEmails(Integration.SyncContext context, IDataReader reader)
		{
			GmailService service = (context as GoogleSyncContext).Service;
			IDatabase database = context.Database;
			List<ModifyMessageRequest> requests = new List<ModifyMessageRequest>();
			bool readNext = true;
			do
			{
				if (readNext)
				{
					// The reader must already be positioned on a row, because the first pass reads
					// before any Read call. Column 0 is the local id, 1 the Gmail id and 3 the
					// unread flag.
					Guid emailId = reader.GetGuid(0);
					string gId = reader.GetString(1);
					bool isUnread = reader.GetBoolean(3);
					ModifyMessageRequest request = new ModifyMessageRequest(gId);
					if (isUnread)
						request.AddLabelIds = UnreadLabel;
					else
						request.RemoveLabelIds = UnreadLabel;
					// The local id travels in Tag so each response can be matched back to its
					// email row.
					request.Tag = emailId;
					requests.Add(request);
					readNext = reader.Read();
				}
				if (!readNext || requests.Count >= ModifyCount)
				{
					int i = 0;
					foreach (var response in service.Modify(requests))
					{
						// Responses are matched to requests by position, so the i-th response
						// belongs to requests[i].
						Guid emailId = (Guid)requests[i].Tag;
						if (response.ResponseCode == 404)
						{
							// not found on server - delete local
							database.ExecuteSingleNonQuery("DELETE FROM [renvaren_email] WHERE [renvaren_activityid] = ?", new object[] { emailId });
							// A null marks the entry as handled. Only a response with an error and
							// code 429 keeps its request, so that it is sent again on the next
							// flush.
							requests[i] = null;
						}
						else if (string.IsNullOrEmpty(response.Error) || response.ResponseCode != 429)
						{
							// success (or another failure) - ack
							database.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_modified] = 0 WHERE [renvaren_activityid] = ?", new object[] { emailId });
							requests[i] = null;
							if (!string.IsNullOrEmpty(response.Error))
								Integration.Synchronization.LogException(new Exception(response.Error));
						}

						i++;
					}
					requests.RemoveAll(r => r == null);
				}
			} while (readNext || requests.Count > 0);
		}

		#endregion

		#region Pull

		/// <summary>
		/// Pulls changes since the stored history id, or everything when none is stored. Ids stream
		/// from DownloadIds in batches to DownloadMessages, then stale local emails are pruned and
		/// the highest history id seen is saved.
		/// </summary>
		internal override void DownloadEmails(Integration.SyncContext context)
		{
			GoogleSyncContext googleContext = context as GoogleSyncContext;
			IDatabase database = context.Database;
			IdTable table = new IdTable(database);
			try
			{
				object lastHistoryValue = database.ExecuteScalar("SELECT [renvaren_syncstate] FROM [renvaren_folder] WHERE ([renvaren_id] = ?)", new object[] { GmailRootFolderId });
				// A missing folder row or value means no history id, which makes DownloadIds do a
				// full listing.
				ulong? lastHistoryId = lastHistoryValue != null ? Convert.ToUInt64(lastHistoryValue) : (ulong?)null;
				ulong newHistoryId = lastHistoryId.GetValueOrDefault();
				// DownloadIds is a lazy iterator, so no Gmail call or rs_gmailid work happens
				// until the foreach below pulls items.
				var messageSource = DownloadIds(googleContext, table, lastHistoryId);
				var batchIds = new List<MessageInfo>();
				foreach (var item in messageSource)
				{
					// Cancelling returns before the pruning and the history id update, but the
					// finally block still empties rs_gmailid.
					if (context.IsSyncCanceled)
						return;
					batchIds.Add(item);
					bool shouldContinue = true;
					// DownloadMessages removes the handled entries from batchIds. It can leave
					// failed ones behind, so it is called repeatedly until the batch drops below
					// MessageGetCount (20), or until a call removes nothing. It clears the whole
					// batch when shouldContinue becomes false, which ends this loop.
					while (shouldContinue && batchIds.Count >= MessageGetCount)
					{
						int pending = batchIds.Count;
						shouldContinue = DownloadMessages(googleContext, batchIds, ref newHistoryId);
						if (batchIds.Count == pending)
							break;
					}
					if (!shouldContinue)
						break;
				}
				// Drains the leftovers, repeating only while a call succeeds and shrinks the
				// batch. For example, 7 left, then 2 left, loops once more, and if that call
				// removes nothing the loop stops.
				int remaining;
				do
					remaining = batchIds.Count;
				while (remaining > 0 && DownloadMessages(googleContext, batchIds, ref newHistoryId) && batchIds.Count < remaining);
				DeleteNonMatching(googleContext);
				// Saves only when the id moved. Stored 1000 with a maximum of 1050 seen updates
				// the row; if the update touches no row, the Gmail folder row is inserted under
				// the internal root. Stored null with nothing seen gives 0 equal to 0, so nothing
				// is written.
				if (lastHistoryId.GetValueOrDefault() != newHistoryId && database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_id] = ?", new object[] { newHistoryId, GmailRootFolderId }) == 0)
					database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_syncstate]) VALUES (?, ?, ?, 'Gmail', ?)", new object[] { Guid.NewGuid(), GmailRootFolderId, InternalRootFolderId, newHistoryId });
			}
			finally
			{
				// Drop deletes the scratch rows but keeps the table.
				table.Drop();
			}
		}

		/// <summary>
		/// Yields ids joined with their local state. It first tries the history feed from
		/// historyId, and falls back to a full listing of non-chat messages when there is no id or
		/// the history is insufficient. It sets context.FullSync, which DeleteNonMatching reads
		/// afterwards.
		/// </summary>
		IEnumerable<MessageInfo> DownloadIds(GoogleSyncContext context, IdTable idTable, ulong? historyId)
		{
			// fetch list ids of messages to sync
			context.FullSync = false;
			// Truncate also creates rs_gmailid when it does not exist yet.
			idTable.Truncate();
			if (historyId != null)
			{
				// Every incremental id goes into page 0, so the whole changed set is read back in
				// one query.
				if (DownloadModifiedIds(context, idTable, historyId.Value))
				{
					foreach (var id in idTable.Get(0))
						yield return id;
					yield break;
				}
				// Clears partial history ids before the full listing refills the table.
				idTable.Truncate();
			}
			if (context.IsSyncCanceled)
				yield break;

			// Marks the run as full, so DeleteNonMatching also removes local emails missing from
			// this listing.
			context.FullSync = true;
			var ids = new List<string>();
			int page = 0;
			foreach (var msg in context.Service.Fetch("!is:chat", IdGetCount))
			{
				if (context.IsSyncCanceled)
					yield break;
				ids.Add(msg.Id);
				// Ids are staged and yielded a page at a time. With 1234 ids, pages 0 and 1 hold
				// 500 each, and the remaining 234 are flushed as page 2 after the loop.
				if (ids.Count >= IdGetCount)
				{
					idTable.Add(ids, page);
					foreach (var item in idTable.Get(page))
						yield return item;
					ids.Clear();
					page++;
				}
			}
			if (ids.Count > 0)
			{
				idTable.Add(ids, page);
				foreach (var item in idTable.Get(page))
					yield return item;
			}
		}
		/// <summary>
		/// Collects the ids of messages changed since historyId into page 0 and returns false as
		/// soon as a history item lacks its message list. Ids repeated across history items
		/// collapse to one row because of INSERT OR IGNORE on the primary key.
		/// </summary>
		bool DownloadModifiedIds(GoogleSyncContext context, IdTable idTable, ulong historyId)
		{
			var service = context.Service;
			var query = new HistoryQuery(0);
			query.MaxResults = IdGetCount;
			query.StartHistoryId = historyId;
			foreach (var historyItem in service.FetchHistory(query))
			{
				// insufficient history
				if (historyItem.Messages == null)
				{
					// download again all (force new historyId)
					return false;
				}

				// History entries without a message id are skipped.
				IEnumerable<string> ids = historyItem.Messages.Where(m => m.Id != null).Select(m => m.Id);
				idTable.Add(ids, 0);
			}
			return true;
		}

		/// <summary>
		/// Fetches the batch from Gmail and applies each response to the matching local row.
		/// Handled entries are nulled and removed, while failed responses stay for the caller to
		/// retry. Returns false when a message older than LastDate is met or sync is cancelled, and
		/// raises newHistoryId to the largest history id seen.
		/// </summary>
		bool DownloadMessages(GoogleSyncContext context, List<MessageInfo> batchIds, ref ulong newHistoryId)
		{
			var service = context.Service;
			IDatabase database = context.Database;
			ulong hId = newHistoryId;
			bool shouldContinue = true;
			var lastDate = context.LastDate;
			List<MessageRequest> requests = new List<MessageRequest>();
			int baseIndex = 0;
			for (int i = 0; i < batchIds.Count; i++)
			{
				MessageRequest request = new MessageRequest(batchIds[i].GmailId);
				// A known local email needs only labels and history id to refresh its state. A new
				// one also needs the thread, snippet and headers to create the entity.
				if (batchIds[i].Id != null)
				{
					request.Fields = "labelIds, historyId";
				}
				else
				{
					request.Fields = "id, threadId, labelIds, snippet, historyId, payload(headers)";
				}
				requests.Add(request);

				if (requests.Count >= 20 || i == batchIds.Count - 1)
				{
					var startBaseIndex = baseIndex;
					baseIndex = i + 1;
					// Responses are mapped to batchIds by position, starting at startBaseIndex,
					// which advances for every response, failed or not.
					foreach (var message in service.FetchContent(requests))
					{
						if (context.IsSyncCanceled)
							break;

						// A response with an error is not nulled, so it stays in batchIds.
						if (string.IsNullOrEmpty(message.Error))
						{
							hId = Math.Max(hId, message.HistoryId.GetValueOrDefault());
							var info = batchIds[startBaseIndex];
							// A message gone from the server or in trash removes its local copy,
							// but only when that copy is marked local.
							if (message.ResponseCode == 404 || message.IsTrash())
							{
								if (info.IsLocal == true)
									EmailService.DeleteEmail(database, info.Id.Value);
							}
							else if (shouldContinue)
							{
								var msgDate = message.Date();
								// A dated message older than LastDate stops further creates and
								// updates for this call; undated messages pass.
								shouldContinue = msgDate == null || msgDate.Value >= lastDate;
								if (shouldContinue)
								{
									var gHistoryId = message.HistoryId != null ? message.HistoryId.ToString() : null;
									// A matching stored history id means nothing changed, so the
									// row is left as it is.
									if (info.GmailHistoryId != gHistoryId)
									{
										if (info.Id != null)
										{
											// Refreshes unread state and history id and clears the
											// modified flag, so ModifyEmails will not push this
											// change back.
											context.Database.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_modified] = 0, [renvaren_historyid] = ?, [renvaren_unread] = ? WHERE [renvaren_activityid] = ?",
												new object[] { message.HistoryId, message.IsUnread(), info.Id });
										}
										else if (!message.IsConversation())
										{
											// Conversation messages are not created locally.
											CreateEmail(context, message);
											context.Received();
										}
									}
								}
							}
							batchIds[startBaseIndex] = null;
							if (context.IsSyncCanceled)
								break;
						}

						startBaseIndex++;
					}
				}
			}

			if (shouldContinue)
			{
				// Handled entries are removed. If 20 or more remain, the 2 second sleep spaces out
				// the caller's next attempt.
				batchIds.RemoveAll(e => e == null);
				if (batchIds.Count >= MessageGetCount)
					System.Threading.Thread.Sleep(2000);
			}
			else
			{
				// Hitting the date cutoff discards the whole batch, which ends the caller's loops.
				batchIds.Clear();
			}
			newHistoryId = hId;
			return shouldContinue && !context.IsSyncCanceled;
		}

		/// <summary>
		/// Builds a new email entity from a metadata-only response: parties, dates, subject,
		/// snippet body, direction and Gmail ids. It then saves the entity and inserts its
		/// renvaren_email row.
		/// </summary>
		void CreateEmail(GoogleSyncContext context, MessageResponse message)
		{
			IDatabase database = context.Database;
			DynamicEntity email = m_repository.CreateNewInstance();
			// The entity stays untracked unless it is tied to a known thread further down.
			email.IsTracked = false;
			if (message.HasHeaders())
			{
				// Parties are filled only when headers were returned, which matches the field set
				// requested for new messages in DownloadMessages.
				AddPartyList(context, message, email, "From", EmailModel.Schema.from);
				AddPartyList(context, message, email, "To", EmailModel.Schema.to);
				AddPartyList(context, message, email, "Cc", EmailModel.Schema.cc);
				DateTime? date = message.Date();
				if (date != null)
				{
					email.TrySetValue(EmailModel.Schema.createdon, date);
					email.TrySetValue(EmailModel.Schema.modifiedon, date);
					email.TrySetValue(EmailModel.Schema.scheduledend, date);
					email.TrySetValue(EmailModel.Schema.scheduledstart, date);
					email.TrySetValue(EmailModel.Schema.actualstart, date);
					email.TrySetValue(EmailModel.Schema.actualend, date);
				}
				string subject = message.Header("Subject");
				if (subject != null)
					email.TrySetValue(email.Meta.PrimaryFieldName, subject);
			}

			// Only the snippet is stored as body, so the content status records whether a snippet
			// exists; DownloadInternal fetches the full body.
			if (string.IsNullOrEmpty(message.Snippet))
			{
				EmailModel.Schema.SetBody(email, null, default(bool?));
				email.TrySetValue(EmailModel.Schema.mimetype, null);
				email.TrySetValue(EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.None);
			}
			else
			{
				EmailModel.Schema.SetBody(email, message.Snippet, false);
				email.TrySetValue(EmailModel.Schema.mimetype, "text/plain");
				email.TrySetValue(EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.Snippet);
			}

			string messageId = message.Header("Message-ID");
			if (!string.IsNullOrEmpty(messageId))
				email.TrySetValue(EmailModel.Schema.MessageId, messageId);

			int direction = EmailModel.Schema.MessageDirection.Incoming;
			object status = EmailModel.Schema.MessageStatus.Received;
			// A message counts as outgoing only when its labels mark it as sent.
			if (message.LabelIds != null && message.IsSent())
			{
				direction = EmailModel.Schema.MessageDirection.Outgoing;
				status = EmailModel.Schema.MessageStatus.Sent;
			}
			email.TrySetValue(EmailModel.Schema.directioncode, direction);
			email.TrySetValue(EmailModel.Schema.statuscode, status);
			email.TrySetValue(EmailModel.Schema.renvaren_source, Source.Google);
			email.TrySetValue(EmailModel.Schema.renvaren_emailid, message.Id);
			email.TrySetValue(EmailModel.Schema.renvaren_threadid, message.ThreadId);

			Reference regarding = null;
			if (context.TrackThreads)
			{
				// The References header is used to find an existing tracked thread. When one is
				// found, the full body and attachments are downloaded and the parties resolved.
				regarding = EmailService.GetThreadRegardingId(database, message.Header("References"));
				if (regarding != null)
				{
					email.TrySetValue(EmailModel.Schema.regardingobjectid, regarding);
					EmailService.DownloadInternal(context, email, null, true);
					EmailService.ResolveParties(context, email);
				}
			}
			// Emails linked to a thread are tracked and not local; all others stay local and are
			// therefore candidates for DeleteNonMatching.
			email.TrySetValue(EmailModel.Schema.renvaren_islocal, regarding == null);
			email.IsTracked = regarding != null;
			EmailService.SaveEntity(database, email);
			// The side row starts with modified 0 so the freshly downloaded unread state is not
			// pushed back.
			database.ExecuteSingleNonQuery("INSERT INTO [renvaren_email] ([renvaren_activityid], [renvaren_historyid], [renvaren_modified], [renvaren_unread]) VALUES (?, ?, 0, ?)", new object[] { email.Id, message.HistoryId, message.IsUnread() });
		}

		/// <summary>
		/// Parses an address header into the entity's party list or, when the property holds no
		/// list, into its string form. If parsing throws, the raw header is kept as a single
		/// unresolved party.
		/// </summary>
		void AddPartyList(Integration.SyncContext context, MessageResponse message, DynamicEntity entity, string headerName, string propertyName)
		{
			string header = message.Header(headerName);
			if (!string.IsNullOrEmpty(header))
			{
				if (header.IndexOf('\\') >= 0)
					header = header.Replace("\\", string.Empty);
				header = RemoveQuotes(header, "\"'\"");
			}

			if (!string.IsNullOrEmpty(header))
			{
				MailAddressCollection addresses = new MailAddressCollection();
				try
				{
					// MailAddressCollection.Add parses a comma-separated address list and throws
					// on malformed input, which leads to the catch below.
					addresses.Add(header);
					if (addresses.Count > 0)
					{
						ActivityPartyList list = entity.TryGetValue<ActivityPartyList>(propertyName);
						if (list != null)
						{
							foreach (MailAddress address in addresses)
								context.AddParty(list, address.Address, address.DisplayName);
						}
						else
						{
							foreach (MailAddress address in addresses)
								EmailService.TryAddPartyAsString(entity, propertyName, address.Address, true);
						}
					}
				}
				catch (Exception)
				{
					// The fallback party keeps the raw header text together with "(unknown
					// sender)"; without a list property the header is dropped.
					ActivityPartyList list = entity.TryGetValue<ActivityPartyList>(propertyName);
					if (list != null)
						list.Add(ActivityParty.Create(default(Guid?), null, list.ParticipationType, header, "(unknown sender)"));
				}
			}
		}

		/// <summary>
		/// Strips one matching pair of surrounding characters for each character of q, checking
		/// them in order, so nested quotes are peeled from the outside in.
		/// </summary>
		static string RemoveQuotes(string from, string q)
		{
			for (int i = 0; i < q.Length; i++)
			{
				char quote = q[i];
				if (from.Length > 0 && from[from.Length - 1] == quote && from[0] == quote)
					from = from.Substring(1, from.Length - 2);
			}
			return from;
		}

		class MessageInfo
		{
			public string GmailId;
			/// <summary>
			/// History id stored in renvaren_email, compared with the response's history id to skip
			/// unchanged messages.
			/// </summary>
			public string GmailHistoryId;
			/// <summary>
			/// Local activity id, null when no local email carries this Gmail id.
			/// </summary>
			public Guid? Id;
			/// <summary>
			/// Local-only flag of the matched email, null when there is no local row.
			/// </summary>
			public bool? IsLocal;
		}

		class IdTable
		{
			/// <summary>
			/// Scratch table of the Gmail ids for the current sync. The page column lets each batch
			/// of up to 500 ids be read back joined with the local email and renvaren_email rows.
			/// </summary>
			private const string SqlCreateTable = "CREATE TABLE IF NOT EXISTS [rs_gmailid] ([gmailid] NVARCHAR(32) NOT NULL CONSTRAINT PK_rs_gmailid PRIMARY KEY, [page] INT);";
			/// <summary>
			/// {0} is the email entity table, {1} its primary key, {2} the islocal column and {3}
			/// the Gmail id column. The left joins keep ids that have no local email.
			/// </summary>
			private const string SqlSelect = "SELECT [rs_gmailid].[gmailid], [renvaren_email].[renvaren_historyid], [{0}].[{1}], [{0}].[{2}] "
									  + "FROM [rs_gmailid] "
									  + "LEFT JOIN [{0}] "
									  + "ON [rs_gmailid].[gmailid] = [{0}].[{3}] "
									  + "LEFT JOIN [renvaren_email] "
									  + "ON [{0}].[{1}] = [renvaren_email].[renvaren_activityid] "
									  + "WHERE ([page] = ?);";
			/// <summary>
			/// The primary key on gmailid together with OR IGNORE drops duplicate ids silently.
			/// </summary>
			private const string SqlInsert = "INSERT OR IGNORE INTO [rs_gmailid] VALUES(?, ?);";
			private const string SqlCleanup = "DELETE FROM [rs_gmailid]";
			IDatabase m_db;

			public IdTable(IDatabase db)
			{
				m_db = db;
			}

			public void Drop()
			{
				m_db.ExecuteSingleNonQuery(SqlCleanup);
			}

			public void Truncate()
			{
				m_db.ExecuteSingleNonQuery(SqlCreateTable);
				m_db.ExecuteSingleNonQuery(SqlCleanup);
			}

			public void Add(string id, int page)
			{
				m_db.ExecuteSingleNonQuery(SqlInsert, new object[] { id, page });
			}

			/// <summary>
			/// All inserts of a page run in one transaction.
			/// </summary>
			public void Add(IEnumerable<string> ids, int page)
			{
				m_db.TransactionScope(() =>
				{
					foreach (var id in ids)
						m_db.ExecuteSingleNonQuery(SqlInsert, new object[] { id, page });
				});
			}

			public IList<MessageInfo> Get(int page)
			{
				var messages = new List<MessageInfo>();
				// Reads one page of ids together with the local email id, local flag and stored
				// history id of each.
				using (var dataReader = m_db.ExecuteReader(string.Format(SqlSelect, EmailModel.Schema.EntityName, Metadata.Entities[EmailModel.Schema.EntityName].PrimaryKeyName, EmailModel.Schema.renvaren_islocal, EmailModel.Schema.renvaren_emailid), new object[] { page }))
				{
					while (dataReader.Read())
					{
						MessageInfo msg = new MessageInfo();
						msg.GmailId = dataReader.GetString(0);
						msg.GmailHistoryId = dataReader.GetSafeString(1);

						if (!dataReader.IsDBNull(2))
							msg.Id = dataReader.GetGuid(2);
						if (!dataReader.IsDBNull(3))
							msg.IsLocal = Convert.ToBoolean(dataReader.GetValue(3));

						messages.Add(msg);
					}
				}

				return messages;
			}
		}
		#endregion

		#region Outgoing
		/// <summary>
		/// Used outside a sync: opens its own service with the account password and the shared
		/// database instance, and disposes it after sending.
		/// </summary>
		protected override bool SendInternal(DynamicEntity email)
		{
			using (GmailService service = new GmailService(m_account.Password))
				return SendInternal(service, Database.Instance, email);
		}

		/// <summary>
		/// Builds the raw message, sends it, copies the Gmail id, thread id and history id onto the
		/// entity, and returns true. Any failure other than authorization is stored as the email's
		/// error and returned as false.
		/// </summary>
		bool SendInternal(GmailService service, IDatabase database, DynamicEntity email)
		{
			bool success = true;
			try
			{
				string id, threadId;
				object rawMail;
				StringBuilder raw = new StringBuilder();

				if (email.TryGetValue(EmailModel.Schema.to, out rawMail))
					AddHeader(raw, "To", rawMail);
				if (email.TryGetValue(EmailModel.Schema.cc, out rawMail))
					AddHeader(raw, "Cc", rawMail);
				if (email.TryGetValue(EmailModel.Schema.bcc, out rawMail))
					AddHeader(raw, "Bcc", rawMail);
				// The subject is written as UTF-8 base64 in encoded-word form, so non-ASCII text
				// survives the header.
				if (email.TryGetValue(EmailModel.Schema.subject, out rawMail) && !string.IsNullOrEmpty(rawMail as string))
				{
					raw.AppendLine();
					raw.AppendFormat("Subject: =?utf-8?B?{0}?=", Convert.ToBase64String(Encoding.UTF8.GetBytes((string)rawMail)));
				}
				string contentType = email.TryGetValue<string>(EmailModel.Schema.mimetype);
				// Everything except an explicit text/plain mime type is sent as HTML.
				if (contentType == null || !contentType.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
				{
					contentType = "Content-Type: text/html;charset=utf-8";
				}
				else
				{
					contentType = "Content-Type: text/plain;charset=utf-8";
				}

				string threadMessageId = email.TryGetValue<string>(EmailModel.Schema.renvaren_threadid);
				var attachmentEntity = Metadata.GetDefaultEmailAttachmentEntity();
				DynamicEntityCollection<DynamicEntity> attachmentCollection = attachmentEntity == null ? null : email.GetChildren<DynamicEntity>(attachmentEntity.Name, Metadata.GetAttachmentParentProperty(attachmentEntity));
				// Without attachments the message is a single part built in memory; otherwise a
				// multipart message is streamed through a temporary file.
				if (attachmentCollection == null || attachmentCollection.Count == 0)
				{
					raw.AppendLine();
					raw.Append(contentType);
					if (email.TryGetValue(EmailModel.Schema.description, out rawMail))
					{
						raw.AppendLine();
						raw.AppendLine();
						raw.Append(rawMail);
					}

					// The Gmail send call takes the raw message in URL-safe base64.
					string plain = Google.SafeBase64.ConverToUrlSafeBase64(raw.ToString());
					Message message = service.Send(threadMessageId, plain);
					id = message.Id;
					threadId = message.ThreadId;
				}
				else
				{
					string tempPath = Configuration.GetTempFilePath(email.Id.ToString() + ".elm");
					try
					{
						using (var fs = File.Open(tempPath, FileMode.Create))
						using (var sw = new StreamWriter(fs))
						{
							sw.WriteLine(raw.ToString());
							// A fresh GUID-based boundary separates the body part and each
							// attachment part.
							string boundary = "----=_NextPart_" + System.Guid.NewGuid().ToString().Replace('-', '_');
							sw.WriteLine("Content-Type: multipart/mixed;boundary=\"{0}\"", boundary);
							sw.WriteLine();
							boundary = "--" + boundary;

							if (email.TryGetValue(EmailModel.Schema.description, out rawMail))
							{
								sw.WriteLine(boundary);
								sw.WriteLine(contentType);
								sw.WriteLine("Content-Transfer-Encoding: 8bit");
								sw.WriteLine();
								sw.WriteLine(rawMail);
								sw.WriteLine();
							}

							foreach (DynamicEntity attachment in attachmentCollection)
							{
								sw.WriteLine(boundary);
								if (!attachment.TryGetValue(Metadata.GetMimeTypeProperty(attachmentEntity), out rawMail))
									rawMail = "application/octet-stream";
								object fileName;
								if (!attachment.TryGetValue(Metadata.GetFileNameProperty(attachmentEntity), out fileName))
									fileName = "unknown";
								fileName = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)fileName));
								sw.WriteLine("Content-Type: {0};name==?utf-8?B?{1}?=", rawMail, fileName);
								sw.WriteLine("Content-Transfer-Encoding: base64");

								object cId = attachment.Id;
								string cIdString = attachment.TryGetValue<string>(Metadata.GetAttachmentDisplayName(attachmentEntity));
								// A display name of the form cid:xyz provides the Content-ID xyz,
								// so inline references in an HTML body can point at the part;
								// otherwise the attachment id is used.
								if (!string.IsNullOrEmpty(cIdString) && cIdString.StartsWith("cid:", StringComparison.Ordinal))
									cId = cIdString.Substring(4);
								sw.WriteLine("Content-ID: <{0}>", cId);

								sw.WriteLine("Content-Disposition: attachment;filename==?utf-8?B?{0}?=", fileName);
								sw.WriteLine();
								// The attachment bytes are streamed as base64 straight from the
								// blob store into the file.
								BlobStore.CopyBlobBase64(Configuration.Instance, attachment.EntityName, attachment.Id, sw);
								sw.WriteLine();
								sw.WriteLine();
							}
						}

						using (Stream stream = File.OpenRead(tempPath))
						{
							Message message = service.SendStream(threadMessageId, stream);
							id = message.Id;
							threadId = message.ThreadId;
						}
					}
					finally
					{
						// The temporary file is removed whether or not sending succeeded.
						File.Delete(tempPath);
					}
				}

				email.TrySetValue(EmailModel.Schema.directioncode, EmailModel.Schema.MessageDirection.Outgoing);
				email.TrySetValue(EmailModel.Schema.statuscode, EmailModel.Schema.MessageStatus.Sent);
				email.TrySetValue(EmailModel.Schema.renvaren_emailid, id);
				email.TrySetValue(EmailModel.Schema.renvaren_threadid, threadId);
				email.TrySetValue(EmailModel.Schema.renvaren_statuscode, EmailStatusCode.Sent);

				var request = new MessageRequest(id);
				request.Fields = "historyId";
				// A second request fetches the history id of the sent message, so the next pull
				// sees it as unchanged.
				var result = service.FetchContent(request);
				email.TrySetValue(EmailModel.Schema.renvaren_historyid, result.HistoryId);
			}
			catch (Exception e)
			{
				// Authorization failures propagate to the caller. Every other failure is recorded
				// in renvaren_email and reported as a false return value.
				if (e is UnauthorizedException)
					throw;
				// Ensures the side row exists before the error is written to it.
				database.ExecuteSingleNonQuery("INSERT OR IGNORE INTO [renvaren_email] ([renvaren_activityid]) VALUES (?)", new object[] { email.Id });
				database.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_error] = ? WHERE [renvaren_activityid] = ?", new object[] { e.Message, email.Id });
				success = false;
				Integration.Synchronization.LogException(e);
			}

			return success;
		}

		/// <summary>
		/// Writes one recipient header from either a party list or a parsed string, with parties
		/// separated by commas. Empty lists write nothing.
		/// </summary>
		void AddHeader(StringBuilder raw, string header, object objList)
		{
			IList list = (objList as ActivityPartyList) ?? ActivityParty.ParseStringList(objList as string);
			if (list == null || list.Count == 0)
				return;
			// Only headers after the first are preceded by a line break.
			if (raw.Length > 0)
				raw.AppendLine();
			raw.Append(header);
			raw.Append(": ");
			AddParty(raw, (ActivityParty)list[0]);
			for (int i = 1; i < list.Count; i++)
			{
				raw.Append(", ");
				AddParty(raw, (ActivityParty)list[i]);
			}
		}

		/// <summary>
		/// A party "Ann" at a@x is written as =?utf-8?B?QW5u?= &lt;a@x&gt;.
		/// </summary>
		void AddParty(StringBuilder raw, ActivityParty party)
		{
			var addr = TryResolveEmailAddress(party);
			// The exception aborts the whole send and is recorded as the email's error by
			// SendInternal.
			if (string.IsNullOrEmpty(addr))
				throw new Exception(string.Format("Email for {0} '{1}' not found.\n[{2}]", Localization.Get(party.EntityName), party.PrimaryName, party.Id));
			if (!string.IsNullOrEmpty(party.PrimaryName))
				raw.AppendFormat("=?utf-8?B?{0}?= ", Convert.ToBase64String(Encoding.UTF8.GetBytes(party.PrimaryName)));
			raw.AppendFormat("<{0}>", addr);
		}
		#endregion

		/// <summary>
		/// Fetches the message's part tree and walks it depth first to pick the body and register
		/// attachment shells. Gmail body data is URL-safe base64 and is decoded at the end.
		/// </summary>
		internal static void DownloadInternal(GoogleSyncContext context, DynamicRepository attachmentsRepo, DynamicEntity email, out string body, out string mimeType, List<DynamicEntity> attachmentList)
		{
			var service = context.Service;
			body = null;
			mimeType = null;
			string gmailId = email.TryGetValue<string>(EmailModel.Schema.renvaren_emailid);
			var request = new MessageRequest(gmailId);
			request.Fields = "payload(headers, filename, mimeType, body, parts(headers, filename, mimeType, body, parts))";
			var fullMessage = service.FetchContent(request);

			Stack<MessagePart> parts = new Stack<MessagePart>();
			parts.Push(fullMessage.Payload);
			while (parts.Count > 0)
			{
				var part = parts.Pop();
				var mime = part.MimeType;
				// A text/plain part is taken only while no body is set, but text/html always
				// overwrites. For alternative parts [plain, html], plain is set first and html
				// then replaces it.
				if (body == null && "text/plain".Equals(mime, StringComparison.OrdinalIgnoreCase))
				{
					mimeType = mime;
					body = part.Body.Data;
				}
				else if ("text/html".Equals(mime, StringComparison.OrdinalIgnoreCase))
				{
					mimeType = mime;
					body = part.Body.Data;
				}
				else if (mime != null && mime.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && part.Parts != null)
				{
					// Children are pushed in reverse so they pop in document order.
					for (int i = part.Parts.Count - 1; i >= 0; i--)
						parts.Push(part.Parts[i]);
				}
				else if (attachmentsRepo != null)
				{
					var attachment = SaveAttachmentShell(context.Database, attachmentsRepo, email, gmailId, part.Body.AttachmentId, part.Header("Content-ID"), part.FileName, part.Body.Size.GetValueOrDefault(), part.MimeType, Source.Google);
					attachmentList.Add(attachment);
				}
			}

			if (!string.IsNullOrEmpty(body))
				body = Google.SafeBase64.ConverFromUrlSafeBase64(body);
		}

		/// <summary>
		/// Converts Gmail's URL-safe base64 attachment data to standard base64 before decoding it
		/// to bytes.
		/// </summary>
		protected override byte[] DownloadAttachment(string emailId, string attachmentId)
		{
			using (GmailService service = new GmailService(m_account.Password))
				return Convert.FromBase64String(Google.SafeBase64.ConverUrlSafeBase64ToBase64(service.FetchAttachment(emailId, attachmentId).Data));
		}

		/// <summary>
		/// Sets read state on the server directly through the UNREAD label, using a short-lived
		/// service.
		/// </summary>
		protected override void SetStatusInternal(string emailid, bool unread)
		{
			using (var service = new GmailService(m_account.Password))
			{
				ModifyMessageRequest request = new ModifyMessageRequest(emailid);
				if (unread)
					request.AddLabelIds = UnreadLabel;
				else
					request.RemoveLabelIds = UnreadLabel;
				service.Modify(request);
			}
		}

		/// <summary>
		/// Deletes Google-sourced, local-only emails that are older than LastDate. During a full
		/// sync it also deletes those absent from the server listing. The change log, renvaren_email
		/// and entity rows are deleted in one transaction, child tables first, because the
		/// sub-selects depend on the entity rows that are deleted last.
		/// </summary>
		void DeleteNonMatching(GoogleSyncContext context)
		{
			// {0} is the Gmail id column, {1} the local flag, {2} the source and {3} the scheduled
			// start. A row qualifies only when it has a Gmail id, is local, and has no source or
			// the Google source.
			string where = @"(([{0}] IS NOT NULL) AND ([{1}] = 1) AND ([{2}] IS NULL OR [{2}] = ?) AND (([{3}] < ?)";
			if (context.FullSync)
				where += @" || ([{0}] NOT IN (SELECT [gmailid] FROM [rs_gmailid]))";
			where += @"))";
			where = string.Format(where, EmailModel.Schema.renvaren_emailid, EmailModel.Schema.renvaren_islocal, EmailModel.Schema.renvaren_source, EmailModel.Schema.scheduledstart);

			var database = context.Database;
			// Source.Google and LastDate are the parameters for the placeholders in the where
			// clause.
			database.TransactionScope(() =>
			{
				database.ExecuteNonQuery(string.Format(@"DELETE FROM [rs_changelog] WHERE ([id] IN (SELECT [{0}] FROM [{2}] WHERE {1}));
					DELETE FROM [renvaren_email] WHERE ([renvaren_activityid] IN (SELECT [{0}] FROM [{2}] WHERE {1}));
					DELETE FROM [{2}] WHERE {1}",
					Metadata.Entities[EmailModel.Schema.EntityName].PrimaryKeyName, where, EmailModel.Schema.EntityName),
					Source.Google, context.LastDate);
			});
		}
	}
}
