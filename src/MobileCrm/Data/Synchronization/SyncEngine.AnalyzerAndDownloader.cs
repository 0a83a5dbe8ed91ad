/*
 * Decides for each entity whether a sync can be skipped, done incrementally or done in full, using
 * server-side aggregate record counts, and then downloads entity records on background threads for
 * a consumer to read in order. A Job's constructor classifies the entity from its metadata and
 * sync anchor, and Execute runs count queries for the cases still left Unknown.
 * EntityDownloader.BeginDownload builds one job per downloadable entity, splits the jobs into a
 * first queue and an optional second queue at a barrier, and starts Downloader threads. Each
 * thread pages fetch results into the job's ResultBatch list and pauses while the shared cache
 * estimate is too high. GetChanges waits until a job has data and returns an iterator that drains
 * its batches, which frees cache space. All queue, job and counter state that threads share is
 * guarded by m_lock, and m_bStop together with m_exception stop every thread and consumer.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.Integration;
using System.Text;
using Attribute = MobileCrm.Data.FetchXml.Attribute;
using Renvaren.Common;

namespace MobileCrm.Data.Synchronization
{
	public partial class SyncEngine
	{

		partial class SyncAnalyzer
		{
			/// <summary>
			/// Unknown means the Job constructor could not decide from metadata alone, so Execute
			/// has to run count queries to choose.
			/// </summary>
			enum SyncType { Unknown, NotSynced, Skip, FullSync, IncSync }

			partial class Job
			{
				/// <summary>
				/// The first matching rule wins, so the order matters: upload-only comes first,
				/// then never-synced, then the cases where counts cannot be used. m_startSync is
				/// set here only for the upload-only case; on other paths GetAggregateCount sets
				/// it.
				/// </summary>
				public Job(MobileCrm.Data.WebService.ICrmService service, MetaEntity meta, Anchor syncAnchor, SyncFilter syncFilter, Action<string> LogDetails)
				{
					this.service = service;
					this.meta = meta;
					this.syncFilter = syncFilter;
					this.LogDetails = LogDetails;
					syncAnchor.GetTableLastSync(meta.Name, out this.lastRowVersion, out this.lastSyncDate);

					if (meta.UploadOnly)
					{
						if (LogDetails != null) LogDetails(meta.Name + ": UploadOnly");

						m_action = SyncType.Skip;
						m_startSync = DateTime.UtcNow;

						return;
					}

					// When neither a row version nor a last sync date is stored, the entity has
					// never been synced.
					if (lastRowVersion == null && !lastSyncDate.HasValue)
					{
						if (LogDetails != null) LogDetails(meta.Name + ": FirstSync");

						m_action = SyncType.NotSynced;
						return;
					}

					// With no row version and no modifiedon attribute, changed records cannot be
					// filtered, so only a full sync is possible.
					if (lastRowVersion == null && meta["modifiedon"] == null)
					{
						if (LogDetails != null) LogDetails(meta.Name + ": CantDoIncSync");

						m_action = SyncType.FullSync;
						return;
					}

					if ((meta.Attributes & MetaFlags.ForceFullSync) != 0)
					{
						if (LogDetails != null) LogDetails(meta.Name + ": ForcedFullSync");

						m_action = SyncType.FullSync;
						return;
					}

					// A count over the single entity would not reflect the linked filter, so the
					// code chooses an incremental sync without analysis, as the log text says.
					if (syncFilter.LinkedFilterAllowed(meta) && syncFilter.NeedsLinkedFilter(meta.Name, true))
					{
						if (LogDetails != null) LogDetails(meta.Name + ": CantAnalyze(SyncLinked)");

						m_action = SyncType.IncSync;
						return;
					}

					if (!meta.IsOnlineAggregateQuerySupported(true))
					{
						if (LogDetails != null) LogDetails(meta.Name + ": CantAnalyze(OnlineAggregateQueryNotSupported)");

						m_action = SyncType.IncSync;
						return;
					}

					if (meta.IsSalesforce  && MobileCrm.Data.WebService.Salesforce.SalesforceSchema.FeedItem.LocallyCachedChildEntities.Contains(meta.Name))
					{
						if (LogDetails != null) LogDetails(meta.Name + ": Skip(SyncedWithFeedItem)");

						m_action = SyncType.Skip;
						return;
					}

					if (meta.Name == "businessprocessflowinstance")  //CRM2016 / CFI synchronization!
					{
						m_action = SyncType.IncSync;
						return;
					}

					// Left undecided so that Execute runs the count queries.
					m_action = SyncType.Unknown;
				}

				/// <summary>
				/// Counts changed records since the last sync, by versionnumber when a row version
				/// exists or else by modifiedon converted to server time. Execute therefore expects
				/// lastSyncDate to be set whenever lastRowVersion is null or empty. A failed count
				/// leaves IncSync. A changed count of 0 gives Skip. A changed count of 100 or less
				/// gives IncSync for entities without a parent. Otherwise a second query counts all
				/// filtered records.
				/// </summary>
				public void Execute()
				{
					int t0 = Environment.TickCount;
					StringBuilder sb = new StringBuilder();

					SyncType syncType = SyncType.IncSync;

					string msg;
					Fetch fetch = new Fetch(meta);
					Filter filter = fetch.Entity.Filter.And();
					if (string.IsNullOrEmpty(lastRowVersion))
					{
						filter.Where("modifiedon", "ge", service.ToServerTime(lastSyncDate.Value));
					}
					else
					{
						filter.Where("versionnumber", "ge", lastRowVersion);
					}

					cnt_inc = GetAggregateCount(service, fetch, meta.PrimaryKey, out msg);
					sb.Append("Inc:");

					if (!cnt_inc.HasValue)
						sb.Append(msg);
					else if (cnt_inc.Value == 0)
					{
						syncType = SyncType.Skip;
						sb.Append("0");
					}
					else if (cnt_inc.Value <= 100 && Metadata.GetEntityParent(meta.Name, false) == null)
					{
						//must not enter this branch for child entitites (parent might have to be sync'd)
						syncType = SyncType.IncSync;
						sb.Append(cnt_inc.Value);
					}
					else
					{
						sb.Append(cnt_inc.Value == int.MaxValue ? "MAX" : cnt_inc.Value.ToString());

						// The count query overwrites the fetch's attributes and aggregate flags.
						// It therefore runs on the clone of the entity's sync filter, not on the
						// filter itself. Orders are dropped because a single count needs no
						// sorting.
						fetch = syncFilter.GetFilter(meta.Name).Clone();
						fetch.Entity.Orders = null;

						cnt_full = GetAggregateCount(service, fetch, meta.PrimaryKey, out msg);
						sb.Append(" Full:");
						if (!cnt_full.HasValue)
							sb.Append(msg);
						else
						{
							if (cnt_full.Value == 0)
								syncType = SyncType.Skip;
							else if (cnt_full.Value != int.MaxValue)
							{
								// FullSync wins only when the changes exceed 100 and also exceed
								// 1.5 times the total. For example, inc 400 and full 200 give 300
								// < 400, so FullSync. Inc 400 and full 300 give 450, so IncSync. A
								// full count at int.MaxValue keeps IncSync.
								syncType = cnt_inc.Value > 100 && (cnt_full.Value * 3 / 2) < cnt_inc.Value
									? SyncType.FullSync
									: SyncType.IncSync;
							}
							sb.Append(cnt_full.Value == int.MaxValue ? "MAX" : cnt_full.Value.ToString());
						}
					}

					// Produces lines such as "account Inc:250 Full:120 -> FullSync (730ms)". Here
					// 120*3/2 = 180 < 250, and the duration is shown only above 500 ms.
					if (LogDetails != null)
					{
						int duration = Environment.TickCount - t0;
						sb.Append(" -> ").Append(syncType);
						if (duration > 500)
						{
							sb.Append(" (").Append(duration).Append("ms)");
						}
						sb.Insert(0, " ").Insert(0, meta.Name);
						LogDetails(sb.ToString());
					}

					m_action = syncType;
				}

				/// <summary>
				/// FindProperty returns this integer property for any attribute name, so the "cnt"
				/// alias in the response is read as an integer.
				/// </summary>
				static MetaProperty dummyCrm4Property = new MetaProperty("cnt", CrmType.Integer);
				/// <summary>
				/// Changes the passed fetch into a single count over prop, aliased "cnt", with
				/// aggregate and no-lock set, then executes it. It returns the count. It returns
				/// null with errorMessage set when there is no response or an error. It returns
				/// int.MaxValue when the error text contains AggregateQueryRecordLimit.
				/// </summary>
				int? GetAggregateCount(ICrmService service, MobileCrm.Data.FetchXml.Fetch fetch, MetaProperty prop, out string errorMessage)
				{
					List<Attribute> atts = new List<Attribute>();
					atts.Add(new Attribute(prop) { Aggregate = "count", Alias = "cnt" });

					fetch.Entity.Attributes = atts;
					fetch.IsAggregate = true;

					fetch.NoLock = "true";
					// The start time is taken before the query runs, so it is never later than the
					// moment the counts describe.
					m_startSync = DateTime.UtcNow;

					errorMessage = null;
					var xml = fetch.Serialize();
					try
					{
						var e = service.ExecuteFetch(xml, new FetchRequestParams() { FindProperty = (s) => dummyCrm4Property }).FirstOrDefault();
						if (e == null)
							errorMessage = "NoResponse";
						else
						{
							object val = e["cnt"];
							return Convert.ToInt32(val);
						}
					}
					catch (Exception e)
					{
						// The record limit is not treated as a failure: int.MaxValue is logged as
						// "MAX" by Execute.
						if (e.Message.IndexOf("AggregateQueryRecordLimit") >= 0)
							return int.MaxValue;

						errorMessage = e.Message;
						// Besides the message, the exception itself is kept in m_exception.
						m_exception = e;
					}
					return null;
				}
			}
		}

		class EntityDownloader
		{
			/// <summary>
			/// One page of downloaded entities, with the sum of their EstimateSize values and the
			/// fetch's LastRowVersion at the moment the page was recorded.
			/// </summary>
			public struct ResultBatch
			{
				List<MobileCrm.Data.WebService.ServerEntity> m_entities;
				int m_size; //real size would be nicer...
				string m_lastRowVersion;

				public ResultBatch(List<MobileCrm.Data.WebService.ServerEntity> entities, int entities_size, string last_row_version)
				{
					m_entities = entities;
					m_size = entities_size;
					m_lastRowVersion = last_row_version;
				}

				public List<MobileCrm.Data.WebService.ServerEntity> Entities
				{
					get { return m_entities;  }
				}

				public int Size
				{
					get { return m_size; }
				}

				public string LastRowVersion
				{
					get { return m_lastRowVersion; }
				}
			}

			/// <summary>
			/// Waiting means queued. Downloading means at least one full page has been recorded.
			/// Ready means the final batch has been recorded.
			/// </summary>
			enum DownloadJobStatus { Waiting, Downloading, Ready }
			class DownloadJob
			{
				public DownloadJobStatus status;
				/// <summary>
				/// Nonzero while GetChanges or its iterator is consuming this job; NeedsPause never
				/// pauses an active job.
				/// </summary>
				public byte bActive;
				public MetaEntity meta;
				public MobileCrm.Data.WebService.FetchRequestParams FetchParams;
				public string LastRowVersion;
				public DateTime? LastSyncDate;
				public int downloadStart;
				public DateTime StartSyncDate;
				/// <summary>
				/// Assigned in the order addEntity runs; NeedsPause treats a lower id as an earlier
				/// job.
				/// </summary>
				public int id; //order in which the jobs were added

				public List<ResultBatch> results; //preserves order
				public long downloadedSize;
				public int cntEntities; //returned so far

				public DownloadJob(int id, MetaEntity meta, Anchor anchor, int pg_size)
				{
					this.id = id;
					this.meta = meta;
					anchor.GetTableLastSync(meta.Name, out this.LastRowVersion, out this.LastSyncDate);
					FetchParams = new MobileCrm.Data.WebService.FetchRequestParams();
					if (pg_size > 0)
					{
						FetchParams.PageSize = pg_size;
					}
					else
					{
						FetchParams.PageSize = meta.FetchPageSize();
					}
					downloadedSize = 0;
					status = DownloadJobStatus.Waiting;
					results = new List<ResultBatch>();
					cntEntities = 0;
					bActive = 0;
					downloadStart = 0;
				}

				public string Name
				{
					get { return meta.Name; }
				}
			}

			public MobileCrm.Data.WebService.ICrmService m_service;
			int m_maxRecv;
			SyncFilter m_syncFilter;

			Action<int> m_progressCallback;
			/// <summary>
			/// Number of jobs in the first queue; jobs past it wait in m_downloadJobs2 until every
			/// thread has run out of first-queue work.
			/// </summary>
			int m_barrier;

			/// <summary>
			/// Estimated bytes downloaded but not yet consumed; the peak goes into m_maxWaitingSize
			/// for the Close report.
			/// </summary>
			long m_waitingSize;
			long m_maxWaitingSize;
			int m_nDownloadedObjects;

			int m_threadCounter;
			int m_nActiveThreads;
			int m_nAllThreads;
			Queue<DownloadJob> m_downloadJobs2;
			List<string> m_unchangedEntities;

			object m_lock = new object();
			Dictionary<string, DownloadJob> m_allJobs = new Dictionary<string, DownloadJob>();
			Queue<DownloadJob> m_downloadJobs = new Queue<DownloadJob>();
			volatile bool m_bStop;
			System.Exception m_exception;

			public EntityDownloader(int maxRcv, Action<int> progressCallback)
			{
				m_maxRecv = maxRcv;
				m_progressCallback = progressCallback;
			}

			double m_pausedTime;

			int m_t0;
			int m_t1;

			const int m_sleepDuration = 10;


			/// <summary>
			/// Drops upload-only entities and entities with a stop filter, lowering the barrier for
			/// each one dropped before it. Priority entities that fall before the barrier move to
			/// the front. For example, with 5 entities, indBarrier 3 and index 1 upload-only, the
			/// barrier becomes 2: two jobs go to the first queue and two to the second. The thread
			/// count is the longer queue's length, capped at NumDownloaderThreads.
			/// </summary>
			public void BeginDownload(Anchor anchor, List<MetaEntity> entities, ICrmService service, SyncFilter syncFilter, SESetup.SEAdvancedSetup advancedSetup, List<string> unchangedEntities, int indBarrier = 0)
			{
				m_syncFilter = syncFilter;
				m_service = service;
				m_unchangedEntities = unchangedEntities;

				m_barrier = indBarrier > 0 ? indBarrier : entities.Count;

				List<MetaEntity> entitiesDownloadedNotByPriority = new List<MetaEntity>();
				for (int i = 0; i < entities.Count; ++i)
				{
					MetaEntity me = entities[i];
					if (!me.UploadOnly && !syncFilter.HasStopFilter(me)) //we can't download any records
					{
						entitiesDownloadedNotByPriority.Add(me);  // we can download them at any time and maybe there won't be any other download barrier/priority entities
					}
					else if (i < m_barrier)
					{
						m_barrier -= 1;
					}
				}
				entities = entitiesDownloadedNotByPriority;


				m_t0 = Environment.TickCount;
				m_exception = null;
				m_bStop = false;

				int ind = 0;
				// Page size precedence: the per-entity DownloadPageSize, then the global
				// DownloadPageSize capped at 500 for email, then 0, which makes DownloadJob use
				// meta.FetchPageSize().
				Action<Queue<DownloadJob>, MetaEntity> addEntity = delegate(Queue<DownloadJob> downloadJobs, MetaEntity meta)
				{
					int pageSize = 0;
					if (advancedSetup != null)
					{
						if (advancedSetup.Entities != null)
						{

							var entitySetup = advancedSetup.Entities.Find(se => se.EntityName == meta.Name);
							if (entitySetup.DownloadPageSize != 0)
							{
								pageSize = entitySetup.DownloadPageSize;
							}
						}
						if (pageSize == 0)
						{
							pageSize = advancedSetup.DownloadPageSize;

							// on devices with limited memory, decrease fetch page size for email
							if (pageSize > 500 && meta.Name == EmailModel.Schema.EntityName)
								pageSize = 500;
						}
					}

					DownloadJob job = new DownloadJob(ind++, meta, anchor, pageSize);
					downloadJobs.Enqueue(job);
					// Jobs are keyed by entity name, so a repeated name makes Dictionary.Add throw
					// ArgumentException.
					m_allJobs.Add(meta.Name, job);
				};

				entities = entities.Where(m => !m.UploadOnly && !syncFilter.HasStopFilter(m)).ToList();
				if (advancedSetup != null && advancedSetup.Entities != null && advancedSetup.Entities.Count > 0)
				{
					var entitySetups = advancedSetup.Entities;
					// Visits every setup flagged HasPriority in list order by restarting FindIndex
					// after the last hit. Each entity moved from before the barrier also lowers
					// the barrier, so the split stays on the same entity.
					for (int i = -1; (i = entitySetups.FindIndex(i + 1, es => es.HasPriority)) >= 0; )
					{
						var entitySetup = entitySetups[i];
						var entityName = entitySetup.EntityName;

						int indProp = entities.FindIndex(m => m.Name == entityName);
						if (indProp >= 0 && indProp < m_barrier)
						{
							addEntity(m_downloadJobs, entities[indProp]);
							entities.RemoveAt(indProp);
							m_barrier -= 1;
						}
					}
				}
				int cnt = m_barrier < entities.Count ? m_barrier : entities.Count;
				for (int i = 0; i < cnt; i++)
				{
					addEntity(m_downloadJobs, entities[i]);
				}

				if (m_barrier < entities.Count)
				{
					m_downloadJobs2 = new Queue<DownloadJob>();
					for (int i = m_barrier; i < entities.Count; i++)
					{
						addEntity(m_downloadJobs2, entities[i]);
					}
				}

				// If a thread fails to start, m_bStop makes the threads already started exit, and
				// the error propagates.
				if (m_allJobs.Count > 0) //if m_allJob.Count>0, the m_downloadJobs==null can't happen
				{
					//start downloaders...
					int nThreads = m_downloadJobs.Count;
					if (m_downloadJobs2 != null && m_downloadJobs2.Count > m_downloadJobs.Count)
						nThreads = m_downloadJobs2.Count;

					if (nThreads > SyncEngineSetup.NumDownloaderThreads)
					{
						nThreads = SyncEngineSetup.NumDownloaderThreads;
					}

					try
					{
						for (int i = 0; i < nThreads; ++i)
						{
							new Thread(Downloader).Start();
						}
					}
					catch
					{
						m_bStop = true;
						throw;
					}

					m_nAllThreads = nThreads;
				}
			}

			/// <summary>
			/// Called under m_lock. A batch is always appended, even an empty one, so the final
			/// batch carries the last row version. Sizes, counts and progress change only for
			/// non-empty batches.
			/// </summary>
			void OnBatchDownloaded(DownloadJob job, List<MobileCrm.Data.WebService.ServerEntity> entities, int entities_size)
			{
				ResultBatch result = new ResultBatch(entities, entities_size, job.FetchParams.LastRowVersion);
				job.results.Add(result);
				if (entities.Count > 0)
				{
					job.downloadedSize += entities_size;
					job.cntEntities += entities.Count;
					m_waitingSize += entities_size;
					m_nDownloadedObjects += entities.Count;
					if (m_maxWaitingSize < m_waitingSize)
						m_maxWaitingSize = m_waitingSize;
					m_progressCallback(entities.Count);
				}
			}

			/// <summary>
			/// Above DownloaderCacheSize every inactive job pauses, and below three quarters of it
			/// none does. In between, a job pauses only when some job met before it in m_allJobs
			/// has a lower id, no consumer, and is still downloading. With a 100 MB cache and 80 MB
			/// waiting, 80 is above 75, so earlier jobs are checked. The walk stops at the first
			/// job whose id is not lower.
			/// </summary>
			bool NeedsPause(DownloadJob job)
			{
				lock (m_lock)
				{
					if (job.bActive != 0)
						return false;

					int sz = SyncEngineSetup.DownloaderCacheSize;
					if (m_waitingSize > sz)
					{
						return true;
					}
					if (m_waitingSize < sz / 4 * 3)
					{
						//queue is filling up => don't pause other jobs
						return false;
					}

					//process jobs and don't allow ready jobs to take more space
					foreach (var kvp in m_allJobs)
					{
						DownloadJob preceding_job = kvp.Value;
						if (preceding_job.id >= job.id)
							break;

						if (preceding_job.bActive == 0 && preceding_job.status == DownloadJobStatus.Downloading)
						{
							return true;
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Polls every 100 ms. Each poll adds 100 divided by the active thread count, so the
			/// total approximates time with all threads paused, which Close reports as a
			/// percentage.
			/// </summary>
			void PauseIfNeeded(int taskNo, DownloadJob job)
			{
				while (!m_bStop && NeedsPause(job))
				{
					Thread.Sleep(100);
					lock (m_lock)
					{
						m_pausedTime += 100.0 / m_nActiveThreads;
					}
				}
			}

			/// <summary>
			/// Acts only when SyncEngineSetup.StripHtml is on and the entity is email, replacing a
			/// non-null description with its HTML-stripped text.
			/// </summary>
			public static void StripHtml(MobileCrm.Data.WebService.ServerEntity remote, string entityName)
			{
				if (SyncEngineSetup.StripHtml && entityName == EmailModel.Schema.EntityName)
				{
					object val;
					if (remote.TryGetValue(EmailModel.Schema.description, out val) && val != null)
					{
						remote[EmailModel.Schema.description] = HtmlTools.RegexStripHTML(val.ToString());
					}
				}
			}

			/// <summary>
			/// Worker loop. It takes a job from the first queue and exits when that queue is empty
			/// and no second queue exists. Otherwise it counts itself suspended and polls until all
			/// threads are suspended; then one thread swaps the second queue in and every thread
			/// continues.
			/// </summary>
			void Downloader()
			{
				int taskNo;
				lock (m_lock)
				{
					taskNo = m_threadCounter++;
					m_nActiveThreads++;
				}

				bool bIncSyncUsesVersionNumberSorting = SyncEngineSetup.IncSyncUsesVersionNumberSorting;
				bool bSupportInterruptedEntitySync = SyncEngineSetup.SupportInterruptedEntitySync;
				while (!m_bStop)
				{
					DownloadJob job = null;
					Fetch fetch = null;
					int t0 = 0;
					try
					{
						lock (m_lock)
						{
							if (m_downloadJobs.Count > 0)
							{
								job = m_downloadJobs.Dequeue();
								job.downloadStart = Environment.TickCount;
								job.StartSyncDate = DateTime.UtcNow;
							}
							else if (m_downloadJobs2 == null)
								break;
							else  //job dependent on this job can proceed...
								++m_nSuspendedThreads;
						}

						if (job == null)
						{
							//all threads are waiting for the last set of downloads...
							while (!m_bStop)
							{
								lock (m_lock)
								{
									if (m_nSuspendedThreads == m_nAllThreads)
									{
										//release threads that are waiting on jobs that will never finish (due to hierarchical dependencies)
										if (m_downloadJobs2 != null)
										{
											m_downloadJobs = m_downloadJobs2;
											m_downloadJobs2 = null;
										}

										break;
									}
								}
								Thread.Sleep(100);
							}
							continue;
						}

						if (UseRowVersionSync(job.meta))
						{
							// With this flag set, GetChanges waits for more than one batch before
							// it hands the job to a consumer.
							job.FetchParams.RequestMinActiveRowVersion = true;
						}

						// Close sets m_service to null, so the reference is read once and checked.
						var service = m_service; //make sure that the service reference is cached here (it might be destroyed)
						if (m_bStop || service == null)
							break;

						fetch = service.CreateSyncFetch(job.meta, m_syncFilter, job.LastSyncDate, job.LastRowVersion, bIncSyncUsesVersionNumberSorting, bSupportInterruptedEntitySync, m_unchangedEntities, SyncEngine.HasActivityPartyProperties(job.meta));
						job.FetchParams.FindProperty = job.meta.FindProperty;
						job.FetchParams.IsDistinct = fetch.CheckNeedsDistinct();
						job.FetchParams.ResolveLabels = (job.meta.Attributes & MetaFlags.ResolveLabels) != 0;

						t0 = Environment.TickCount;
						// Results are read lazily and grouped into pages of PageSize. Each full
						// page is published under m_lock with status Downloading. After the loop,
						// the remainder, which may be empty, is published and the job marked
						// Ready, unless a stop was requested.
						var reader = service.ExecuteFetch(fetch, job.FetchParams);
						int pgSize = job.FetchParams.PageSize;

						List<MobileCrm.Data.WebService.ServerEntity> entities = null;
						using (var enumerator = reader.GetEnumerator())
						{
							entities = new List<MobileCrm.Data.WebService.ServerEntity>();
							int size = 0;

							while (!m_bStop && enumerator.MoveNext())
							{
								MobileCrm.Data.WebService.ServerEntity remote = enumerator.Current;
								StripHtml(remote, job.Name);
								entities.Add(remote);
								size += remote.EstimateSize();

								if (!m_bStop && entities.Count >= pgSize)
								{
									lock (m_lock)
									{
										OnBatchDownloaded(job, entities, size);
										job.status = DownloadJobStatus.Downloading;

										entities = new List<MobileCrm.Data.WebService.ServerEntity>();
										size = 0;
										if (job.cntEntities >= m_maxRecv)
											break;//stop downloading => sync anchor will persist last received row + user will be forced to sync again
									}
									// The pause runs outside the lock so consumers can drain
									// batches. t0 is reset afterwards so the timeout check below
									// measures time since the last page.
									PauseIfNeeded(taskNo, job);
									t0 = Environment.TickCount;
								}
							}
							lock (m_lock)
							{
								if (!m_bStop)
								{
									OnBatchDownloaded(job, entities, size);
									job.status = DownloadJobStatus.Ready;
								}
							}
						}
					}
					catch (Exception e)
					{
						// Only the first exception is kept, wrapped with the job name. The fetch
						// XML is attached only when the failing fetch ran more than 60 s. Setting
						// m_bStop ends every thread and consumer.
						lock (m_lock)
						{
							if (m_exception == null)
							{
								string jn = "(none)";
								if (job != null)
									jn = job.Name;

								string fetchInfo = null;
								if (fetch != null && (Environment.TickCount - t0 > 60000))
								{
									fetchInfo = fetch.Serialize();
								}

								m_exception = new SyncDownloadException("Exception while fetching entity " + jn, e) { FetchInfo = fetchInfo };
							}
							m_bStop = true;
						}
					}
				}

				// The last thread to finish records m_t1, which Close uses for the duration.
				lock (m_lock)
				{
					if (--m_nActiveThreads == 0)
					{
						m_t1 = Environment.TickCount;
					}
				}
			}

			string m_lastLog;

			/// <summary>
			/// Calls to these methods are removed at compile time unless
			/// _REPORT_DOWNLOADER_DETAILS_ is defined.
			/// </summary>
			[Conditional("_REPORT_DOWNLOADER_DETAILS_")]
			void LogDetails(string fmt, params object[] args)
			{
			}

			[Conditional("_REPORT_DOWNLOADER_DETAILS_")]
			void UIWaitLog(string s)
			{
				if (s != m_lastLog)
				{
					m_lastLog = s;
				}
			}


			private int m_nSuspendedThreads;

			void CheckException()
			{
				if (m_exception != null)
					throw m_exception;
			}

			/// <summary>
			/// An unknown entity name yields an empty enumerator. Otherwise the job is marked
			/// active so it is never paused. The method then polls every 10 ms, calling
			/// enumIdleCallback each time, until the job is Ready or has started downloading. When
			/// RequestMinActiveRowVersion is set, it also needs at least two batches. It then
			/// reports StartSyncDate and MinActiveRowVersion back to the caller. Downloader errors
			/// are rethrown by CheckException.
			/// </summary>
			public IEnumerator<MobileCrm.Data.WebService.ServerEntity> GetChanges(string metaName, MobileCrm.Data.WebService.FetchRequestParams fetchParams, ref DateTime syncStart, Action enumIdleCallback)
			{
				DownloadJob job;
				if (!m_allJobs.TryGetValue(metaName, out job))
				{
					return Enumerable.Empty<MobileCrm.Data.WebService.ServerEntity>().GetEnumerator();
				}

				lock (m_lock)
				{
					job.bActive = (byte)1;
				}

				while (true)  // a job can become inactive, if CheckException throws an exception...
				{
					CheckException();
					bool bReady = false;
					lock (m_lock)
					{
						if (job.status == DownloadJobStatus.Ready)
						{
							bReady = true;
						}
						else if (job.status == DownloadJobStatus.Downloading)
						{
							if (!job.FetchParams.RequestMinActiveRowVersion)
							{
								//start enumerator, data is being downloaded in the background...
								bReady = true;
							}
							else if (job.results.Count > 1)
							{
								bReady = true;
							}
						}
					}

					if (bReady)
					{
						syncStart = job.StartSyncDate;
						fetchParams.MinActiveRowVersion = job.FetchParams.MinActiveRowVersion;
						
						return GetEnumerator(job);
					}
					else
					{
						Thread.Sleep(10);
					}
					if (enumIdleCallback != null)
						enumIdleCallback();
				}
			}

			/// <summary>
			/// Takes batches by index under m_lock but yields items outside it, clearing each slot
			/// as it goes. After each batch, its size is subtracted from m_waitingSize, which lets
			/// paused downloaders resume. When no new batch exists and the job is not Ready, the
			/// iterator sleeps 10 ms and yields null, so consumers receive null items while
			/// waiting. A stop rethrows the stored exception or ends the enumeration.
			/// </summary>
			IEnumerator<MobileCrm.Data.WebService.ServerEntity> GetEnumerator(DownloadJob job)
			{
				List<ResultBatch> results = job.results;
				int batch_index = 0;
				int n_returned = 0;

				for ( ; ;)
				{
					if (m_bStop)
					{
						CheckException();
						break;
					}

					List<MobileCrm.Data.WebService.ServerEntity> entities = null;
					int entities_size = 0;
					bool bFinished = false;
					string lastRowVersion = null;
					lock (m_lock)
					{
						if (batch_index < results.Count)
						{
							var r = results[batch_index];
							entities = r.Entities;
							entities_size = r.Size;
							lastRowVersion = r.LastRowVersion;
							batch_index += 1;
						}
						else if (job.status == DownloadJobStatus.Ready)
						{
							bFinished = true;
						}
					}

					if (entities != null)
					{
						int cnt = entities.Count;
						for (int j = 0; j < cnt; ++j)
						{
							++n_returned;
							var item = entities[j];
							entities[j] = null; //gc can collect this item now
							yield return item;
							//subsequent object MUST be retrieved before previous object is released
							//because some entities do not save values at edit time (checkboxcontainer, applicationuser, stringmap, optionset, i18n, document bodies)...
							//it's suboptimal but necessary because we can't hold the lock (risk cache overflow)
						}

						// Set only after every item of the batch has been yielded, so it reflects
						// the last fully consumed batch.
						LastRowVersion = lastRowVersion;
						lock (m_lock)
						{
							m_waitingSize -= entities_size;
						}
						entities.Clear();
					}

					if (bFinished)
					{
						job.bActive = 0;
						yield break;
					}
					CheckException();
					if (entities == null)
					{
						const int sleepDuration = 10;//ms
						Thread.Sleep(sleepDuration);
						yield return null;
					}
					entities = null;
					lastRowVersion = null;
				}
			}


			/// <summary>
			/// Row version of the last batch fully handed out by any job's iterator; each batch
			/// overwrites it.
			/// </summary>
			public string LastRowVersion
			{
				get;
				set;
			}



			/// <summary>
			/// Stops all threads and drops the service, so a second call returns null. A status
			/// line is built only when objects were downloaded. UsedCache rounds to the nearest MB:
			/// 5,857,280 bytes plus 524,288 gives 6,381,568, which integer-divides by 1,048,576 to
			/// 6. PausedFor appears only above 1%; for example, 1500 ms paused over 10000 ms gives
			/// 15%.
			/// </summary>
			public string Close()
			{
				string status = null;
				int sz;
				lock (m_lock)
				{
					m_bStop = true;
					if (m_service != null)
					{
						if (m_nDownloadedObjects > 0)
						{
							StringBuilder configInfo = new StringBuilder();
							configInfo.Append("<Downloader CacheSize=").Append((sz = SyncEngineSetup.DownloaderCacheSize) / 1024 / 1024).Append("MB");
							configInfo.Append(" UsedCache=").Append((m_maxWaitingSize + 1024 * 1024 / 2) / 1024 / 1024).Append("MB");

							if (m_t1 == 0)
							{
								m_t1 = Environment.TickCount;
							}
							int dur = m_t1 - m_t0;
							int p = m_pausedTime == 0 ? 0 : (int)(m_pausedTime / dur * 100.0 + 0.5);
							if (p > 1)
							{
								configInfo.Append(" PausedFor=").Append(p).Append('%');
							}

							configInfo.AppendLine("/>");
							status = configInfo.ToString();
						}

						m_service = null;
					}
				}
				return status;
			}
		}

		partial class EntityUploader
		{
			ICrmService m_service2; // Crm4 for upload operations

			private readonly int m_maxDataSize;

			//5 should be enough to give token for the buggy codes and logging as such
			internal static int cntLoggedErrors;
			int m_nWebCalls;

			/// <summary>
			/// Volatile makes reads see writes made on other threads without a lock.
			/// </summary>
			volatile int m_threadCounter;
			volatile int m_threadCount;
			List<UploadRequest> m_completedRequests;
			bool m_bFailed;
			Exception m_fatalError;
			SyncEngine Engine;
		}
	}
}
