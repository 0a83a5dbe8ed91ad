/*
 * Keeps a local email store in step with an Exchange mailbox through the EWS managed API, and
 * sends local emails through it. Folder structure goes into renvaren_folder. New messages become
 * email entities plus renvaren_email and renvaren_folderitem rows. Local read-flag and move
 * changes are pushed back to the server. DownloadEmails queues one SyncJob per email folder and
 * runs them on up to three threads that take jobs from a shared queue. Each job pages through
 * SyncFolderItems from the folder's stored sync state, does all database writes under one shared
 * dbLock, and saves the new state after each page. The first error stops the workers and is
 * rethrown once they finish; after a clean run Cleanup merges duplicate emails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;

using Microsoft.Exchange.WebServices.Data;

using Renvaren.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Integration;

using Folder = MobileCrm.Data.Integration.Folder;


namespace MobileCrm.Data.Exchange
{
	using ChangeType = Microsoft.Exchange.WebServices.Data.ChangeType;
	#region ExchangeEmailService
	class ExchangeEmailService : EmailService
	{
        /// <summary>
        /// Page size passed to SyncFolderItems. Execute requests another page while the last one
        /// came back exactly this full, so 1200 pending changes arrive as pages of 500, 500 and
        /// 200.
        /// </summary>
        private const int SyncItemsPageSize = 500;

        /// <summary>
        /// Built once in the static constructor and only read afterwards, so every SyncJob on every
        /// thread can pass the same instances to the service.
        /// </summary>
        private static PropertySet FolderProperties = null;
        private static PropertySet BodyProperties = null;
        private static PropertySet BodyAndAttachmentsProperties = null;
        private static PropertySet EmailCreatedProperties = null;
        private static PropertySet EmailCreatedProperties2013 = null;
        private static PropertySet EmailProperties = null;
        private static PropertySet EmailProperties2013 = null;
        private static PropertySet InternetMessageIdProperty = null;

        private PropertySet m_emailProperties;

        /// <summary>
        /// Parallel arrays: WellKnownFolders[i] is bound on the server, and WellKnownFolderIds[i]
        /// is the renvaren_id of the local row that holds that root's folder sync state.
        /// </summary>
        private static WellKnownFolderName[] WellKnownFolders = new[] { WellKnownFolderName.Notes, WellKnownFolderName.MsgFolderRoot };
        private static string[] WellKnownFolderIds = new[] { "db08f92b-1388-4d82-b8ff-03cb409c8d27", "ed6caeaa-1553-40c4-a519-986a19ff0f24" };

        /// <summary>
        /// Guards m_threadCounter, m_nActiveThreads, the syncJobs queue, m_syncException and the
        /// per-context counters that Downloader merges.
        /// </summary>
        private object m_lock = new object();
        private int m_threadCounter = 0;
        private int m_nActiveThreads = 0;
        private Queue<SyncJob> syncJobs;
        /// <summary>
        /// Read by each worker before it takes the next job, and set under m_lock when a job fails,
        /// so the remaining workers stop after their current job.
        /// </summary>
        private volatile bool m_bStop = false;
        private Exception m_syncException = null;
        /// <summary>
        /// Created fresh for each DownloadEmails run and notified by the Downloader that brings
        /// m_nActiveThreads back to zero.
        /// </summary>
        private Signal m_downloadCompleted = null;

        /// <summary>
        /// EmailCreatedProperties is the small set requested with each sync page, to decide whether
        /// an item needs downloading. EmailProperties is the full set loaded for items that will be
        /// stored. Each 2013 variant copies its base set and adds IconIndex, which GetItemFlags
        /// reads only on 2013 or later servers.
        /// </summary>
        static ExchangeEmailService()
        {
            ExchangeEmailService.FolderProperties = new PropertySet();
            ExchangeEmailService.FolderProperties.Add(FolderSchema.DisplayName);
            ExchangeEmailService.FolderProperties.Add(FolderSchema.ParentFolderId);

            ExchangeEmailService.BodyProperties = new PropertySet();
            ExchangeEmailService.BodyProperties.Add(ItemSchema.Body);

            ExchangeEmailService.BodyAndAttachmentsProperties = new PropertySet();
            ExchangeEmailService.BodyAndAttachmentsProperties.Add(ItemSchema.Body);
            ExchangeEmailService.BodyAndAttachmentsProperties.Add(ItemSchema.Attachments);

            ExchangeEmailService.EmailCreatedProperties = new PropertySet();
            ExchangeEmailService.EmailCreatedProperties.Add(ItemSchema.DateTimeCreated);
            ExchangeEmailService.EmailCreatedProperties.Add(EmailMessageSchema.InternetMessageId);
            ExchangeEmailService.EmailCreatedProperties.Add(EmailMessageSchema.IsRead);

            ExchangeEmailService.EmailCreatedProperties2013 = new PropertySet(ExchangeEmailService.EmailCreatedProperties);
            ExchangeEmailService.EmailCreatedProperties2013.Add(ItemSchema.IconIndex);

            ExchangeEmailService.EmailProperties = new PropertySet();
            ExchangeEmailService.EmailProperties.Add(ItemSchema.DateTimeCreated);
            ExchangeEmailService.EmailProperties.Add(EmailMessageSchema.From);
            ExchangeEmailService.EmailProperties.Add(EmailMessageSchema.ToRecipients);
            ExchangeEmailService.EmailProperties.Add(EmailMessageSchema.CcRecipients);
            ExchangeEmailService.EmailProperties.Add(EmailMessageSchema.BccRecipients);
            ExchangeEmailService.EmailProperties.Add(ItemSchema.Subject);
            ExchangeEmailService.EmailProperties.Add(ItemSchema.IsFromMe);
            ExchangeEmailService.EmailProperties.Add(EmailMessageSchema.IsRead);
            ExchangeEmailService.EmailProperties.Add(ItemSchema.HasAttachments);
            ExchangeEmailService.EmailProperties.Add(ItemSchema.DateTimeReceived);
            ExchangeEmailService.EmailProperties.Add(ItemSchema.DateTimeSent);
            ExchangeEmailService.EmailProperties.Add(EmailMessageSchema.InternetMessageId);
            ExchangeEmailService.EmailProperties.Add(EmailMessageSchema.References);

            ExchangeEmailService.EmailProperties2013 = new PropertySet(ExchangeEmailService.EmailProperties);
            ExchangeEmailService.EmailProperties2013.Add(ItemSchema.TextBody);
            // Limits the TextBody returned with each loaded message to 200, so CreateEmail stores
            // a short snippet with content status Snippet instead of the full body.
            ExchangeEmailService.EmailProperties2013.MaximumBodySize = 200;
            ExchangeEmailService.EmailProperties2013.Add(ItemSchema.IconIndex);

            ExchangeEmailService.InternetMessageIdProperty = new PropertySet();
            ExchangeEmailService.InternetMessageIdProperty.Add(EmailMessageSchema.InternetMessageId);
        }

        /// <summary>
        /// Builds an ExchangeSyncContext from the database alone; the constructor then picks the
        /// property set from that context's server version.
        /// </summary>
        internal static ExchangeEmailService CreateInstance(IDatabase db)
        {
            return new ExchangeEmailService(ExchangeSyncContext.CreateInstance(db, null, null));
        }

		/// <summary>
		/// Servers at Exchange2013 or later get EmailProperties2013, with its text snippet and
		/// IconIndex; older servers get the base set.
		/// </summary>
		private ExchangeEmailService(ExchangeSyncContext context)
		{
			if (context.Version >= ExchangeVersion.Exchange2013)
			{
				this.m_emailProperties = ExchangeEmailService.EmailProperties2013;
			}
			else
			{
				this.m_emailProperties = ExchangeEmailService.EmailProperties;
			}
		}

		/// <summary>
		/// The service instance lives only for this call; a usage record for the email entity is
		/// written under "ExchangeSync" before SyncInternal runs with the same context.
		/// </summary>
		public static void Sync(ExchangeSyncContext context)
		{
			ExchangeEmailService mbs = new ExchangeEmailService(context);
			UsageLogger.LogFeature("ExchangeSync", Integration.EmailModel.Schema.EntityName, null);
			mbs.SyncInternal(context);
		}

		internal override void SendEmail(SyncContext context, DynamicEntity email)
		{
            // The cast requires an ExchangeSyncContext; any other SyncContext subtype throws
            // InvalidCastException here.
            this.SendInternal(((ExchangeSyncContext)context).Service, context.Database, email);
		}

		/// <summary>
		/// Works as a do-while, so the reader must already be on its first row. Columns: 0 local
		/// email id, 1 server unique id, 2 modified flag, 3 unread state, and an optional 4 holding
		/// the target folder id. For each row the read state and any move go to the server, then
		/// the row's modified mark is cleared.
		/// </summary>
		internal override void ModifyEmails(SyncContext context, IDataReader reader)
		{
			ExchangeSyncContext ctx = (ExchangeSyncContext)context;
			ctx.SetTitle("Exchange: ModifyEmails");
			ExchangeService service = ctx.Service;
			IDatabase database = context.Database;

			do
			{
				Guid emailId = reader.GetGuid(0);
				string uniqueId = reader.GetString(1);
				// A NULL modified column counts as unchanged, so column 3 is only read when column
				// 2 is true.
				bool changed = !reader.IsDBNull(2) && reader.GetBoolean(2);
				string targetFolderId = null;
				// The reader has a move column only when it returns more than four fields; the
				// same test picks the UPDATE that also clears renvaren_movefolderid.
				if (reader.FieldCount > 4)
				{
					targetFolderId = reader.GetSafeString(4);
				}

				try
				{
					ctx.CheckAbort();

					EmailMessage message = EmailMessage.Bind(service, uniqueId);
					if (changed)
					{
						// Column 3 holds the unread state, so IsRead is its negation: an unread
						// value of true sends IsRead false.
						bool readFlag = reader.GetBoolean(3);
						message.IsRead = !readFlag;
						ctx.CheckAbort();
						message.Update(ConflictResolutionMode.AutoResolve);
						ctx.cntMyEmailsReadFlagChanged++;
					}
					if (targetFolderId != null)
					{
						ctx.CheckAbort();
						// The read flag is updated on the bound item first; the move then comes
						// after it, so a row with both changes counts once in each counter.
						message.Move(new FolderId(targetFolderId));
						ctx.cntMyEmailsMoved++;
					}
				}
				catch (ServiceResponseException ex)
				{
					// The item is gone on the server, so its renvaren_email row is deleted. In a
					// do-while, continue jumps to the reader.Read() condition, so the loop still
					// advances and skips the reset below.
					if (ex.ErrorCode == ServiceError.ErrorItemNotFound)
					{ // item doesn't exist
						database.ExecuteSingleNonQuery("DELETE FROM [renvaren_email] WHERE [renvaren_activityid] = ?", emailId);
						continue;
						// no point in calling ResetEmail
					}
                    // Other service errors are only logged; the row's modified mark is still
                    // cleared below, so this change is not sent again on the next run. Non-service
                    // exceptions, such as from CheckAbort, leave the loop.
                    Integration.Synchronization.LogException(ex);
				}
				string sql = "UPDATE [renvaren_email] SET [renvaren_modified] = 0 WHERE [renvaren_activityid] = ?";
				if (reader.FieldCount > 4)
				{
					sql = "UPDATE [renvaren_email] SET [renvaren_modified] = 0, [renvaren_movefolderid] = NULL WHERE [renvaren_activityid] = ?";
				}
				database.ExecuteSingleNonQuery(sql, emailId);
			} while (reader.Read());
		}

		internal override void DownloadEmails(SyncContext context)
		{
			ExchangeSyncContext exchangeContext = (ExchangeSyncContext)context;

			// When the configured Exchange version is 1, the folder tree comes from the two
			// well-known roots below; higher versions read their folders through
			// ExchangeFolderService in LoadFolders.
			if (Configuration.Instance.Exchange.Version == 1)
			{
				this.DownloadFolders(exchangeContext);
			}
			this.DownloadEmails(exchangeContext);
		}

		/// <summary>
		/// For each well-known root, this binds the server folder and upserts its row. It then
		/// reads the root's stored folder sync state, asks SyncFolders for the changes since that
		/// state, applies them, and stores the new state under the matching WellKnownFolderIds key.
		/// </summary>
		private void DownloadFolders(ExchangeSyncContext context)
		{
			context.SetTitle("Exchange: Folders");
			ExchangeService service = context.Service;
			IDatabase database = context.Database;

			for (int i = 0; i < WellKnownFolders.Length; i++)
			{
				var mailboxId = WellKnownFolders[i];
				var folderId = WellKnownFolderIds[i];

				var f = Microsoft.Exchange.WebServices.Data.Folder.Bind(service, mailboxId, FolderProperties);
				CreateOrUpdateFolder(database, f);

				var state = (string)database.ExecuteScalar("SELECT [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_id] = ?", folderId);
				ChangeCollection<FolderChange> changes = null;

				try
				{
					changes = service.SyncFolders(f.Id, FolderProperties, state);
				}
				catch (ServiceResponseException exception)
				{
					// Only a rejected sync state is handled here. State is reset to null so that
					// the full resync below is treated as new and its state is always written.
					if (exception.ErrorCode != ServiceError.ErrorInvalidSyncStateData)
						throw;

					state = null;
					changes = service.SyncFolders(f.Id, FolderProperties, null);
				}

				// Create and Update both upsert by server id; Delete removes the row by server id.
				// Any other change type throws and ends the whole folder download.
				foreach (var change in changes)
				{
					switch (change.ChangeType)
					{
						case ChangeType.Create:
						case ChangeType.Update:
							{
								CreateOrUpdateFolder(database, change.Folder);
								break;
							}
						case ChangeType.Delete:
							{
								database.ExecuteSingleNonQuery("DELETE FROM [renvaren_folder] WHERE [renvaren_id] = ?", change.FolderId.UniqueId);
								break;
							}
						default:
							{
								throw new Exception(string.Format("Invalid exchange folder change type '{0}'.", change.ChangeType));
							}
					}
				}

				// The state row is written only when the state differs. If no row with this key
				// exists yet, one is inserted under InternalRootFolderId with the enum name as
				// display name; LoadFolders skips rows with that parent, so state-holder rows are
				// never synced as mail folders.
				if (state != changes.SyncState)
				{
					int rows = database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_id] = ?", changes.SyncState, folderId);
					if (rows == 0)
					{
						database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_syncstate]) VALUES (?, ?, ?, ?, ?)", Guid.NewGuid(), folderId, InternalRootFolderId, mailboxId.ToString(), changes.SyncState);
					}
				}
			}
		}

		/// <summary>
		/// Upserts by server id: parent and display name are updated when the row exists; otherwise
		/// a row with a new local guid and a NULL sync state is inserted, so its first item sync
		/// starts from scratch.
		/// </summary>
		private void CreateOrUpdateFolder(IDatabase database, Microsoft.Exchange.WebServices.Data.Folder folder)
		{
			int rows = database.ExecuteNonQuery("UPDATE [renvaren_folder] SET [renvaren_parentid] = ?, [renvaren_displayname] = ? WHERE [renvaren_id] = ?", folder.ParentFolderId.UniqueId, folder.DisplayName, folder.Id.UniqueId);
			if (rows == 0)
			{
				database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folder] ([renvaren_folderid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_syncstate]) VALUES (?, ?, ?, ?, NULL)", Guid.NewGuid(), folder.Id.UniqueId, folder.ParentFolderId.UniqueId, folder.DisplayName);
			}
		}

		/// <summary>
		/// Because of the Conditional attribute, calls to this method are compiled only when
		/// __REPORT_DOWNLOADER_DETAILS__ is defined.
		/// </summary>
		[Conditional("__REPORT_DOWNLOADER_DETAILS__")]
		private void LogDetails(string fmt, params object[] args)
		{
		}

		/// <summary>
		/// Worker thread body. It registers in m_nActiveThreads and then takes jobs from the shared
		/// queue until the queue is empty or m_bStop is set. After each job it adds the job's
		/// counters to the context. The thread that brings the active count back to zero notifies
		/// m_downloadCompleted.
		/// </summary>
		private void Downloader()
		{
			lock (m_lock)
			{
				int threadid = m_threadCounter++;
				m_nActiveThreads++;
			}
			while (!m_bStop)
			{
				SyncJob job = null;
				try
				{
					lock (m_lock)
					{
						// An empty or missing queue ends this worker normally; the break leaves
						// the while loop and goes on to the deregistration below.
						if (syncJobs == null || (syncJobs.Count == 0))
							break;
						job = syncJobs.Dequeue();
						job.downloadStart = Environment.TickCount;
					}
					// Runs outside m_lock so that jobs contact the server in parallel; each job
					// serializes its own database writes on SyncJobContext.dbLock.
					job.Execute();
					lock (m_lock)
					{
						ExchangeSyncContext ctx = job.ctx.context;
						ctx.cntEmailsAdded += job.cntAdded;
						ctx.cntEmailsDeleted += job.cntDeleted;
						ctx.cntEmailsReadFlagChanged += job.cntReadFlagChanged;
						ctx.cntEmailsFlagsUpdated += job.cntFlagsUpdated;
					}
				}
				catch (Exception e)
				{
					lock (m_lock)
					{
						// Only the first failure is kept; it is wrapped with the folder's display
						// name when a job had been dequeued. Setting m_bStop lets the other
						// workers finish their current job and then exit.
						if (m_syncException == null)
						{
							m_syncException = job == null ? e : new Exception("Exception while downloading emails for folder " + job.Name, e);
						}
						m_bStop = true;
					}
				}
			}

			lock (m_lock)
			{
				// The decrement and the zero test happen under the same lock, so exactly one
				// thread sees the count reach zero and notifies.
				int count = --m_nActiveThreads;
				if (count == 0)
				{
					m_downloadCompleted.Notify();
				}
			}
		}

		/// <summary>
		/// Builds the job queue, runs the workers and blocks until they signal, then rethrows any
		/// stored failure. On success it runs Cleanup with the same folder-item setting the jobs
		/// used.
		/// </summary>
		private void DownloadEmails(ExchangeSyncContext context)
		{
			context.SetTitle("Exchange: Emails");
			IDatabase database = context.Database;
			IList<Folder> folders = this.LoadFolders(context);
			SyncJobContext jobContext = new SyncJobContext(context);
			this.syncJobs = new Queue<SyncJob>();
			this.m_downloadCompleted = new Signal();
			int jobId = 0;
			// Only folders whose inherited sync type includes Items and whose class is Email get a
			// job; ids count up from 0 in folder order.
			foreach (Folder folder in folders)
			{
				if (folder.InheritedSyncType.HasFlag(SyncType.Items) && folder.Class == FolderClass.Email)
				{
					this.syncJobs.Enqueue(new SyncJob(jobId++, jobContext, folder));
				}
			}

			int maxThreads = 3;
			// One thread per job up to three: five jobs start 3 threads, two jobs start 2, and
			// zero jobs start none and skip the wait.
			int threadCount = maxThreads > this.syncJobs.Count ? this.syncJobs.Count : maxThreads;
			if (threadCount > 0)
			{
				for (int i = 0; i < threadCount; i++)
				{
					new Thread(new ThreadStart(this.Downloader)).Start();
				}
				this.m_downloadCompleted.Wait();
			}

			if (this.m_syncException != null)
			{
				// A failed download throws before Cleanup, so duplicates are merged only after a
				// run without errors.
				throw this.m_syncException;
			}
			Cleanup(database, jobContext.useFolderItems);
		}

		/// <summary>
		/// Settings computed once per download and shared by every SyncJob, plus dbLock, which
		/// every job holds while it touches the database.
		/// </summary>
		private class SyncJobContext
		{
			public ExchangeSyncContext context = null;
			public bool firstEmail = false;
			public string sqlGetEmailId = null, sqlGetLocalEmailId = null;
            public string emailPrimaryKey;
			public bool useFolderItems = false;
			public object dbLock = new object();
			public int daysToSync = 0;
			public DateTime lastDate = new DateTime();
			public PropertySet props = null;
            public PropertySet m_emailProperties = null;
            public DynamicRepository repository = null;
			public SyncJobContext(ExchangeSyncContext context)
			{
				this.context = context;
				// Measured once, before any job runs. While it is true, Execute adds every
				// qualifying new item without looking for an existing local record.
				firstEmail = context.Database.IsTableEmpty(Integration.EmailModel.Schema.EntityName);
				// Exchange version above 1 means folder membership is kept in renvaren_folderitem;
				// this also decides which folder id CreateEmail receives.
				useFolderItems = Configuration.Instance.Exchange.Version > 1;
				emailPrimaryKey = Metadata.Entities[Integration.EmailModel.Schema.EntityName].PrimaryKeyName;
                sqlGetEmailId = Integration.EmailModel.Query.GetSqlEmailByLocalId(false);
				sqlGetLocalEmailId = Integration.EmailModel.Query.GetSqlEmailByLocalId(true);
				props = EmailCreatedProperties;
                if (context.Version >= ExchangeVersion.Exchange2013)
                {
					props = EmailCreatedProperties2013;
                }
                // Passed as the days argument of SyncFolderItems; older servers get 0.
                daysToSync = context.Version >= ExchangeVersion.Exchange2013 ? context.DaysToSync : 0;
                // Created items whose DateTimeCreated is earlier than this date are ignored by
                // Execute.
                lastDate = context.LastDate;
                if (context.Version >= ExchangeVersion.Exchange2013)
                {
					this.m_emailProperties = EmailProperties2013;
                }
                else
                {
					this.m_emailProperties = EmailProperties;
                }
                this.repository = DynamicRepository.GetInstance(Integration.EmailModel.Schema.EntityName, null, false);
			}
		}

		/// <summary>
		/// Downloads one folder's item changes. It keeps its own service from DupService, the
		/// shared database, and per-job counters that Downloader adds into the context after
		/// Execute returns.
		/// </summary>
		private class SyncJob
		{
			private Folder folder = null;
			public SyncJobContext ctx = null;
			private ExchangeService service = null;
			private IDatabase database = null;
			public int downloadStart = 0;
			public int id = 0;
			private bool hasMessageIdField = false;
			public int cntAdded = 0, cntDeleted = 0, cntReadFlagChanged = 0, cntFlagsUpdated = 0;
			public SyncJob(int id, SyncJobContext ctx, Folder folder)
			{
				this.id = id;
				this.ctx = ctx;
				this.folder = folder;
				this.service = ctx.context.DupService();
				this.database = ctx.context.Database;
				// Read once per job; IsSynchronizedByServer checks for duplicates by message id
				// only when this is true.
				this.hasMessageIdField = Integration.EmailModel.IsEmailPropertyEnabled(Integration.EmailModel.Schema.MessageId);
			}
			public string Name
			{
				get { return this.folder.DisplayName; }
			}
			/// <summary>
			/// Repeats until a page is shorter than SyncItemsPageSize. Each page is fetched, then
			/// its changes are applied in one transaction under dbLock. The full properties of new
			/// items are loaded from the server outside the lock, then saved in a second
			/// transaction. Last, the page's sync state is stored.
			/// </summary>
			public void Execute()
			{
				int start = Environment.TickCount;
				ChangeCollection<ItemChange> changes;
				do
				{
					try
					{
						start = Environment.TickCount;
						// The folder's stored state is passed as the starting point; a null state
						// makes the server report every item in the folder as created.
						changes = service.SyncFolderItems(new FolderId(folder.Id), ctx.props, null, SyncItemsPageSize, ctx.daysToSync, SyncFolderItemsScope.NormalItems, folder.SyncState);
						ctx.context.CheckAbort();
					}
					catch (ServiceResponseException exception)
					{
						if (exception.ErrorCode == ServiceError.ErrorFolderNotFound)
						{
							lock (ctx.dbLock)
							{
								// The folder no longer exists on the server, so its row is deleted
								// by server id and the break leaves the do-while, ending this job
								// without an error.
								database.ExecuteSingleNonQuery("DELETE FROM [renvaren_folder] WHERE [renvaren_id] = ?", folder.Id);
							}
							break;
						}
						else if (exception.ErrorCode == ServiceError.ErrorInvalidSyncStateData)
						{
							// A rejected state is cleared and the page is requested again from
							// scratch; a failure in this second call is not caught and reaches
							// Downloader.
							folder.SyncState = null;
							ctx.context.CheckAbort();
							changes = service.SyncFolderItems(new FolderId(folder.Id), ctx.props, null, SyncItemsPageSize, ctx.daysToSync, SyncFolderItemsScope.NormalItems, null);
						}
						else
						{
							throw;
						}
					}

					var items = new List<Item>();
					var meetingRequests = new List<Item>();
					var meetingResponses = new List<Item>();

					start = Environment.TickCount;
					ctx.context.CheckAbort();
					if (changes.Count > 0)
					{
						lock (ctx.dbLock)
						{
							using (ITransaction tr = database.BeginTransaction())
							{
								foreach (ItemChange change in changes)
								{
									EmailMessage message = (change.Item) as EmailMessage;
									// Create and Update are handled only for EmailMessage items,
									// which include meeting requests and responses. ReadFlagChange
									// and Delete are handled whatever the item type.
									if (message != null || change.ChangeType == ChangeType.ReadFlagChange || change.ChangeType == ChangeType.Delete)
									{
										string itemUniqueId = change.ItemId.UniqueId;
										switch (change.ChangeType)
										{
											case ChangeType.Update:
												// Only non-zero flags are written, and the counter
												// rises only when UpdateMessageFlags reports a
												// change.
												int flags = ExchangeEmailService.GetItemFlags(change.Item);
												if (flags != 0 && EmailService.UpdateMessageFlags(database, itemUniqueId, flags))
												{
													++cntFlagsUpdated;
												}
												break;
											case ChangeType.Create:
												// Meeting requests and responses go into their own
												// lists because they are loaded with extra
												// properties below.
												if (change.Item.DateTimeCreated >= ctx.lastDate && !IsSynchronizedByServer(change.Item))
												{
													List<Item> targetList = items;
													if (change.Item is MeetingRequest)
													{
														targetList = meetingRequests;
													}
													else if (change.Item is MeetingResponse)
													{
														targetList = meetingResponses;
													}

													if (ctx.firstEmail)
													{
														targetList.Add(change.Item);
													}
													else
													{
														// The same query is tried with the server unique id
														// and then with the InternetMessageId. A match by
														// message id gets this item's unique id written onto
														// the existing record.
														object emailId = database.ExecuteScalar(ctx.sqlGetEmailId, itemUniqueId);
														if (emailId == null)
														{
															emailId = database.ExecuteScalar(ctx.sqlGetEmailId, message.InternetMessageId);
															if (emailId != null)
															{
																database.ExecuteNonQuery(Integration.EmailModel.Query.SqlUpdateEmailByIdWithLocalState, itemUniqueId, emailId);
															}
														}
														if (emailId == null)
														{
															// Prevents adding the same unique id twice within
															// one page.
															if (!targetList.Any(f => f.Id.UniqueId == itemUniqueId))
															{
																targetList.Add(change.Item);
															}
														}
														else
														{
															// The item already exists locally, so only its
															// folder link is refreshed. The INSERT OR IGNORE
															// leaves an existing renvaren_email row untouched
															// and otherwise creates one with the item's unread
															// state and flags.
															if (ctx.useFolderItems)
															{
																ExchangeEmailService.UpdateEmailFolderItem(database, folder.FolderId, emailId);
															}
															EmailMessage receivedMessage = (change.Item) as EmailMessage;
															if (receivedMessage != null)
															{
																int receivedFlags = ExchangeEmailService.GetItemFlags(receivedMessage);
																bool unread = !receivedMessage.IsRead;
																database.ExecuteSingleNonQuery("INSERT OR IGNORE INTO [renvaren_email] (renvaren_activityid, renvaren_modified, renvaren_unread, renvaren_flags) VALUES (?, 0, ?, ?)", emailId, unread, receivedFlags);
															}
														}
													}
												}
												break;
											case ChangeType.ReadFlagChange:
												// The inverse unread value is written only when a
												// local record matches; the counter rises only then.
												if (ExchangeEmailService.ChangeItemReadFlag(database, this.ctx.sqlGetEmailId, itemUniqueId, change.IsRead))
												{
													++cntReadFlagChanged;
												}
												break;
											case ChangeType.Delete:
												if (ExchangeEmailService.DeleteItem(database, this.ctx.sqlGetLocalEmailId, this.ctx.sqlGetEmailId, itemUniqueId))
												{
													++cntDeleted;
												}
												break;
											default:
												// Throwing here ends the page before Commit, so the
												// page's changes are not committed.
												throw new Exception(string.Format("Invalid exchange item change type '{0}'.", change.ChangeType));
										}
									}
								}
								// One commit per page, so a page's local changes are written
								// together.
								tr.Commit();
							}
						}
					}

					// Gets one response per loaded item: successes and ErrorItemNotFound results.
					// AddItem throws on any other error.
					var itemErrors = new List<ServiceResponse>();

					if (items.Count > 0)
					{
						// Property loads happen outside dbLock, so other jobs can write to the
						// database while this job waits on the server.
						AddItems(folder, itemErrors, items, service, this.ctx.m_emailProperties, "emails");
					}
					if (meetingRequests.Count > 0)
					{
						var mrProperties = new PropertySet(this.ctx.m_emailProperties);
						// ICalUid is needed for CreateEmail to store the meeting's event id.
						mrProperties.Add(MeetingMessageSchema.ICalUid);
						AddItems(folder, itemErrors, meetingRequests, service, mrProperties, "meetings");
					}
					if (meetingResponses.Count > 0)
					{
						var mrProperties = new PropertySet(this.ctx.m_emailProperties);
						// Location and Start are read by CreateEmail to build the response's
						// summary body.
						mrProperties.Add(MeetingResponseSchema.Location);
						mrProperties.Add(MeetingResponseSchema.Start);
						AddItems(folder, itemErrors, meetingResponses, service, mrProperties, "responses");
					}

					// Save items
					if (itemErrors.Count > 0)
					{
						// All loaded items are saved in one transaction through a single writer
						// opened on the email table.
						lock (ctx.dbLock)
						{
							ctx.context.CheckAbort();
							start = Environment.TickCount;
							using (ITransaction tr = database.BeginTransaction())
							{
								using (IDataWriter populator = database.OpenTableOnPrimaryKey(EmailModel.Schema.EntityName, null))
								{
									foreach (var response in itemErrors)
									{
										// The item vanished between the sync page and the property
										// load, so any local copy is deleted instead of created.
										if (response.Result == ServiceResult.Error && response.ErrorCode == ServiceError.ErrorItemNotFound)
										{ // item doesn't exist
											EmailMessage msnMessage = (EmailMessage)((GetItemResponse)response).Item;
											if (ExchangeEmailService.DeleteItem(database, ctx.sqlGetLocalEmailId, ctx.sqlGetEmailId, msnMessage.Id.UniqueId))
											{
												++cntDeleted;
											}
										}
										else
										{
											EmailMessage msnMessage = (EmailMessage)((GetItemResponse)response).Item;
											ExchangeEmailService.CreateEmail(ctx.context, ctx.repository, msnMessage, ctx.useFolderItems ? folder.FolderId : (Guid?)null, populator);
											++cntAdded;
											ctx.context.Received();
										}
									}
								}
								tr.Commit();
							}
						}
					}
					// The state is stored after the page's items are committed, so a run that
					// stops before this line starts from the old state and receives the same
					// changes again. The in-memory copy feeds the next page request.
					if (folder.SyncState != changes.SyncState)
					{
						folder.SyncState = changes.SyncState;
						lock (ctx.dbLock)
						{
							database.ExecuteSingleNonQuery("UPDATE [renvaren_folder] SET [renvaren_syncstate] = ? WHERE [renvaren_folderid] = ?", folder.SyncState, folder.FolderId);
						}
					}
				}
				while (changes.Count == SyncItemsPageSize);
			}
			/// <summary>
			/// Loads itemProperties for the whole list in one batched call and passes each response
			/// to AddItem, which appends it to items.
			/// </summary>
			private void AddItems(Folder folder, List<ServiceResponse> items, List<Item> idList, ExchangeService service, PropertySet itemProperties, string message)
			{
				ctx.context.CheckAbort();
				int start = Environment.TickCount;
				var serviceResponses = service.LoadPropertiesForItems(idList, itemProperties);
				foreach (ServiceResponse response in serviceResponses)
				{
					this.AddItem(items, response, service, itemProperties);
				}
			}

			/// <summary>
			/// Appends successes and ErrorItemNotFound responses. For MailboxStoreUnavailable or
			/// TransientError, that one item is loaded once more, keeping the original response if
			/// the retry returns nothing. Any error left throws, which fails the job and stops the
			/// download.
			/// </summary>
			private void AddItem(List<ServiceResponse> items, ServiceResponse item, ExchangeService service, PropertySet properties)
			{
				if (item.Result == Microsoft.Exchange.WebServices.Data.ServiceResult.Error)
				{
					if (item.ErrorCode != ServiceError.ErrorItemNotFound)
					{
						if (item.ErrorCode == ServiceError.ErrorMailboxStoreUnavailable
							|| item.ErrorCode == ServiceError.ErrorTransientError)
						{
							item = (service.LoadPropertiesForItems(new[] { ((GetItemResponse)item).Item }, properties)).FirstOrDefault() ?? item;
						}

						if (item.Result == Microsoft.Exchange.WebServices.Data.ServiceResult.Error)
						{
							throw new ServiceResponseException(item);
						}
					}
				}
				items.Add(item);
			}

			/// <summary>
			/// Returns true when the message id already belongs to an email whose renvaren_source is
			/// not CRM. Such an email is skipped and not downloaded again. The check only runs when
			/// the message-id field is enabled.
			/// </summary>
			protected bool IsSynchronizedByServer(Item item)
			{
				bool synchronizedByServer = false;
				string messageId;
				// InternetMessageId is part of both props sets, so it is present on created items;
				// without the field enabled the check always returns false.
				if (hasMessageIdField && item.TryGetProperty(EmailMessageSchema.InternetMessageId, out messageId))
				{
					var crmEmailId = database.ExecuteSingleScalar("SELECT 1 FROM [" + Integration.EmailModel.Schema.EntityName + "] WHERE [" + Integration.EmailModel.Schema.MessageId + "] = ? AND [" + Integration.EmailModel.Schema.renvaren_source + "] != ?", messageId, (int)Source.CRM);
					synchronizedByServer = crmEmailId != null;
				}
				return synchronizedByServer;
			}
		}

		/// <summary>
		/// First looks for a local-only record and deletes it fully through DeleteEmail. Otherwise
		/// it looks for a synced record and removes only its change-log entry and renvaren_email
		/// row. It returns false when neither exists; in both found cases the folder link is
		/// removed when the Exchange version is above 1.
		/// </summary>
		internal static bool DeleteItem(IDatabase database, string sqlGetLocalEmailId, string sqlGetEmailId, string uniqueId)
		{
			bool local = true;
			object emailid = database.ExecuteScalar(sqlGetLocalEmailId, uniqueId);
			if (emailid == null)
			{
				emailid = database.ExecuteScalar(sqlGetEmailId, uniqueId);
				if (emailid == null)
				{	// entity deleted in both sides
					return false;
				}
				local = false;
			}
			if (local)
			{
				EmailService.DeleteEmail(database, (Guid)emailid);
			}
			else
			{
				database.TransactionScope(delegate
				{
					// For a non-local email, only the change log entry and the renvaren_email row are
					// removed, together in one transaction.
					database.ExecuteNonQuery("DELETE FROM [rs_changelog] WHERE ([id] = ?);\r\nDELETE FROM [renvaren_email] WHERE ([renvaren_activityid] = ?)", (Guid)emailid);
				});
			}
			if (Configuration.Instance.Exchange.Version > 1)
			{
				database.ExecuteSingleNonQuery("DELETE FROM [renvaren_folderitem] WHERE [renvaren_itemid] = ?", emailid);
			}
			return true;
		}

		/// <summary>
		/// renvaren_unread stores the inverse of isRead, so isRead true writes 0. Returns whether a
		/// local record was found.
		/// </summary>
		internal static bool ChangeItemReadFlag(IDatabase database, string sqlGetEntityId, string uniqueId, bool isRead)
		{
			object emailid = database.ExecuteScalar(sqlGetEntityId, uniqueId);
			if (emailid != null)
			{
				database.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_unread] = ? WHERE [renvaren_activityid] = ?", isRead ? 0 : 1, emailid);
			}
			return emailid != null;
		}

		/// <summary>
		/// Bit values: 1 replied and 2 forwarded, taken from IconIndex only on 2013 or later
		/// servers and never both; 4 is OR'd in for attachments. A forwarded message with
		/// attachments gives 2 | 4 = 6; a plain unread message gives 0.
		/// </summary>
		private static int GetItemFlags(Item item)
		{
			int flags = 0;
			IconIndex iconIndex;
			if (item.Service.RequestedServerVersion >= ExchangeVersion.Exchange2013 && item.TryGetProperty(ItemSchema.IconIndex, out iconIndex))
			{
				switch (iconIndex)
				{
					case IconIndex.MailReplied:
					case IconIndex.MailSmimeSignedReplied:
					case IconIndex.MailEncryptedReplied:
						flags = 1;
						break;

					case IconIndex.MailForwarded:
					case IconIndex.MailSmimeSignedForwarded:
					case IconIndex.MailEncryptedForwarded:
						flags = 2;
						break;
				}
			}
			bool hasAttachments;
			if (item.TryGetProperty(ItemSchema.HasAttachments, out hasAttachments) && hasAttachments)
			{
				flags |= 4;
			}
			return flags;
		}

        /// <summary>
        /// For each duplicate pair, the CRM id takes over the local id in renvaren_email and
        /// renvaren_folderitem, and then the local email is deleted. All of this runs in one
        /// transaction.
        /// </summary>
        internal static void Cleanup(IDatabase db, bool useFolderItems)
        {
            using (ITransaction tr = db.BeginTransaction())
            {
                // Column 0 is the local duplicate's id and column 1 the CRM email's id; each pair
                // is merged onto the CRM id before the local email is deleted.
                using (IDataReader reader = db.ExecuteReader(Integration.EmailModel.Query.SqlGetDuplicateEmailsForCleanup))
                {
                    while (reader.Read())
                    {
                        var localId = reader.GetGuid(0);
                        var crmId = reader.GetGuid(1);

                        SafeUpdateRecord(db, "renvaren_email", "renvaren_activityid", crmId, localId);
                        if (useFolderItems)
                        {
                            SafeUpdateRecord(db, "renvaren_folderitem", "renvaren_itemid", crmId, localId);
                        }
                        db.ExecuteSingleNonQuery(Integration.EmailModel.Query.GetSqlDeleteEmailById(true, false, false), localId);
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Moves the row from the local id to the CRM id only when no row with the CRM id exists
        /// yet, so the key is never duplicated.
        /// </summary>
        private static void SafeUpdateRecord(IDatabase db, string tableName, string primaryKey, Guid crmEmail, Guid localEmail)
        {
            var ret = db.ExecuteSingleScalar("SELECT 1 FROM [" + tableName + "] WHERE [" + primaryKey + "]=?", crmEmail);
            if (ret == null)
            {
                db.ExecuteSingleNonQuery("UPDATE [" + tableName + "] SET [" + primaryKey + "] = ? WHERE [" + primaryKey + "]=?", crmEmail, localEmail);
            }
        }

        /// <summary>
        /// With an Exchange version above 1, folders come from ExchangeFolderService. Otherwise
        /// they are read from renvaren_folder, skipping the root state-holder rows, and each is
        /// marked as an email folder with SyncType.All.
        /// </summary>
        private IList<Folder> LoadFolders(ExchangeSyncContext context)
        {
            IList<Folder> folders;
            if (Configuration.Instance.Exchange.Version > 1)
            {
                folders = ExchangeFolderService.LoadEmailSyncFolders(context.Database, context.SourceId, true);
            }
            else
            {
                folders = new List<Folder>();
                using (var reader = context.Database.ExecuteReader("SELECT [renvaren_folderid], [renvaren_id], [renvaren_parentid], [renvaren_displayname], [renvaren_syncstate] FROM [renvaren_folder] WHERE [renvaren_parentid] != ?", InternalRootFolderId))
                {
                    while (reader.Read())
                    {
                        var f = new Folder();
                        f.FolderId = reader.GetGuid(0);
                        f.Id = reader.GetSafeString(1);
                        f.ParentId = reader.GetSafeString(2);
                        f.DisplayName = reader.GetSafeString(3);
                        f.Class = FolderClass.Email;
                        f.SyncType = SyncType.All;
                        f.SyncState = reader.GetSafeString(4);
                        folders.Add(f);
                    }
                }
            }
            return folders;
        }

		#region static SQL
		/// <summary>
		/// Builds a new untracked email entity from a loaded message and writes it through
		/// emailTable. It then inserts the matching renvaren_email row and, when folderId is given,
		/// a folder link. The new entity id is returned.
		/// </summary>
		private static Guid CreateEmail(ExchangeSyncContext context, DynamicRepository repository, EmailMessage message, Guid? folderId, IDataWriter emailTable)
		{
			IDatabase database = context.Database;

			DynamicEntity email = repository.CreateNewInstance();
			email.IsTracked = false;
			context.AddParty(email, Integration.EmailModel.Schema.from, message.From);
			context.AddPartyList(email, Integration.EmailModel.Schema.to, message.ToRecipients);
			context.AddPartyList(email, Integration.EmailModel.Schema.cc, message.CcRecipients);
			context.AddPartyList(email, Integration.EmailModel.Schema.bcc, message.BccRecipients);
			DateTime createdOn = message.DateTimeCreated;
			email.TrySetValue(Integration.EmailModel.Schema.createdon, createdOn);
			email.TrySetValue(Integration.EmailModel.Schema.modifiedon, createdOn);
			email.TrySetValue(Integration.EmailModel.Schema.scheduledend, createdOn);
			email.TrySetValue(Integration.EmailModel.Schema.scheduledstart, createdOn);
			// actualstart takes DateTimeSent and actualend takes DateTimeReceived; each falls back
			// to DateTimeCreated when the property is missing.
			DateTime actualStart;
			if (!message.TryGetProperty(ItemSchema.DateTimeSent, out actualStart))
			{
				actualStart = createdOn;
			}
			email.TrySetValue(Integration.EmailModel.Schema.actualstart, actualStart);
			if (!message.TryGetProperty(ItemSchema.DateTimeReceived, out actualStart))
			{
				actualStart = createdOn;
			}
			email.TrySetValue(Integration.EmailModel.Schema.actualend, actualStart);
			if (message.Subject != null)
			{
				email.TrySetValue(email.Meta.PrimaryFieldName, message.Subject);
			}
			// The version test comes first, so TextBody, which is requested only from 2013
			// servers, is never read on older ones. An empty snippet also leaves the body empty
			// with content status None.
			if (context.Version < ExchangeVersion.Exchange2013 || string.IsNullOrEmpty(message.TextBody.Text))
			{
				Integration.EmailModel.Schema.SetBody(email, null, null);
				email.TrySetValue(Integration.EmailModel.Schema.mimetype, null);
				email.TrySetValue(Integration.EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.None);
			}
			else
			{
				Integration.EmailModel.Schema.SetBody(email, message.TextBody.Text, false);
				email.TrySetValue(Integration.EmailModel.Schema.mimetype, "text/plain");
				email.TrySetValue(Integration.EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.Snippet);
			}

			int flags = GetItemFlags(message);
			string messageId;
			if (message.TryGetProperty(EmailMessageSchema.InternetMessageId, out messageId))
			{
				email.TrySetValue(Integration.EmailModel.Schema.MessageId, messageId);
			}
			// Default is incoming and received. It switches to outgoing and sent when IsFromMe is
			// false and the sender address equals the current user's email, compared without case.
			int directioncode = Integration.EmailModel.Schema.MessageDirection.Incoming;
			object status = Integration.EmailModel.Schema.MessageStatus.Received;
			if (!message.IsFromMe && message.From != null && string.Compare(message.From.Address, context.CurrentUserEmail, StringComparison.OrdinalIgnoreCase) == 0)
			{
				directioncode = Integration.EmailModel.Schema.MessageDirection.Outgoing;
				status = Integration.EmailModel.Schema.MessageStatus.Sent;
			}
			email.TrySetValue(Integration.EmailModel.Schema.directioncode, directioncode);
			email.TrySetValue(Integration.EmailModel.Schema.statuscode, status);
			email.TrySetValue(Integration.EmailModel.Schema.renvaren_source, Source.Exchange);
			email.TrySetValue(Integration.EmailModel.Schema.renvaren_emailid, message.Id.UniqueId);

			bool isRead = message.IsRead;
			MeetingRequest mr = message as MeetingRequest;
			if (mr != null && mr.ICalUid != null)
			{
				email.TrySetValue(Integration.EmailModel.Schema.renvaren_eventid, mr.ICalUid);
			}
			MeetingResponse mresponse = message as MeetingResponse;
			// The body becomes a plain-text summary with status Full, for example "Meeting
			// Accepted" followed by "When:" and "Location:" lines when those properties are
			// present.
			if (mresponse != null)
			{ // Accepted: IconIndex.AppointmentMeetYes, Declined: IconIndex.AppointmentMeetNo
				string responseType = "Meeting Response";
				IconIndex iconIndex;
				if (mresponse.Service.RequestedServerVersion >= ExchangeVersion.Exchange2013 && mresponse.TryGetProperty(ItemSchema.IconIndex, out iconIndex))
				{
					if (iconIndex == IconIndex.AppointmentMeetYes)
						responseType = "Meeting Accepted";
					else if (iconIndex == IconIndex.AppointmentMeetNo)
						responseType = "Meeting Declined";
				}

				DateTime when;
				if (mresponse.TryGetProperty(MeetingResponseSchema.Start, out when))
					responseType += "\r\nWhen: " + when;
				string location;
				if (mresponse.TryGetProperty(MeetingResponseSchema.Location, out location))
					responseType += "\r\nLocation: " + location;
				Integration.EmailModel.Schema.SetBody(email, responseType, false);
				email.TrySetValue(Integration.EmailModel.Schema.mimetype, "text/plain");
				email.TrySetValue(Integration.EmailModel.Schema.renvaren_contentstatus, EmailContentStatus.Full);
			}

            Reference reg = null;
            // With thread tracking on, a message whose References match a known thread gets that
            // regarding reference, its full content and its resolved parties, and is saved as
            // tracked; otherwise it is stored as local.
            if (context.TrackThreads)
            {
                reg = EmailService.GetThreadRegardingId(database, message.References);
                if (reg != null)
                {
					email.TrySetValue(Integration.EmailModel.Schema.regardingobjectid, reg);
                    EmailService.DownloadInternal(context, email, null, true);
                    EmailService.ResolveParties(context, email);
                }
            }
			email.TrySetValue(Integration.EmailModel.Schema.renvaren_islocal, reg == null);
			email.IsTracked = reg != null;

			// A new entity becomes an insert record, an existing one an update record keyed by its
			// id.
			IWritableDataRecord emailRecord = email.IsNew ? emailTable.CreateInsertRecord() : emailTable.CreateUpdateRecord(email.Id);
			email.SaveTo(emailRecord);

			// The renvaren_email row stores the unread state as the opposite of IsRead, along with
			// the flags from GetItemFlags.
			database.ExecuteSingleNonQuery("INSERT INTO [renvaren_email] ([renvaren_activityid], [renvaren_modified], [renvaren_unread], renvaren_flags) VALUES (?, 0, ?, ?)", email.Id, !isRead, flags);
			if (folderId != null)
			{
                database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folderitem] ([renvaren_folderitemid], [renvaren_entityname], [renvaren_folderid], [renvaren_itemid]) VALUES (?, 'email', ?, ?)", Guid.NewGuid(), folderId, email.Id);
            }

			return email.Id;
		}

		#endregion

		#region SendEmail WS
		/// <summary>
		/// Uses a newly created service and the global database, rather than a sync context's
		/// service.
		/// </summary>
		protected override bool SendInternal(DynamicEntity email)
		{
			ExchangeService service = Exchange.CreateServiceInstance();
			return this.SendInternal(service, Database.Instance, email);
		}

		/// <summary>
		/// Creates a server draft, either a reply or forward of renvaren_createdfrom or a new
		/// message. It copies the InternetMessageId, recipients, subject, body and attachments onto
		/// it, then sends it and keeps a copy. It returns true only when the send succeeds; on
		/// failure it records the error and deletes the draft.
		/// </summary>
		private bool SendInternal(ExchangeService service, IDatabase database, DynamicEntity email)
		{
			const int CreatedAsReplyAll = 473220001;
			const int CreatedAsForward = 473220002;

			List<Stream> streams = null;
			bool res = true;
			EmailMessage message = null;

			try
			{
				object value;
				string createdFrom = email.TryGetValue<string>(Integration.EmailModel.Schema.renvaren_createdfrom);
				if (!string.IsNullOrEmpty(createdFrom))
				{
					EmailMessage email2 = EmailMessage.Bind(service, new ItemId(createdFrom));
					int? emailOperation = email.TryGetValue<int?>(Integration.EmailModel.Schema.renvaren_createdas);
					// Forward only when renvaren_createdas equals CreatedAsForward; every other
					// value, including null, makes a reply, and a reply-all only for
					// CreatedAsReplyAll.
					ResponseMessage responseMessage = (emailOperation == CreatedAsForward) ?
						email2.CreateForward() : email2.CreateReply(emailOperation == CreatedAsReplyAll);
					message = responseMessage.Save();
					if (emailOperation == CreatedAsForward)
					{ // clear attachments in case this email already contained attachments
						message.Load(new PropertySet(ItemSchema.Attachments));
						message.Attachments.Clear();
					}
				}
				if (message == null)
				{
					message = new EmailMessage(service);
					// Saving gives the new draft a server Id, which the Bind below needs.
					message.Save();
				}

				// Binding again fetches the InternetMessageId the server assigned to the saved
				// draft. It is stored as renvaren_emailid.
				var savedMessage = EmailMessage.Bind(service, message.Id, InternetMessageIdProperty);
				email.TrySetValue(Integration.EmailModel.Schema.renvaren_emailid, savedMessage.InternetMessageId);

				if (email.TryGetValue(Integration.EmailModel.Schema.to, out value))
				{
					AddHeader(message.ToRecipients, value);
				}
				if (email.TryGetValue(Integration.EmailModel.Schema.cc, out value))
				{
					AddHeader(message.CcRecipients, value);
				}
				if (email.TryGetValue(Integration.EmailModel.Schema.bcc, out value))
				{
					AddHeader(message.BccRecipients, value);
				}
				if (email.TryGetValue(Integration.EmailModel.Schema.subject, out value))
				{
					message.Subject = (string)value;
				}

				string content = null;
				if (email.TryGetValue(Integration.EmailModel.Schema.description, out value))
				{
					content = (string)value;
					// A missing mime type counts as text/html.
					string mimeType = email.TryGetValue<string>(Integration.EmailModel.Schema.mimetype) ?? "text/html";

					// Only values starting with "text/calendar;" become raw MIME content, with the
					// Content-Type line, a blank line and then the body; other values fall through
					// to the text or HTML tests.
					if (mimeType.StartsWith("text/calendar;", StringComparison.OrdinalIgnoreCase))
					{
						StringBuilder sb = new StringBuilder();
						sb.AppendFormat("Content-Type: {0}", mimeType);
						sb.AppendLine();
						sb.AppendLine();
						sb.Append(content);
						message.MimeContentUTF8 = new MimeContentUTF8(Encoding.UTF8.GetBytes(sb.ToString()));
					}
					else if (mimeType.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
					{
						message.Body = new MessageBody(BodyType.Text, content);
					}
					else
					{	// renvaren_mimetype is NULL or text/html
						message.Body = new MessageBody(BodyType.HTML, content);
					}
				}

				// Attachments are the email's child records of the default attachment entity. A
				// missing file name becomes "unknown" and a missing mime type becomes
				// application/octet-stream.
				MetaEntity metaAttachment = Metadata.GetDefaultEmailAttachmentEntity();
				DynamicEntityCollection<DynamicEntity> attachments = metaAttachment == null ?
					null : email.GetChildren<DynamicEntity>(metaAttachment.Name, Metadata.GetAttachmentParentProperty(metaAttachment));
				if (attachments != null && attachments.Count > 0)
				{
					streams = new List<Stream>();
					foreach (DynamicEntity dynAnnotation in attachments)
					{
						if (!dynAnnotation.TryGetValue(Metadata.GetFileNameProperty(metaAttachment), out value))
						{
							value = "unknown";
						}
						// Each stream stays open and is only disposed in the finally block, after
						// SendAndSaveCopy.
						Stream stream = BlobStore.OpenRead(Configuration.Instance, dynAnnotation.EntityName, dynAnnotation.Id);
						streams.Add(stream);
						FileAttachment attachment = message.Attachments.AddFileAttachment((string)value, stream);
						if (!dynAnnotation.TryGetValue(Metadata.GetMimeTypeProperty(metaAttachment), out value))
						{
							value = "application/octet-stream";
						}
						attachment.ContentType = (string)value;
						string displayName = dynAnnotation.TryGetValue<string>(Metadata.GetAttachmentDisplayName(metaAttachment));
						bool inline = false;
						if (!string.IsNullOrEmpty(displayName) && displayName.StartsWith("cid:", StringComparison.Ordinal))
						{
							attachment.ContentId = displayName.Substring(4);
							inline = !string.IsNullOrEmpty(content) && content.IndexOf(displayName, StringComparison.Ordinal) >= 0;
						}
						else
						{
							attachment.ContentId = dynAnnotation.Id.ToString();
						}
						// IsInline is set only on Exchange2010 or later servers.
						if (service.RequestedServerVersion >= ExchangeVersion.Exchange2010)
						{
							attachment.IsInline = inline;
						}
					}
				}

				// throws ServiceResponseException
				message.SendAndSaveCopy();
				// With an Exchange version above 1, the sent email is linked to the sent-items
				// folder.
				if (Configuration.Instance.Exchange.Version > 1)
				{
					UpdateEmailFolderItem(database, FolderWellKnownIds.SentItemsId, email.Id);
				}
				email.TrySetValue(Integration.EmailModel.Schema.directioncode, Integration.EmailModel.Schema.MessageDirection.Outgoing);
				email.TrySetValue(Integration.EmailModel.Schema.statuscode, Integration.EmailModel.Schema.MessageStatus.Sent);
				email.TrySetValue(Integration.EmailModel.Schema.renvaren_statuscode, EmailStatusCode.Sent);
			}
			catch (Exception exception)
			{
				// On failure, the error text is written to renvaren_email. The row is created first
				// if it is missing.
				database.ExecuteSingleNonQuery("INSERT OR IGNORE INTO [renvaren_email] ([renvaren_activityid]) VALUES (?)", email.Id);
				database.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_error] = ? WHERE [renvaren_activityid] = ?", exception.Message, email.Id);

				res = false;
				Integration.Synchronization.LogException(exception);

				// The saved draft is hard-deleted and renvaren_emailid is cleared, so that a failed
				// send leaves no server copy linked. A failure during this cleanup is only logged.
				if (message != null)
				{
					try
					{
						email.TrySetValue(Integration.EmailModel.Schema.renvaren_emailid, (string)null);//clear sendmessage key for local email
						message.Delete(DeleteMode.HardDelete);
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
				{
					foreach (Stream stream in streams)
					{
						stream.Dispose();
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Upsert of an email's folder link: the existing link is moved to folderId, or a new
		/// 'email' link with a new id is inserted.
		/// </summary>
		private static void UpdateEmailFolderItem(IDatabase database, Guid folderId, object emailId)
		{
			int count = database.ExecuteNonQuery("UPDATE [renvaren_folderitem] SET [renvaren_folderid] = ? WHERE [renvaren_itemid] = ?", folderId, emailId);
			if (count == 0)
			{
				database.ExecuteSingleNonQuery("INSERT INTO [renvaren_folderitem] ([renvaren_folderitemid], [renvaren_entityname], [renvaren_folderid], [renvaren_itemid]) VALUES (?, 'email', ?, ?)", Guid.NewGuid(), folderId, emailId);
			}
		}

		private void AddHeader(EmailAddressCollection header, object objList)
		{
			IList list = null;
			if (!(objList is ActivityPartyList))
			{ // string containing semicolon separated email addresses from a static email
				string mailString = objList as string;
				if (mailString != null)
				{
					list = mailString.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Where((x) => !string.IsNullOrWhiteSpace(x)).Select((x) =>
					{
						x = x.Trim();
						return ActivityParty.Create(Guid.NewGuid(), null, "0", x, x);
					}).ToList();
				}
			}
			else
			{ // getting email address from from crm records
				list = (ActivityPartyList)objList;
			}
			if (list == null || list.Count == 0)
			{
				return;
			}
			for (int i = 0; i < list.Count; i++)
			{
				ActivityParty party = (ActivityParty)list[i];
				string emailAddress = TryResolveEmailAddress(party);
				// A party without a resolvable address throws, which ends the whole send and is
				// recorded as the email's error by SendInternal.
				if (string.IsNullOrEmpty(emailAddress))
				{
					throw new Exception("Can't send email to " + Localization.Get(party.EntityName) + "[" + party.PrimaryName + "," + party.Id + "].\nThat record does not contain email address field or the field is empty.");
				}

				header.Add(party.PrimaryName, emailAddress);
			}
		}
		#endregion

		#region DownloadInternal
		/// <summary>
		/// Binds the message by its stored renvaren_emailid, with attachments only when
		/// attachmentsRepo is given. It returns the body and its mime type, and saves an attachment
		/// shell record for each attachment. Only item attachments get content here: their body is
		/// written to the blob store as UTF-8.
		/// </summary>
		internal static void DownloadInternal(ExchangeSyncContext context, DynamicRepository attachmentsRepo, DynamicEntity email, out string body, out string mimeType, List<DynamicEntity> attachmentList)
		{
			ExchangeService service = context.Service;
			body = null;
			mimeType = null;

			string uniqueId = email.TryGetValue<string>(Integration.EmailModel.Schema.renvaren_emailid);

			PropertySet props = attachmentsRepo == null ? BodyProperties : BodyAndAttachmentsProperties;
			EmailMessage message = EmailMessage.Bind(service, new ItemId(uniqueId), props);
			// An empty body leaves both body and mimeType null.
			if (!string.IsNullOrEmpty(message.Body.Text))
			{
				body = message.Body.Text;
				mimeType = message.Body.BodyType == BodyType.Text ? "text/plain" : "text/html";
			}
			if (attachmentsRepo != null)
			{
				bool isExchange2007 = service.RequestedServerVersion >= ExchangeVersion.Exchange2010;
				foreach (Attachment attachment in message.Attachments)
				{
					// On servers before Exchange2010 the size is stored as 1.
					int fileSize = isExchange2007 ? attachment.Size : 1;
					string mimeTypeAtt = attachment.ContentType;
					string cid = attachment.ContentId;
					// On Exchange2010 or later servers, a non-inline attachment keeps its content
					// id only when its content type contains "image".
					if (service.RequestedServerVersion >= ExchangeVersion.Exchange2010 && !attachment.IsInline)
					{
						if (string.IsNullOrEmpty(mimeTypeAtt) || mimeTypeAtt.IndexOf("image", StringComparison.OrdinalIgnoreCase) < 0)
						{
							cid = null;
						}
					}

					byte[] data = null;
					if (attachment is ItemAttachment)
					{
						// The attachment is fetched again on its own to get the attached item's
						// body.
						ItemAttachment ia = service.GetAttachments(new[] { attachment.Id }, null, null)
							.Where((a) => a.Attachment is ItemAttachment).Select((a) => a.Attachment as ItemAttachment).FirstOrDefault();
						if (ia != null && ia.Item != null)
						{
							MessageBody body2 = ia.Item.Body;
							if (body2 != null)
							{
								mimeTypeAtt = body2.BodyType == BodyType.Text ? "text/plain" : "text/html";

								string bodyText = body2.Text;
								if (!string.IsNullOrEmpty(bodyText))
								{
									data = Encoding.UTF8.GetBytes(bodyText);
								}
							}
						}
					}

					DynamicEntity email2 = EmailService.SaveAttachmentShell(context.Database, attachmentsRepo, email, uniqueId, attachment.Id, cid, attachment.Name, fileSize, mimeTypeAtt, Source.Exchange);
					if (data != null)
					{
						using (Stream stream = BlobStore.OpenCreate(Configuration.Instance, email2.EntityName, email2.Id))
						{
							stream.Write(data, 0, data.Length);
						}
					}

					if (attachmentList != null)
						attachmentList.Add(email2);
				}
			}
		}
		#endregion

		#region DownloadAttachment WS
		/// <summary>
		/// Fetches one attachment by its id on a new Exchange2007_SP1 service and returns the
		/// content of the first file attachment in the response, or null when there is none.
		/// </summary>
		protected override byte[] DownloadAttachment(string emailId, string attachmentId)
		{
			ExchangeService service = Exchange.CreateServiceInstance(ExchangeVersion.Exchange2007_SP1);
			FileAttachment file = service.GetAttachments(new[] { attachmentId }, null, null)
							.Where((a) => a.Attachment is FileAttachment).Select((a) => a.Attachment as FileAttachment).FirstOrDefault();
			if (file != null)
			{
				return file.Content;
			}
			return null;
		}
		#endregion
		/// <summary>
		/// Sets email's read flag.
		/// </summary>
		/// <param name="emailid">Email identifier</param>
		/// <param name="unread">Unread flag</param>
		protected override void SetStatusInternal(string emailid, bool unread)
		{
			ExchangeService service = Exchange.CreateServiceInstance(ExchangeVersion.Exchange2007_SP1);
			EmailMessage message = EmailMessage.Bind(service, emailid);
			// The stored flag is unread, so IsRead is its negation before the update is sent with
			// AutoResolve.
			message.IsRead = !unread;
			message.Update(ConflictResolutionMode.AutoResolve);
		}
	}
	#endregion

}
