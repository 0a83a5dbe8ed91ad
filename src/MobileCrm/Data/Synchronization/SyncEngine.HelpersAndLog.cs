/*
 * Supports the sync engine with several helpers. A many-to-many downloader runs worker threads
 * that take per-entity jobs from a queue and push pages of server records into a shared output
 * queue. Other helpers cover change-log lookups, upload request creation, schema checks, a
 * reference-counted service holder, entity dependency ordering and write-access tokens. In-memory
 * log methods all append to m_errorLog under m_logLock. The file-log methods take m_syncLogLock,
 * and StartSyncLog decides whether the next OpenSyncLog truncates or appends to syncLog.txt.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Common;
using MobileCrm.Data.Online;

#pragma warning disable 419

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{
		private static readonly List<string> queueColumns = new List<string> { "ID", "Name", "Size" };
		private static readonly List<string> queueIdxColumns = new List<string> { "ID" };
		/// <summary>
		/// EntitySyncOrderAlgorithm drops entities with these names before ordering. The array is
		/// public and writable.
		/// </summary>
		public static string[] ExcludedEntityNames = new[] { "activityparty", "resco_sharepointdoc", "resco_folder", "resco_folderitem",
					"resco_recurring", "resco_email", "resco_contact", "resco_appointment" };

		private static bool m_syncCleanupOptimization = true;
		private static bool m_isSalesforceLayoutsSyncedSinceAppStart = false;
		private static bool m_isPermissionsSyncedSinceAppStart = false;

		static Mutex m_writeMutex = new Mutex();

		/// <summary>
		/// Each SyncWriteAccess constructor takes the next value of this counter as its
		/// AccessCounter, so the first token created in the process gets 1.
		/// </summary>
		volatile static int m_lastAccessCounter = 0;

		/// <summary>
		/// Returns true when the entity has activity-party properties. An entity flagged as an
		/// activity also qualifies if any property is a singular party. Any other entity gives
		/// false.
		/// </summary>
		internal static bool HasPartyProperties(MetaEntity meta)
		{
			if (HasActivityPartyProperties(meta)) return true;
			if (meta.Attributes.HasFlag(EntityAttributes.Activity)) return meta.Properties.Any(p => p.IsSingularParty);
			return false;
		}

		/// <summary>
		/// Holds both keys of a link row, the target entity name for each key, and whether the row
		/// is to be created.
		/// </summary>
		private class UploadRecord
		{
			public Guid k1, k2;
			public string target1, target2;
			public bool create;
			public UploadRecord(Guid k1, string target1, Guid k2, string target2, bool create)
			{
				this.k1 = k1; this.k2 = k2;
				this.target1 = target1; this.target2 = target2;
				this.create = create;
			}
		}

		#region NNDownloader

		/// <summary>
		/// Starts worker threads that pull DownloadJob items from m_downloadJobs and push (job,
		/// page) tuples into downloaded, all under m_lock. A job's pages are followed by a tuple
		/// with a null page that marks the end of its fetch.
		/// </summary>
		class NNDownloader
		{
			internal class DownloadJob
			{
				public string k1Name;
				public string k2Name;
				public string k1Target;
				public string k2Target;
				/// <summary>
				/// Comes from meta, not requestMeta; the two share a name because the request copy
				/// is built with meta.Name.
				/// </summary>
				public string Name { get { return meta.Name; } }

				public MetaEntity meta;
				public MetaEntity requestMeta;
				public string hasObjectTypeCode;

				public MobileCrm.Data.FetchXml.Fetch fetch;
				public MobileCrm.Data.WebService.FetchRequestParams fp;
				public DateTime StartSyncDate;

				public int nRecv;
				public int nIgnored;

				public DownloadJobStatus Status;
				public int Id;

				/// <summary>
				/// Takes the two key columns from the first two properties of meta, so the entity
				/// needs at least two properties. A job starts as Waiting.
				/// </summary>
				public DownloadJob(int id, MetaEntity meta, MobileCrm.Data.WebService.ICrmService service, Anchor syncAnchor, SyncFilter syncFilter)
				{
					Id = id;
					this.meta = meta;
					Status = DownloadJobStatus.Waiting;
					k1Name = meta[0].Name;
					k2Name = meta[1].Name;
					k1Target = Reference.GetLogicalNameColumn(k1Name);
					k2Target = Reference.GetLogicalNameColumn(k2Name);

					string name = meta.Name;
					requestMeta = meta;
					// For campaignitem when the server version differs from SharedBatchSize, the
					// request uses a copy of the metadata with an extra string column
					// "entitytype". hasObjectTypeCode names that column; otherwise it stays null.
					if (name == "campaignitem" && service.ServerVersion != SharedBatchSize)
					{
						requestMeta = new MetaEntity(name, meta.PrimaryKeyName, meta.PrimaryFieldName, meta.ObjectTypeCode, (int)meta.Attributes, 0);
						foreach (MetaProperty p in meta.Properties) requestMeta.Add(p);
						requestMeta.Add(new MetaProperty("entitytype", CrmType.String));
						this.hasObjectTypeCode = "entitytype";
					}

					string fltName;
					DateTime? fltTime;
					// Only the filter name from the anchor is used here; the returned time is not
					// read.
					syncAnchor.GetTableLastSync(name, out fltName, out fltTime);
					fetch = MobileCrm.Data.WebService.ICrmServiceHelper.CreateSyncFetch(service, requestMeta, syncFilter, null, fltName, false);

					string pkName = requestMeta.PrimaryKeyName;
					if (!string.IsNullOrEmpty(pkName)) fetch.Entity.AddAttribute(pkName, false);

					// The many-to-many sync filter is added only when the anchor gives no
					// last-sync filter name for this table.
					if (string.IsNullOrEmpty(fltName)) SetupManyToManySyncFilter(fetch, meta, syncFilter);

					// Requests pages of pageSizeNN rows. The same constant caps the size of each
					// batch the worker enqueues.
					fp = new MobileCrm.Data.WebService.FetchRequestParams { RequestMinActiveRowVersion = true, PageSize = pageSizeNN };
					fp.FindProperty = requestMeta.FindProperty;
					fp.IsDistinct = fetch.CheckNeedsDistinct();
					fp.ResolveLabels = (requestMeta.Attributes & Renvaren.Common.EntityAttributes.ResolveLabels) != 0;
				}

				/// <summary>
				/// Returns null unless details are requested and at least one row was received. For
				/// example, nRecv 10 and nIgnored 3 give "x: 10 fetched (3 already present)".
				/// </summary>
				public string GetReport(bool withDetails)
				{
					if (!withDetails || nRecv == 0) return null;
					if (nIgnored == 0) return meta.Name + ": " + nRecv + " fetched";
					return meta.Name + ": " + nRecv + " fetched (" + nIgnored + " already present)";
				}
			}

			/// <summary>
			/// Waiting at construction, Downloading once the first page is queued, and Ready after
			/// the fetch enumeration ends.
			/// </summary>
			internal enum DownloadJobStatus { Waiting, Downloading, Ready }

			private Queue<DownloadJob> m_downloadJobs = new Queue<DownloadJob>();
			/// <summary>
			/// Consumers must lock m_lock while reading this queue, because worker threads enqueue
			/// into it under that lock.
			/// </summary>
			public Queue<Tuple<DownloadJob, List<MobileCrm.Data.WebService.ServerEntity>>> downloaded = new Queue<Tuple<DownloadJob, List<MobileCrm.Data.WebService.ServerEntity>>>();

			private int m_t0;
			public object m_lock = new object();
			/// <summary>
			/// Keeps only the first failure. Later failures on other threads are dropped, but they
			/// still set m_bStop.
			/// </summary>
			public Exception m_exception;
			const int pageSizeNN = 2500;
			private MobileCrm.Data.WebService.ICrmService service;

			public bool Active { get { lock (m_lock) return m_nActiveThreads != 0; } }

			/// <summary>
			/// Queues one job per entity with sequential Ids from 0, except listmember, which only
			/// advances progress. Returns false and starts no threads when nothing was queued. The
			/// thread count is the smaller of the setup value and the job count, so 8 threads with
			/// 3 jobs start 3.
			/// </summary>
			public bool BeginDownload(MobileCrm.Data.WebService.ICrmService service, Anchor syncAnchor, List<MetaEntity> entityList, SyncFilter syncFilter, ref int progress)
			{
				this.service = service;
				m_t0 = Environment.TickCount;
				int n = 0;
				foreach (var meta in entityList)
				{
					if (meta.Name == "listmember")
						progress++; //simulate downloading of this entity for the progress bar
					else
						m_downloadJobs.Enqueue(new DownloadJob(n++, meta, service, syncAnchor, syncFilter));
				}

				if (m_downloadJobs.Count == 0) return false;

				int numThreads = SyncEngineSetup.NumDownloaderThreads > m_downloadJobs.Count ? m_downloadJobs.Count : SyncEngineSetup.NumDownloaderThreads;
				for (int i = 0; i < numThreads; i++) new Thread(Downloader).Start();
				return true;
			}

			private int m_threadCounter;
			private int m_nActiveThreads;
			public volatile bool m_bStop;

			/// <summary>
			/// Each worker registers itself, then repeatedly dequeues a job under the lock until
			/// the queue is empty or m_bStop is set. It streams the fetch in batches and
			/// unregisters when it leaves.
			/// </summary>
			private void Downloader()
			{
				lock (m_lock)
				{
					++m_threadCounter;
					++m_nActiveThreads;
				}

				while (!m_bStop)
				{
					DownloadJob ej = null;
					try
					{
						//get entity to download
						lock (m_lock)
						{
							if (m_downloadJobs == null || m_downloadJobs.Count == 0)
								break;

							ej = m_downloadJobs.Dequeue();
							ej.StartSyncDate = DateTime.UtcNow;
							XLogDetails("Starting entity {3} (thr {0}): {1} (enq {2})", m_threadCounter, ej.Name, downloaded.Count, ej.Id);
						}

						//download entity
						using (IEnumerator<MobileCrm.Data.WebService.ServerEntity> iter = MobileCrm.Data.WebService.ICrmServiceHelper.ExecuteFetch(service, ej.fetch, ej.fp).GetEnumerator())
						{
							// The outer MoveNext has already positioned on a record, so the
							// do-while adds it before advancing. With 6000 records this yields
							// batches of 2500, 2500 and 1000.
							while (!m_bStop && iter.MoveNext())
							{
								List<MobileCrm.Data.WebService.ServerEntity> coll = new List<MobileCrm.Data.WebService.ServerEntity>(pageSizeNN);
								do
								{
									coll.Add(iter.Current);
								}
								while (!m_bStop && coll.Count < pageSizeNN && iter.MoveNext());

								if (coll.Count > 0)
								{
									ej.Status = DownloadJobStatus.Downloading;

									lock (m_lock)
									{
										downloaded.Enqueue(new Tuple<DownloadJob, List<MobileCrm.Data.WebService.ServerEntity>>(ej, coll));
										XLogDetails("Pkg_completed (thr {0}, ent {1}[{2}id]): {3} (enq {4})", m_threadCounter, ej.Name,
											ej.Id, coll.Count, downloaded.Count);
									}
								}
							}
						}
						// Also reached when m_bStop cuts the enumeration short, so the end marker
						// alone does not show that every row arrived.
						ej.Status = DownloadJobStatus.Ready;
						lock (m_lock)
						{
							downloaded.Enqueue(new Tuple<DownloadJob, List<MobileCrm.Data.WebService.ServerEntity>>(ej, null));
							XLogDetails("Entity_completed (thr {0}, ent {1}[{2}id]) (enq {3})", m_threadCounter, ej.Name, ej.Id, downloaded.Count);
						}
					}
					catch (Exception e)
					{
						lock (m_lock)
						{
							m_bStop = true;
							if (m_exception == null) m_exception = new SyncDownloadException("Exception while fetching entity " + (ej != null ? ej.Name : "(none)"), e);
						}
					}
				}

				lock (m_lock)
					--m_nActiveThreads;
			}

			/// <summary>
			/// Because of the Conditional attribute, calls to this method, including evaluation of
			/// their arguments, are left out of the build unless the symbol is defined.
			/// </summary>
			[System.Diagnostics.Conditional("_REPORT_NNDOWNLOADER_DETAILS_")]
			private void XLogDetails(string fmt, params object[] args)
			{
			}
		}

		#endregion NNDownloader

		/// <summary>
		/// Loads the entity names listed in rs_changelog and rs_changelognn once, on first use.
		/// Changes logged after that are not seen by this instance.
		/// </summary>
		class TableTester
		{
			private List<string> _changedTables;
			private Renvaren.Data.IDatabase _db;

			public TableTester(Renvaren.Data.IDatabase db) { this._db = db; }

			public bool TableChanged(string table)
			{
				if (_changedTables == null)
				{
					_changedTables = new List<string>();

					using (var rdr = _db.ExecuteReader(@"SELECT DISTINCT entityname FROM rs_changelog"))
						while (rdr.Read()) _changedTables.Add(rdr.GetString(0));

					using (var rdrNN = _db.ExecuteReader(@"SELECT DISTINCT entityname FROM rs_changelognn"))
						while (rdrNN.Read()) _changedTables.Add(rdrNN.GetString(0));
				}

				return _changedTables.Contains(table);
			}

			/// <summary>
			/// Returns null when the table is in neither log. Otherwise it returns ids from
			/// rs_changelog only, so a table found only in rs_changelognn yields an empty set.
			/// Single quotes in the name are doubled inside the SQL literal.
			/// </summary>
			public HashSet<Guid> GetChangedRecords(string table)
			{
				if (!TableChanged(table)) return null;

				HashSet<Guid> changed = new HashSet<Guid>();
				using (var rdr = _db.ExecuteReader(@"SELECT id FROM rs_changelog WHERE entityname='" + table.Replace("'", "''") + "'"))
					while (rdr.Read()) changed.Add(rdr.GetGuid(0));
				return changed;
			}
		}

		/// <summary>
		/// A struct, so a copy keeps its own counters and start tick. The caller fills the counters
		/// and calls Reset before the first entity.
		/// </summary>
		internal struct SharedEntityStats
		{
			int t0;
			public int cntDel, cntAdd, cntOk, dtAdd, dtDel;
			public void Reset()
			{
				cntDel = cntAdd = cntOk = dtDel = dtAdd = 0;
				t0 = Environment.TickCount;
			}
			/// <summary>
			/// Writes a summary only when more than 300 ms passed since Reset, then resets. For
			/// example, 5 adds in 120 ms, 40 unchanged and 450 ms total give "&lt;Shared:x
			/// Add:5x/120ms Ok:40x Sum=450ms/&gt;". Past the write-access timeout it goes to the
			/// main log; otherwise it goes to the detail log.
			/// </summary>
			public void CloseEntity(SyncEngine SE, string entityName)
			{
				int dt = Environment.TickCount - t0;
				if (dt > 300)
				{
					StringBuilder log = new StringBuilder();
					log.Append("<Shared:" + entityName);
					if (cntAdd > 0) log.Append(" Add:").Append(cntAdd).Append("x/").Append(dtAdd).Append("ms");
					if (cntDel > 0) log.Append(" Del:").Append(cntDel).Append("x/").Append(dtDel).Append("ms");
					if (cntOk > 0) log.Append(" Ok:").Append(cntOk).Append('x');
					log.Append(" Sum=").Append(dt).Append("ms/>");
					String s = log.ToString();
					if (dt > Uploader_GetWriteAccess_Timeout) SE.Log(s + Environment.NewLine);
					else SE.LogDetails(s);
				}
				Reset();
			}
		}

		#region Uploader

		private partial class SyncUploader
		{
			private Configuration m_config;
			private MobileCrm.Data.WebService.ICrmService m_service;
			private StringBuilder m_syncDetails;
			private bool m_bUseUploader;
			private SyncEngine m_syncEngine;
			private List<MetaEntity> m_secondPass;
			/// <summary>
			/// Bound to the engine's Log(string, string) overload, so a non-null second argument is
			/// used as a format argument.
			/// </summary>
			private Action<string, string> Log;
			private List<Guid> m_uploadedRecords;
			private int? m_lastUploaderWriteAccess;
			private IDisposable m_globalWriteAccess;

			/// <summary>
			/// Non-null only when the service is the SalesforceService type that exposes an
			/// IdMapper.
			/// </summary>
			private MobileCrm.Data.WebService.Salesforce.IdMapper IdMapper
			{
				get
				{
					var sfService = m_service as MobileCrm.Data.WebService.Salesforce.SalesforceService;
					if (sfService != null) return sfService.IdMapper;
					return null;
				}
			}

			public SyncUploader(SyncEngine syncEngine)
			{
				m_syncEngine = syncEngine;
				m_service = m_syncEngine.m_service;
				m_config = m_syncEngine.m_config;
				m_syncDetails = m_syncEngine.m_syncDetails;
				// The uploader is used only when both the multi-thread setting and the setup
				// switch are on.
				m_bUseUploader = m_config.Settings.MultiThreadSync && SyncEngineSetup.UseUploader;
				Log = new Action<string, string>(m_syncEngine.Log);
				// The recent-upload list exists only for background sync. Without it,
				// Uploader_WasRecentlyUploaded returns false and RecordUploaded does nothing.
				if (m_config.IsBackgroundSync) m_uploadedRecords = new List<Guid>();
			}

			private bool Uploader_WasRecentlyUploaded(Guid id)
			{
				return m_uploadedRecords != null && m_uploadedRecords.Contains(id);
			}

			public void RecordUploaded(Renvaren.Data.IDatabase db, Guid recordId)
			{
				if (m_uploadedRecords != null) m_uploadedRecords.Add(recordId);
			}

			/// <summary>
			/// Picks Delete for a deleted local row; otherwise cmp 0 means Create and any other
			/// value means Update. If the row cannot be read into a request, it notes the reason in
			/// the sync details, clears the sync mark for cid and returns null.
			/// </summary>
			private UploadRequest CreateUploadRequest(TableSyncAnchor anchor, MetaEntity meta, SqlTableProvider localProvider, IDataRecord local, Guid cid, int cmp, bool forceFullUpload)
			{
				try
				{
					ExceptionKind kind;
					if (localProvider.WasDeleted(local)) kind = ExceptionKind.Delete;
					else kind = cmp == 0 ? ExceptionKind.Create : ExceptionKind.Update;

					UploadRequest request = new UploadRequest(m_syncEngine, m_service, anchor, meta, localProvider.Database, localProvider.GetChangesBitmap(local), local, kind, cid, forceFullUpload);
					// The row id is copied only when chronological upload ordering is enabled.
					if (SyncEngineSetup.UploadRecordsInChronologicalOrder) request.RowId = localProvider.GetRowId(local);
					return request;
				}
				catch (NullValueException e)
				{
					// An orphaned change-log record is reported as RecordDoesNotExist instead of
					// the exception text.
					string msg = !localProvider.IsOrphanedLogRecord() ? e.Message : "RecordDoesNotExist";
					m_syncDetails.AppendLine().AppendLine("<CantUpload " + meta.Name + ": " + msg + "/>");
					ClearSyncMark(localProvider.Database, cid);
				}
				catch (IndexOutOfRangeException)
				{
					m_syncDetails.AppendLine().AppendLine("<CantUpload " + meta.Name + ": IdxOverflow/>");
					ClearSyncMark(localProvider.Database, cid);
				}
				return null;
			}
		}

		#endregion Uploader

		#region Other Methods

		/// <summary>
		/// Builds the database script from the new customization folder and from the current one
		/// (null folder). bDbScriptChanged is true when their hashes differ.
		/// </summary>
		private class DbScripts
		{
			public string oldScript;
			public string newScript;
			public string newHash;
			public bool bDbScriptChanged;
			public DbScripts(Configuration config, string newCustomizationDirectory)
			{
				newScript = GetDatabaseScript(config, newCustomizationDirectory, out newHash);
				string oldHash;
				oldScript = GetDatabaseScript(config, null, out oldHash);
				bDbScriptChanged = oldHash != newHash;
			}

			/// <summary>
			/// Validates the new script against db using a test database file in storage. Any
			/// failure is rethrown as a plain Exception without the original as inner exception;
			/// the type name stands in when the message is empty.
			/// </summary>
			public void Validate(Renvaren.Data.IDatabase db, Configuration config)
			{
				try
				{
					string tempDb = config.GetStoragePath("TestDatabase.sdf");
					SyncDbSchema.ValidateDbSchema(db, tempDb, newScript);
				}
				catch (Exception e)
				{
					string msg = e.Message;
					if (string.IsNullOrEmpty(msg)) msg = e.GetType().ToString();
					throw new Exception("DB schema verification failed: " + msg);
				}
			}
		}
		#endregion Other Methods



		/// <summary>
		/// Execute does nothing. The first Completed call puts the request back into
		/// OnlineRepository. The second call notifies Signal, so a waiter wakes only after the
		/// request has gone through the queue twice.
		/// </summary>
		private class DrainWriteQueueRequest : IOnlineRequest
		{
			public DrainWriteQueueRequest()
			{
				this.Signal = new System.Threading.Signal(false, true);
			}

			public void Completed()
			{
				if (m_action == 0)
				{
					m_action = 1;
					OnlineRepository.AddRequest(this, false);
				}
				else
					Signal.Notify();
			}

			private int m_action;
			public System.Threading.Signal Signal { get; private set; }

			public bool Cancel { get; set; }
			public Exception Exception { get; set; }
			public bool InProgress { get; set; }

			public string CallbackName { get { return null; } }

			public void Dispose() { }

			public void Execute(WebService.ICrmService service) {}

			public bool SupportsParallelExecution { get { return false; } }
		}

		#region CrmServiceWrapper

		/// <summary>
		/// Each GetService call adds one reference and each ReleaseService call drops one, so calls
		/// must be paired. When the count returns to zero the service is disposed, with errors
		/// ignored, and set to null. After two gets and two releases, the service is disposed on
		/// the second release and later gets return null.
		/// </summary>
		internal class CrmServiceWrapper
		{
			public CrmServiceWrapper(MobileCrm.Data.WebService.ICrmService service) { m_service = service; }
			private MobileCrm.Data.WebService.ICrmService m_service;
			private int m_refCounter;

			public MobileCrm.Data.WebService.ICrmService GetService()
			{
				lock (this)
				{
					m_refCounter++;
					return m_service;
				}
			}

			public void ReleaseService()
			{
				lock (this)
				{
					if (--m_refCounter == 0)
					{
						try { m_service.Dispose(); }
						catch { /* ignore */}
						m_service = null;
					}
				}
			}
		}
		#endregion

		#region / NN table dependency ordering /

		/// <summary>
		/// Orders entities depth-first so that lookup targets come before the entities that
		/// reference them.
		/// </summary>
		private class EntitySyncOrderAlgorithm
		{
			public static List<MetaEntity> Execute()
			{
				EntitySyncOrderAlgorithm A = new EntitySyncOrderAlgorithm();
				var entityList = Metadata.Entities.Values.ToList();
				// Entities flagged as business unit or position are removed along with the
				// excluded names.
				entityList.RemoveAll(e => ExcludedEntityNames.Contains(e.Name) || (e.Attributes & EntityAttributes.BusinessUnit) != 0 || (e.Attributes & EntityAttributes.Position) != 0);
				// Sorting by ordinal name makes the result repeatable regardless of dictionary
				// order.
				entityList.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
				A.m_metaData = entityList.ToDictionary(m => m.Name, Configuration.StringComparer);
				A.m_order = new List<MetaEntity>();
				A.m_path = new Stack<MetaEntity>();
				// First tries following every lookup. If a cycle through a required lookup fails,
				// it retries following only required lookups, and that pass always succeeds.
				// Example: A and B require each other; the full pass rolls back both, and the
				// required-only pass yields B then A.
				foreach (var m in entityList) if (!A.VisitNode(m, false)) A.VisitNode(m, true);
				var l = A.m_order;

				MetaEntity tmpME;
				if (Metadata.Entities.TryGetValue("businessprocessflowinstance", out tmpME))
				{
					// Remove does nothing when the entity is absent, so it is appended at the end
					// in either case.
					l.Remove(tmpME);
					l.Add(tmpME);
				}

				if (Configuration.Instance.Settings.IsConnectedToSalesforce)
				{
					// When connected to Salesforce and some entity uses file storage, the three
					// content entities are moved to the end in their existing order. Shrinking
					// size keeps the moved ones from being revisited, so [a, sf_contentversion, b]
					// becomes [a, b, sf_contentversion].
					if (l.Any(e => (e.Attributes & EntityAttributes.FileStorage) != 0))
						for (int size = l.Count, i = 0; i < size; i++)
						{
							var meta = l[i];
							if (meta.Name == "sf_contentdocument" || meta.Name == "sf_contentdocumentlink" || meta.Name == "sf_contentversion")
							{
								l.Add(meta);
								size--;
								l.RemoveAt(i);
								i--;
							}
						}
				}
				return l;
			}

			Dictionary<string, MetaEntity> m_metaData;
			List<MetaEntity> m_order;
			Stack<MetaEntity> m_path;

			bool VisitNode(MetaEntity node, bool requiredOnly)
			{
				// Disabled or unreadable entities count as satisfied but are never added to the
				// order.
				if (!node.IsEnabled || !node.CanRead()) return true;
				// A node already on the current path is a cycle. The full pass reports it as
				// failure, while the required-only pass ignores it.
				if (m_path.Contains(node)) return requiredOnly;
				if (!m_order.Contains(node))
				{
					m_path.Push(node);
					try
					{
						// Marks where this node's additions start, so a failed required lookup
						// removes every entity added during this visit.
						int size = m_order.Count;
						foreach (var prop in node.Properties.Where(p => p.Targets != null))
						{
							var required = prop.Required == CrmLevel.Required || prop.Required == CrmLevel.SystemRequired;
							if (!requiredOnly || required)
								foreach (var t in prop.Targets)
								{
									MetaEntity child;
									// Self-references and targets outside the filtered dictionary
									// are skipped.
									if (m_metaData.TryGetValue(t, out child) && child != node) if (!VisitNode(child, requiredOnly)) if (required) { m_order.RemoveRange(size, m_order.Count - size); return false; }
								}
						}
						m_order.Add(node);
					}
					finally
					{
						// Popping in finally keeps the path correct when the visit returns early.
						m_path.Pop();
					}
				}
				return true;
			}
		}

		#endregion / NN table dependency ordering /

		#region Write access control

		/// <summary>
		/// Dispose releases the given mutex, and Mutex.ReleaseMutex throws unless the calling
		/// thread owns it. The token must therefore be disposed on the thread that acquired the
		/// mutex.
		/// </summary>
		internal class SyncWriteAccess : IDisposable
		{
			public int AccessCounter { get; private set; }

			private System.Threading.Mutex m_mutex;

			public SyncWriteAccess(System.Threading.Mutex mutex)
			{
				m_mutex = mutex;
				this.AccessCounter = ++m_lastAccessCounter;
			}

			public void Dispose()
			{
				m_mutex.ReleaseMutex();
			}
		}


		internal class LateWriteAccessException : Exception { public LateWriteAccessException() : base() { } }

		#endregion Write access control

		#region Sync log

		/// <summary>
		/// Static, so a single lock serializes log appends across every engine instance.
		/// </summary>
		static readonly Object m_logLock = new Object();

		/// <summary>
		/// Replaces an AggregateException with its base exception, logging the aggregate's own
		/// message first. A SyncDownloadException is unwrapped to its inner exception, and fetch
		/// details are written only with detail logs on. Once the log exceeds 100000 characters, a
		/// SOAP exception is logged by message only instead of in full.
		/// </summary>
		private void LogException(string msg, Exception ex)
		{
			lock (m_logLock)
			{
				CheckLog();
				m_errorLog.AppendLine().Append("<EXCEPTION>").Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(": ");
				if (msg != null) m_errorLog.AppendLine(msg);
				if (ex is AggregateException)
				{
					Exception baseEx = ((AggregateException)ex).GetBaseException();
					if (ex != baseEx)
					{
						if (!string.IsNullOrEmpty(ex.Message)) m_errorLog.AppendLine("AggregateException: " + ex.Message);
						ex = baseEx;
					}
				}
				SyncDownloadException sde = ex as SyncDownloadException;
				if (sde != null)
				{
					m_errorLog.AppendLine("SyncDownloadException: " + sde.Message);
					if (sde.FetchInfo != null && (SyncEngineSetup.DetailLogs)) m_errorLog.AppendLine("Failed fetch:\n" + sde.FetchInfo);
					ex = sde.InnerException;
				}

				string s;
				if (m_errorLog.Length > 100000 && ex is System.Net.RenvarenSoapException) s = ex.Message;
				else s = ExceptionExt.ExceptionToString(ex);
				m_errorLog.AppendLine(s);
				m_errorLog.AppendLine("</EXCEPTION>");
			}
		}

		/// <summary>
		/// Appends the text verbatim and adds a line break, but only when detail logs are on.
		/// </summary>
		internal void LogDetails(string fmt)
		{
			// NOTE: do not use String.Format() HERE. The messages might contain real data with characters, interpretable by Format strings.

			if (!SyncEngineSetup.DetailLogs) return;
			lock (m_logLock)
			{
				CheckLog();
				m_errorLog.Append(fmt);
				m_errorLog.AppendLine();
			}
		}

		/// <summary>
		/// Text without arguments is appended verbatim, so braces in it are kept; with arguments,
		/// the text is treated as a format string.
		/// </summary>
		private void Log(string fmt, params object[] args)
		{
			// NOTE: do not use args[] differently here, as it could contain values, which are undesirable in String.Format()
			// eg. when synchronizing remote messaged in Salesforce
			lock (m_logLock)
			{
				CheckLog();
				if (args == null || args.Length == 0) m_errorLog.Append(fmt); // NOTE: do not use AppendFormat with any single parameter!
				else m_errorLog.AppendFormat(fmt, args);
			}
		}

		/// <summary>
		/// A null param appends fmt verbatim. Otherwise fmt must be a valid format string, with
		/// literal braces doubled, and param fills {0}.
		/// </summary>
		internal void Log(string fmt, string param)
		{
			lock (m_logLock)
			{
				CheckLog();
				if (param == null) m_errorLog.Append(fmt);
				else m_errorLog.AppendFormat(fmt, param);
			}
		}
		#endregion Sync log

		#region Log files

		/*
		 * Sync log stays in folder after syncing - merged with previous log
		 * - log file is opened for appending ('Resco.IO.StorageWriter')
		 * - max 4 syncs are appended to a log file ('AppendLogFiles')
		 * - when full and new sync comes
		 *    - sync logs are combined so that the smallest is 25% the size of the log file (MergeLogFiles)
		 *    - thus the log contains maximally 3 full logs
		 * - merge log is CROPPED to last 1 MB (Configuration.GetLastSyncLog)
		 * - extraction of previous log ('Resco.IO.StorageReader')
		*/

		static object m_syncLogLock = new object();
		/// <summary>
		/// A line of 75 dashes that closes each sync section in the log file.
		/// </summary>
		static string syncLogEndMark = "-".PadRight(75, '-');
		static string syncLogCleanupMark = "<Cleanup ";

		/// <summary>
		/// Reads the file under the lock and takes the text from the last syncLogLabel, dropping
		/// trailing whitespace and the closing dash line. Returns null when there is no file or no
		/// label.
		/// </summary>
		public static string GetLastSyncLog(Configuration config, int maxLength = 1000000)
		{
			string log;
			lock (m_syncLogLock) log = SyncLogExtractor.GetWholeLog(config);
			if (log == null) return null;

			int iStart = log.LastIndexOf(syncLogLabel);
			if (iStart < 0) return null;
			int pos = log.Length;
			while (char.IsWhiteSpace(log[pos - 1])) pos--;
			string lastLog = log.Substring(iStart, pos - iStart);
			if (lastLog.EndsWith(syncLogEndMark)) lastLog = lastLog.Substring(0, lastLog.Length - syncLogEndMark.Length);

			// truncating keeps the summary at the end of log
			if (maxLength > 0 && lastLog.Length > maxLength)
			{
				int isum = lastLog.IndexOf("<Summary");
				string sum = isum >= 0 ? lastLog.Substring(isum) : "";
				maxLength -= sum.Length;

				const int minKeep = 36; // "Extracted; Download - <Downl///ySummary"
				if (maxLength < minKeep) maxLength = minKeep;
				lastLog = lastLog.Substring(0, maxLength) + "\r\n---TRUNCATED---\r\n" + sum;
			}

			// remove all control characters except LF,CR and TAB, because .Net XmlDocument fails on them otherwise
			lastLog = SanitizeXml(lastLog);

			return lastLog;
		}

		static string SanitizeXml(string str)
		{
			for (int m = 0; ; )
			{
				bool replaced = false;
				for (int i = m; i < str.Length; i++)
				{
					char c = str[i];
					if ((int)c >= 0x00 && (int)c < 0x20 && c != '\t' && c != '\n' && c != '\r')
					{
						str = str.Replace(c, ' ');
						m = i + 1;
						replaced = true;
						break;
					}
				}
				if (!replaced) break;
			}

			return str;
			
		}

		/// <summary>
		/// Rewrites the file with its content cut before the last end mark, then adds text, a new
		/// end mark and a blank line. The text therefore joins the most recent section. An end mark
		/// at position 0 is not cut.
		/// </summary>
		public static void AppendSyncLogSection(Configuration config, string text)
		{
			lock (m_syncLogLock)
			{
				string log = SyncLogExtractor.GetWholeLog(config);
				if (log != null)
				{
					int i = log.LastIndexOf(syncLogEndMark);
					if (i > 0) log = log.Substring(0, i);
				}

				using (var wrtr = config.OpenStorageWriter("syncLog.txt", false))
				{
					if (log != null) wrtr.WriteLine(log);
					wrtr.WriteLine(text);
					wrtr.WriteLine(syncLogEndMark);
					wrtr.WriteLine("");
				}
			}
		}

		/// <summary>
		/// False until the first OpenSyncLog, so the first write in the process overwrites the
		/// file. Later writes append until StartSyncLog clears it again.
		/// </summary>
		static bool AppendLog = false;
		/// <summary>
		/// -1 means no sync has started since the process began.
		/// </summary>
		static int m_nSyncRuns = -1;

		static StreamWriter OpenSyncLog(Configuration config)
		{
			StreamWriter wrtr = config.OpenStorageWriter("syncLog.txt", AppendLog);
			AppendLog = true;
			return wrtr;
		}

		/// <summary>
		/// The first call marks cleanup. The first call and every fourth one after it (calls 1, 5,
		/// 9 and so on) rewrite the file from the extracted old log; the calls in between append.
		/// The header uses invariant culture and the start time with zone offset.
		/// </summary>
		private void StartSyncLog(Configuration config, DateTime startTime, string logData = null)
		{
			lock (m_syncLogLock)
			{
				bool isLogCleanup = false;
				if (m_nSyncRuns < 0)
				{
					m_nSyncRuns = 0;
					isLogCleanup = true;
				}
				if (m_nSyncRuns++ >= 4)
				{
					m_nSyncRuns = 0;
					AppendLog = false;
				}

				string oldLog = AppendLog ? null : SyncLogExtractor.ExtractOldLog(config, Uploader_Retrys, 4, isLogCleanup);

				using (var wrtr = OpenSyncLog(config))
				{
					if (oldLog != null) wrtr.WriteLine(oldLog);
					wrtr.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1:yyyy-MM-dd HH:mm:sszzz}\n", syncLogLabel, startTime));

					string projectInfo = MobileCrm.Data.Customization.Service.GetProjectInfo(config);
					if (!string.IsNullOrEmpty(projectInfo)) wrtr.WriteLine("Project: " + projectInfo + "\r\n");

					if (!string.IsNullOrEmpty(logData)) wrtr.WriteLine("\r\n" + logData + "\r\n");
				}
			}
		}


		/// <summary>
		/// Appends the status report followed by the end mark and a blank line. Any failure while
		/// writing is swallowed and not reported to the caller.
		/// </summary>
		private static void WriteSyncLog(Configuration config, SyncStatus st, string errLog, List<string> incompleteEntities)
		{
			try
			{
				lock (m_syncLogLock)
				{
					using (var wrtr = OpenSyncLog(config))
					{
						st.WriteLog(wrtr, config.Settings, errLog, incompleteEntities);
						wrtr.WriteLine(syncLogEndMark);
						wrtr.WriteLine("");
					}
				}
			}
			catch (Exception) { }
		}

		#endregion Log Files
	}
}
