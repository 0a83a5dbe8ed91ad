/*
 * Decides which attached files may be downloaded, using size, quota and per-suffix limits, and
 * runs a background download queue whose pending records are also kept in the rs_documentQueue
 * table so they outlive the process. Enqueue adds a record to the in-memory queue and to the
 * table, and starts two worker threads if none are running. Each worker takes records, checks the
 * quota, calls the record's Execute and marks it completed. ExecuteSync closes the queue: it adds
 * threads if a backlog remains, waits for the last worker to exit, deletes completed rows in
 * batches and disposes the services registered by Resume. Resume reloads one provider's rows,
 * filters them again and re-enqueues them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Renvaren.Data;
using System.Data;
using Diag = System.Diagnostics;
using MobileCrm.Data.SharePoint;

namespace MobileCrm.Data.Integration
{
	//blob store filter
	[Serializable]
	public class BlobStoreFilesFilter
	{	//filters for downloading attachedfiles
		/// <summary>
		/// -1 (the constructor default) means no limit, 0 makes Matches refuse every file, and a
		/// positive value is a byte budget that DownloadQueue.Execute checks against the blob
		/// folder size.
		/// </summary>
		public long Quota { get; set; }
		/// <summary>
		/// Negative turns the global size check off, 0 refuses every file, and a positive value is
		/// the largest accepted size in bytes.
		/// </summary>
		public long MaxFileSize { get; set; }
		public List<BlobStoreFileTypeFilter> Filters { get; set; }

		/// <summary>
		/// Matches compares the suffix with the lowercased text after the last dot, so suffixes
		/// should be lowercase and without the dot; "*" is the fallback for every suffix that has
		/// no filter of its own.
		/// </summary>
		public void AddFilter(string fileSuffix, long maxFileSize)
		{
			Filters.Add(new BlobStoreFileTypeFilter() { FileSuffix = fileSuffix, MaxFileSize = maxFileSize });
		}

		public void Block(string fileSuffix)
		{
			// A zero limit makes fsizeMatches return false, so files with this suffix are refused.
			Filters.Add(new BlobStoreFileTypeFilter() { FileSuffix = fileSuffix, MaxFileSize = 0 });
		}

		/// <summary>
		/// Limit of the "*" filter, looked up on first use and then kept; it is 0 when no "*"
		/// filter exists, which refuses files whose suffix matches no filter; filters added after
		/// the lookup do not change it.
		/// </summary>
		long? m_anyMaxFileSize;

		/// <summary>
		/// Checks run in this order: global size limit, zero quota, empty filter list (accept),
		/// exact suffix filter, then the "*" fallback. Example: with MaxFileSize 10000 and a filter
		/// pdf/2000, a 5000-byte "a.PDF" passes the global check, gets suffix "pdf", and is refused
		/// because 2000 &lt; 5000.
		/// </summary>
		public bool Matches(long fileSize, string filePath)
		{
			if (this.MaxFileSize >= 0)
			{
				if (this.MaxFileSize == 0 || this.MaxFileSize < fileSize)
					return false;
			}
			if (Quota == 0)
				return false;
			if (Filters.Count == 0)
				return true;
			// A name with no dot gives an empty suffix, which skips the per-suffix filters and
			// goes straight to the "*" fallback.
			int i = filePath.LastIndexOf('.');
			string suffix = (i >= 0) ? filePath.Substring(i + 1) : string.Empty;
			suffix = suffix.ToLower();

			// Per-filter rule: a negative limit means unlimited, 0 means blocked, and otherwise
			// the file size must not exceed the limit.
			Func<long, long, bool> fsizeMatches = (max, size) => max >= 0 ? max != 0 && max >= fileSize : true;
			if (suffix.Length > 0)
			{
				foreach (var filter in Filters)
				{
					// The first filter with this suffix decides, so later entries with the same
					// suffix are ignored.
					if (suffix == filter.FileSuffix)
						return fsizeMatches(filter.MaxFileSize, fileSize);
				}
			}
			if (m_anyMaxFileSize == null)
			{
				m_anyMaxFileSize = 0;
				foreach (var filter in Filters)
				{
					if ("*" == filter.FileSuffix)
					{
						m_anyMaxFileSize = filter.MaxFileSize;
						break;
					}
				}
			}
			return fsizeMatches(m_anyMaxFileSize.Value, fileSize);
		}

		public struct BlobStoreFileTypeFilter
		{
			public string FileSuffix { set; get; }
			public long MaxFileSize { set; get; }
		}

		public BlobStoreFilesFilter()
		{
			this.Quota = -1;
			this.MaxFileSize = -1;
			Filters = new List<BlobStoreFileTypeFilter>();
		}
	}

	//entity attachment filter
	[Serializable, XmlRoot("EntityFilter")]
	public class EntityAttachmentsFilter:BlobStoreFilesFilter
	{//attachment filters
		[XmlAttribute("Entity")]
		public string EntityName { get; set; }
		[XmlAttribute]
		public string AttachedTo { get; set; }
	}

	public class DownloadQueue:IDisposable
	{
		BlobStoreFilesFilter m_filter;
		Configuration m_config;
		Action<int, int> m_updateProgress;
		/// <summary>
		/// Pending records in memory, guarded by m_lock; each one also has a row in
		/// rs_documentQueue until QueueCleanup deletes it.
		/// </summary>
		Queue<IDownloadRecord> m_queue = new Queue<IDownloadRecord>();
		Object m_lock = new Object();
		string Error { get; set; }
		/// <summary>
		/// Set by ExecuteSync; after that Enqueue ignores new records, and workers exit once the
		/// queue is empty instead of waiting for more.
		/// </summary>
		bool m_bClosingQueue;
		Logger m_logger;		//optional logger
		volatile bool m_bStop;	//shell closing, no sync
		volatile bool m_bQueueRunning;
		/// <summary>
		/// Number of live workers, changed under m_threadLock; when it falls to zero,
		/// m_bQueueRunning is cleared.
		/// </summary>
		volatile int m_threadCounter;
		int cntResumed, cntDiscarded;
		int timQueueStarted, timQueueRunning;
		int cntDownloaded;
		long totalSizeDownloaded;
		int cntQuotaExceeded;
		/// <summary>
		/// Bytes already held in the blob folder. It is measured once by a worker when the quota is
		/// positive, and then grows by the size of each downloaded record.
		/// </summary>
		long ? m_folderSize;
		public bool IsRunning { get { return m_bQueueRunning; } }

		const int CNT_DOWNLOADER_THREADS = 5;
		/// <summary>
		/// Returns one element whose attributes appear only when non-zero, plus an error element on
		/// a second line when Error is set; it returns an empty string if nothing was queued and no
		/// error occurred.
		/// </summary>
		public string GetStats()
		{
			StringBuilder report = new StringBuilder();
			int remaining = m_queue.Count;
			if (cntDownloaded > 0 || remaining > 0)
			{
				report.Append("<FileDownloadQueue Threads=").Append(CNT_DOWNLOADER_THREADS);
				if (cntResumed > 0)
					report.Append(" Resumed=").Append(cntResumed);
				if (cntDiscarded > 0)
					report.Append(" Discarded=").Append(cntDiscarded);			
				// While ExecuteSync has not yet stored the running time, the time elapsed since
				// the queue started is used.
				if (timQueueRunning == 0 && timQueueStarted != 0)
					timQueueRunning = Environment.TickCount - timQueueStarted;
				if (timQueueRunning != 0)
					report.Append(" Tim=").Append(timQueueRunning).Append("ms");
				if(cntQuotaExceeded > 0)
					report.Append(" RefusedForQuotaExceeded=").Append(cntQuotaExceeded);
				report.Append(" Downloaded=").Append(cntDownloaded);
				if (totalSizeDownloaded > 0)
				{
					report.Append(" TotalDownloadSize=").Append(totalSizeDownloaded / 1024).Append("K");
					if (timQueueRunning > 100)
					{	double Mbps = ((double)totalSizeDownloaded / timQueueRunning) * 1000 * 8 / 1024 / 1024;
						string speed = Mbps.ToString("F3");
						report.Append(" Speed=").Append(speed).Append("Mbps");
					}
				}
				if(remaining > 0)
					report.Append(" Waiting=").Append(remaining);
				report.Append("/>");
			}
			if (Error != null)
			{
				// The tag text already ends with '>', so the same string builds both the opening
				// and the closing tag.
				string tag = "FileDownloadQueueError>";
				if (report.Length > 0)
					report.AppendLine();
				report.Append('<').Append(tag).Append(Error).Append("</").Append(tag);
			}
			return report.ToString();
		}

		//140948
		public static void Cleanup(Configuration config, IDatabase db, bool bCanSyncDocuments)
		{//see 177234
			// Drops the whole table when documents can't be synced. Otherwise it deletes rows of
			// providers that can no longer be used: SharePoint when its sync is not allowed,
			// DropBox or OneDrive when no account of that name exists, and Google when its account
			// has no GoogleId.
			if (!db.TableExists("rs_documentQueue"))
				return;
			if (!bCanSyncDocuments)
			{//140948: the app is updated and sync was disabled, so we clean up the queue table
				try
				{
					db.ExecuteNonQuery("DROP TABLE IF EXISTS rs_documentQueue");
				}
				catch(Exception x)
				{
					// A failed drop is only written to debug output, and the method still returns.
					Diag.Debug.Write(x.ExceptionToString());
				}
				return;
			}

			List<int> expiredProviders = new List<int>();

			if(!DocumentSync.CanSyncSharePoint())
				expiredProviders.Add((int)CloudStorageSource.SharePoint);

			List<ServerAccount> accounts = ServerAccount.Load(config);
			if (!accounts.Exists(s => s.Name == "DropBox"))
				expiredProviders.Add((int)CloudStorageSource.DropBox);
			if (!accounts.Exists(s => s.Name == "OneDrive"))
				expiredProviders.Add((int)CloudStorageSource.OneDrive);
			var google = accounts.Find(s => s.Name == "Google") as GoogleAccount;
			// If there is no Google account at all, its rows stay; they are removed only when the
			// account exists without a GoogleId.
			if (google != null && string.IsNullOrEmpty(google.GoogleId))
				expiredProviders.Add((int)CloudStorageSource.GoogleDrive);
			if (expiredProviders.Count > 0)
			{
				// Provider ids 1 and 3 give "DELETE FROM rs_documentQueue WHERE Provider IN(1,
				// 3)".
				string list = expiredProviders[0].ToString(), sql;
				for (int i = 1; i < expiredProviders.Count; i++)
					list += ", " + expiredProviders[i].ToString();
				sql = "DELETE FROM rs_documentQueue WHERE Provider IN(" + list + ")";
				db.ExecuteNonQuery(sql);
			}
		}

		/// <summary>
		/// Swaps the completed list for a new one under the lock, so workers keep adding while rows
		/// are deleted. Rows are found by matching their stored header against Serialize() of each
		/// record, inside one transaction.
		/// </summary>
		void QueueCleanup(IDatabase db)
		{
			List<IDownloadRecord> list = null;

			lock (m_lock_completedQueue)
			{
				if (m_completedQueue.Count == 0)
					return;

				list = this.m_completedQueue;
				this.m_completedQueue = new List<IDownloadRecord>();
			}

			if (QueueTableExists(db))
			{
				using (var tr = db.BeginTransaction())
				{
					foreach (var x in list)
					{
						db.ExecuteSingleNonQuery("DELETE FROM rs_documentQueue WHERE Header=?", x.Serialize());
					}
					tr.Commit();
				}
			}
			// If the table does not exist, the completed records are simply dropped.
			list.Clear();
		}
		
		Object m_lock_completedQueue = new Object();
		List<IDownloadRecord> m_completedQueue = new List<IDownloadRecord>();
		/// <summary>
		/// Workers call this for downloaded records and for records refused by the quota;
		/// QueueCleanup removes their rows later.
		/// </summary>
		void MarkCompleted(IDownloadRecord rec)
		{
			lock (m_lock_completedQueue)
			{
				m_completedQueue.Add(rec);
			}
		}

		/// <summary>
		/// Cached result of the table check; EnqueueDocument sets it to true after creating the
		/// table.
		/// </summary>
		bool? m_bQueueTableExists;
		bool QueueTableExists(IDatabase db)
		{
			if(m_bQueueTableExists == null)
				m_bQueueTableExists = db.TableExists("rs_documentQueue");
			return m_bQueueTableExists.Value;
		}

		void EnqueueDocument(IDatabase db, IDownloadRecord record)
		{
			if (!QueueTableExists(db))
			{
				// The index on Header speeds up the per-record DELETE in QueueCleanup.
				db.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS rs_documentQueue(Provider INT, Header TEXT); CREATE INDEX IF NOT EXISTS [idx_rs_documentQueue_Header] ON [rs_documentQueue](Header ASC)");
				m_bQueueTableExists = true;
			}
			string serialized = record.Serialize();
			db.ExecuteSingleNonQuery("INSERT INTO rs_documentQueue VALUES(?, ?)", (int)record.Source, serialized);
		}
		
		/// <summary>
		/// Calls to this method are removed unless DEBUG is defined; it parses each row and writes
		/// only the rows that fail to parse.
		/// </summary>
		[Diag.Conditional("DEBUG")]
		void DumpDownloadQueue(IDatabase db, int maxRows = 10)
		{
			if (QueueTableExists(db))
			{
				using (var r = db.ExecuteReader("SELECT * FROM rs_documentQueue"))
				{
					int i = 0;
					while (r.Read())
					{
						var prov = (CloudStorageSource)r.GetInt32(0);
						string serialized = r.GetString(1);

						try
						{
							i++;
							if (prov == CloudStorageSource.SharePoint)
							{
								var record = DocumentSync.SharePointDownloadRecord.Create(serialized, null);
							}
							else
							{
								var record = new DownloadRecord(null, serialized);
							}
						}
						catch
						{
							Diag.Debug.WriteLine("FILEQUEUE: " + prov.ToString() + " HEAD CORRUPTED: ["+ serialized+ "]");
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Counts the rows for each provider and returns null when the table is missing or empty;
		/// rows are listed as name*count, for example "SharePoint*2 ".
		/// </summary>
		public static string GetInfo(IDatabase db)
		{//string for shell onclose
			if (!db.TableExists("rs_documentQueue"))
				return null;
			var cnt = new Dictionary<CloudStorageSource, int>();
			// Only provider values 0 to 4 are pre-filled and listed.
			const int N = 5;
			for (int i = 0; i < N; i++)
				cnt[(CloudStorageSource)i] = 0;
			int tot = 0;
			using (IDataReader r = db.ExecuteReader("SELECT Provider FROM rs_documentQueue"))
			{
				while (r.Read())
				{
					var prov = (CloudStorageSource)r.GetInt32(0);
					tot++;
					cnt[prov]++;
				}
			}
			if (tot > 0)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(tot).Append(" docs enqueued for download when sync resumes ( ");
				for (int i = 0; i < N; i++)
				{
					var n = cnt[(CloudStorageSource)(i)];
					if (n > 0)
					{
						sb.Append((CloudStorageSource)(i)).Append('*').Append(n).Append(' ');
					}
				}
				sb.Append(")");
				return sb.ToString();
			}
			return null;
		}

		/// <summary>
		/// A null filter makes every file match.
		/// </summary>
		public DownloadQueue(BlobStoreFilesFilter filter, Configuration config, Action<int, int> UpdateProgress)
		{
			m_filter = filter;
			m_config = config;
			m_updateProgress = UpdateProgress;
			m_logger = new Logger(config);
		}
		public bool Matches(string filePath, long fileSize)
		{
			return m_filter == null || m_filter.Matches(fileSize, filePath);
		}
		
		/// <summary>
		/// Ignored entirely once ExecuteSync has begun. Otherwise the record goes into memory, then
		/// into the table, and a check repeated under m_threadLock starts the workers only once.
		/// </summary>
		public void Enqueue(IDownloadRecord rec, IDatabase db)
		{
			if(m_bClosingQueue)
				return;
			lock (m_lock)
			{
				m_queue.Enqueue(rec);
			}
			EnqueueDocument(db, rec);

			if (!m_bQueueRunning && !m_bStop)
			{
				lock (m_threadLock)
				{
					if (!m_bQueueRunning && !m_bStop)
					{//no operation while closing
						m_bQueueRunning = true;
						timQueueStarted = Environment.TickCount;
						// ExecuteSync adds CNT_DOWNLOADER_THREADS - 2 more threads if more than
						// two records are waiting.
						StartThreads(2);	//receive just 2 until compl sets up
					}
				}
			}
		}

		void StartThreads(int n)
		{
			for(int i=0; !m_bStop && i< n; i++)
				new Thread(Execute).Start();
		}

		/// <summary>
		/// Returns null when the queue is empty; workers then sleep and try again.
		/// </summary>
		IDownloadRecord Dequeue()
		{
			lock (m_lock)
			{
				return (m_queue.Count > 0) ? m_queue.Dequeue() : null;
			}
		}

		object m_threadLock = new Object();

		Dictionary<IDisposable, CloudStorageSource> _activeServices = new Dictionary<IDisposable, CloudStorageSource>();

		/// <summary>
		/// Registers the service so ExecuteSync can dispose it, and creates the SharePoint index on
		/// the first registration. It rebuilds each of the provider's rows into a record, filters
		/// it with Matches, and then, in one transaction, deletes those rows and re-enqueues the
		/// accepted records, which inserts new rows and may start workers.
		/// </summary>
		public void Resume(IDisposable srv, CloudStorageSource serviceType, IDatabase db)
		{
			if (_activeServices.Count == 0)
			{
				db.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS [idx_renvaren_sharepointdoc_renvaren_uniqueid] ON [renvaren_sharepointdoc](renvaren_uniqueid ASC)");
			}

			if (!_activeServices.ContainsKey(srv))
			{
				_activeServices[srv] = serviceType;
			}

			if (!QueueTableExists(db))
				return;

			// The counters show only the most recent Resume call.
			cntResumed = cntDiscarded = 0;
			List<IDownloadRecord> list = new List<IDownloadRecord>();
			using (IDataReader r = db.ExecuteReader("SELECT * FROM rs_documentQueue WHERE Provider=?", (int)serviceType))
			{
				while (r.Read())
				{
					string serialized = r.GetString(1);

					try
					{
						IDownloadRecord record = null;
						if (serviceType == CloudStorageSource.SharePoint)
						{
							record = DocumentSync.SharePointDownloadRecord.Create(serialized, db);
							if (record == null)
							{
								cntDiscarded++;
								continue;
							}
						}
						else
						{
							record = new DownloadRecord((IFileSynchronizationService)srv, serialized);
						}
						if (this.Matches(record.Path, record.Size))
						{
							list.Add(record);
							cntResumed++;
						}
						else
						{
							cntDiscarded++;
						}
					}
					catch (NotSupportedException)
					{//deserialize error
						cntDiscarded++;
					}
				}
			}
			// Nothing is rewritten when the provider had no rows.
			if (cntResumed + cntDiscarded > 0)
			{
				using(ITransaction tr = db.BeginTransaction())
				{
					db.ExecuteNonQuery("DELETE FROM rs_documentQueue WHERE Provider =? ", (int)serviceType);
					foreach (IDownloadRecord rec in list)
						this.Enqueue(rec, db);
					tr.Commit();
				}
			}
		}
		/// <summary>
		/// Keeps the first error. Without an error message, it records "Aborted" only if records
		/// are still waiting. Setting m_bStop ends workers after their current record and blocks
		/// new thread starts.
		/// </summary>
		public void Stop(string error=null)
		{
			if(Error == null)
			{
				if (error != null)
					Error = error;
				else
				{
					lock (m_lock)
					{
						Error = (m_queue.Count > 0) ? "Aborted" : null;
					}
				}
			}
			m_bStop = true;
		}

		void Execute()
		{
			lock (m_threadLock)
			{
				m_threadCounter++;
			}
			string abort = null;
			try
			{
				while (!m_bStop)
				{
					IDownloadRecord rec = Dequeue();
					if (rec == null)
					{
						if (m_bClosingQueue)
							break;
						// The worker waits 1 ms and polls again, until ExecuteSync sets the
						// closing flag.
						Thread.Sleep(1);
					}
					else
					{
						// The quota is checked only when it is positive; the size of the
						// "renvaren_sharepointdoc" folder is measured once.
						if(this.m_filter != null && m_filter.Quota > 0)
						{
							if (m_folderSize == null)
							{
								int cnt;
								m_folderSize = BlobStore.GetFolderSize(m_config, "renvaren_sharepointdoc", out cnt);
							}
							lock (m_lock)
							{
								// Example: with a folder of 900 KB, a quota of 1000 KB and a 150
								// KB record, the sum of 1050 KB is over the quota, so the record
								// is counted as refused and marked completed; its row is deleted
								// and it is not retried.
								long ? sum = this.m_folderSize + rec.Size;
								if (sum > m_filter.Quota)
								{
									Diag.Debug.WriteLine("evt max exceeded: {0} KB+{1} KB vs. {2}KB", m_folderSize.Value / 1024, rec.Size / 1024, m_filter.Quota / 1024);
									cntQuotaExceeded++;
									this.MarkCompleted(rec);
									continue;
								}
							}
						}
						// A non-null result is an error message. The first error is kept and this
						// worker stops; the record is not marked completed, so its row stays for
						// the next Resume.
						string err = rec.Execute();
						if (err != null)
						{
							lock (m_lock)
							{
								if (Error == null)
									Error = err;
								break;
							}
						}
						if(m_folderSize != null)
						{
							lock (m_lock)
							{
								this.m_folderSize += rec.Size;
							}
						}
						this.MarkCompleted(rec);
						totalSizeDownloaded += rec.Size;
						cntDownloaded++;
						try
						{
							// Reports one more finished file; if the callback throws, the worker
							// stops and Stop("Aborted") is called.
							m_updateProgress(1, 0);
						}
						catch
						{
							abort = "Aborted";
							break;
						}
					}
				}
			}
			catch(Exception x)
			{
				abort = x.GetExtendedMessage();
			}
			// The last worker to exit clears m_bQueueRunning, which is what ExecuteSync waits for.
			lock (m_threadLock)
			{
				if (abort != null)
					this.Stop(abort);
				var k = --m_threadCounter;
				if (k == 0)
					m_bQueueRunning = false;
			}
		}
		
		/// <summary>
		/// Blocks until every worker has exited. The closing flag is set first so that workers
		/// leave once the queue drains; if the queue was not running, or was stopped, the method
		/// goes straight to the wait and the cleanup.
		/// </summary>
		public void ExecuteSync(IDatabase db)
		{//called before iki & data
			if (m_bClosingQueue)
				return;
			int t0 = Environment.TickCount;
			m_bClosingQueue = true;
			if (m_bQueueRunning && !m_bStop)
			{
				QueueCleanup(db);
				bool bNeedMoreThreads;
				lock (m_lock)
				{
					bNeedMoreThreads = m_queue.Count > 2;
				}
				if (bNeedMoreThreads)
					StartThreads(CNT_DOWNLOADER_THREADS - 2);
			}
			while (m_bQueueRunning)
			{
				Thread.Sleep(1);

				// Every 5 seconds, completed rows are deleted, so work already done is not
				// repeated if the process ends during the wait.
				if (Environment.TickCount - t0 > 5000)
				{
					t0 = Environment.TickCount;
					QueueCleanup(db);
				}
			}
			QueueCleanup(db);

			if (timQueueStarted != 0)
			{
				timQueueRunning = Environment.TickCount - timQueueStarted;
			}

			// Disposes the services registered by Resume; m_bClosingQueue stays set, so later
			// Enqueue calls are ignored.
			foreach (var item in _activeServices)
			{
				item.Key.Dispose();
			}
			_activeServices.Clear();
		}

		/// <summary>
		/// Releases only the logger; workers and services are handled by Stop and ExecuteSync.
		/// </summary>
		public void Dispose()
		{
			if (m_logger != null)
			{
				m_logger.Dispose();
				m_logger = null;
			}

		}

		//logging
		class Logger:IDisposable
		{
			/// <summary>
			/// The logger writes to DownloadQueue.log in the configuration's storage; LogError and
			/// LogInfo are compiled only when _LOGGER is defined.
			/// </summary>
			Configuration m_config;

			const string m_fileName = "DownloadQueue.log";
			int m_cntLogs;
			const int m_maxFileSize = 50000;
			bool bFatalError;
			System.IO.StreamWriter m_file;
			int m_t0;
			object m_lock = new object();

			public Logger(Configuration config)
			{
				m_config = config;
			}
			/// <summary>
			/// Runs once for each Logger instance. If the log has reached m_maxFileSize, whole
			/// blocks separated by a blank line are cut from the front until the text fits; if
			/// there is no such block, the first line and the tail are kept. A header with the
			/// version and date is then appended.
			/// </summary>
			void Init()
			{
				if (m_cntLogs++ != 0)
					return;

				if (m_config.FileExists(m_fileName))
				{
					string content = null;
					using (var w = m_config.OpenFile(m_fileName, System.IO.FileMode.Open))
					{
						if (w.Length >= m_maxFileSize)
						{
							using (var r = new System.IO.StreamReader(w))
							{
								content = r.ReadToEnd();
							}
						}
					}
					if (content != null)
					{
						while (content.Length > m_maxFileSize)
						{
							// A separator at position 0 does not count as a block boundary.
							int i = content.IndexOf(Environment.NewLine + Environment.NewLine);
							if (i > 0)
							{
								content = content.Substring(i + Environment.NewLine.Length);
							}
							else
							{
								if (content.StartsWith(Environment.NewLine))
									content = content.Substring(Environment.NewLine.Length);
								string firstLine = content.Substring(0, content.IndexOf(Environment.NewLine));
								// Keeps the last m_maxFileSize - 1 characters, then drops text up
								// to the next line start so that no partial line remains.
								content = content.Substring(content.Length - m_maxFileSize + 1);
								content = content.Substring(content.IndexOf(Environment.NewLine) + Environment.NewLine.Length);
								content = firstLine + Environment.NewLine + content;
								break;
							}
						}
						using (var w = m_config.OpenStorageWriter(m_fileName, false))
						{
							w.Write(content);
						}
					}
				}
				using (var w = m_config.OpenStorageWriter(m_fileName, true))
				{
					w.WriteLine();
					w.WriteLine("MCRM " + m_config.ApplicationVersion + DateTime.Now.ToString(" yyyy-MM-dd"));
				}
			}

			/// <summary>
			/// Entries are made single-line. The file stays open and is closed by the first write
			/// that comes more than 10 seconds after it was opened; the next write opens it again.
			/// Any exception turns logging off for the rest of the Logger's life.
			/// </summary>
			void Log(string label, string str)
			{
				lock (m_lock)
				{
					if (bFatalError)
						return;
					try
					{
						Init();
						str = str.Replace("\n", "| ").Replace("\r", "");
						if (m_file == null)
						{
							m_file = m_config.OpenStorageWriter(m_fileName, true);
							m_t0 = Environment.TickCount;
						}
						m_file.WriteLine(label + DateTime.Now.ToString("HH:mm:ss ") + str);
						if (Environment.TickCount - m_t0 > 10000)
							Close();
					}
					catch (Exception) { bFatalError = true; };
				}
			}
			[Diag.Conditional("_LOGGER")]
			public void LogError(string str)
			{
				Log(" ERR: ", str);
			}
			[Diag.Conditional("_LOGGER")]
			public void LogInfo(string str)
			{
				Log(" INF: ", str);
			}
			
			/// <summary>
			/// Errors while disposing the writer are ignored.
			/// </summary>
			public void Close()
			{
				if (m_file != null)
				{
					try
					{
						m_file.Dispose();
					}
					catch (Exception) { }
					m_file = null;
				}
			}

			public void Dispose()
			{
				Close();
			}
		}
	}
}
