using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// Provides client side synchronization of data between Mobile Business and the WebService of Microsoft CRM.
	/// </summary>
	public partial class SyncEngine
	{
		private partial class SyncAnalyzer
		{
			private Exception m_fatalException;
			private Dictionary<string, Job> m_allJobs;
			private object m_lock = new object();
			private List<Job> m_jobs;
			private int m_threadCount;
			private volatile bool m_bStop;

			// Analyze changes in server data and decide on the sync method (Full, Incremental, Skip) for each entity
			public static List<MetaEntity> SyncEntities(SyncEngine SE, IDatabase db, Anchor syncAnchor, SyncFilter syncFilter, List<MetaEntity> entities, List<string> unchangedEntities)
			{
				// A store that was never synced downloads every entity, so no analysis is needed.
				if (!syncAnchor.WasEverSynced())
					return entities;

				var syncAnalyzer = new SyncAnalyzer(SE, syncAnchor, syncFilter, entities);
				// m_allJobs stays null for Mobile servers, and then all entities are kept.
				if (syncAnalyzer.m_allJobs == null) return entities;

				var list = new List<MetaEntity>();
				for (var i = 0; i < entities.Count; i++)
				{
					MetaEntity meta = entities[i];
					SyncAnalyzer.Job job;
					if (syncAnalyzer.m_allJobs.TryGetValue(meta.Name, out job))
					{
						if (job.m_action == SyncAnalyzer.SyncType.Skip)
						{
							// Skipped tables are stamped with the time the count query was sent,
							// so the next incremental sync starts from that point.
							syncAnchor.MarkTableSynced(db, meta.Name, job.m_startSync, null);
							unchangedEntities.Add(meta.Name);
						}
						else
						{
							if (job.m_action == SyncAnalyzer.SyncType.FullSync)
							{
								// Clearing the last-sync anchor and the incomplete flag makes the
								// download fetch the whole table.
								syncAnchor.ClearTableLastSync(meta.Name, db);
								Anchor.ClearTableIncompleteFlag(db, meta.Name);
							}
							list.Add(meta);
						}
					}
				}
				return list;
			}
			

			private partial class Job
			{
				private ICrmService service;
				public MetaEntity meta;
				public string lastRowVersion;
				public DateTime? lastSyncDate;
				public SyncFilter syncFilter;
				Action<string> LogDetails;
				public SyncType m_action;
				public Exception m_exception;
				public DateTime m_startSync;
				public int? cnt_inc;
				public int? cnt_full;

			}

			private static void ExecuteSalesforceJobs(SalesforceService service, List<Job> jobs, Action<string> LogDetails)
			{
				int jobCount = jobs.Count;
				var fetches = new List<Fetch>(jobCount);

				foreach (var job in jobs)
				{
					var fetch = new Fetch(job.meta);
					fetch.IsAggregate = true;
					var filter = fetch.Entity.Filter.And();
					// With no row version the count falls back to modifiedon from the last sync
					// date, which must be set in that case.
					if (string.IsNullOrEmpty(job.lastRowVersion))
						filter.Where("modifiedon", "ge", ICrmServiceHelper.ToServerTime(service, job.lastSyncDate.Value));
					else
						filter.Where("versionnumber", "ge", job.lastRowVersion);

					var attributes = new List<MobileCrm.Data.FetchXml.Attribute>();
					attributes.Add(new MobileCrm.Data.FetchXml.Attribute(job.meta.PrimaryKey)
					{
						Aggregate = "count",
						Alias = "cnt"
					});
					fetch.Entity.Attributes = attributes;

					fetches.Add(fetch);
				}

				// Taken before the query, so changes made while it runs fall inside the next
				// window.
				var startTicksUtc = DateTime.UtcNow;

				var responses = service.ExecuteMultipleAggregateFetches(fetches);
				// Responses are matched to jobs by index, so the order of fetches and jobs must
				// stay the same.
				for (var i = jobCount - 1; i >= 0; i--)
				{ // process in backward direction for performance
					var job = jobs[i];
					var response = responses[i];

					var ex = response as Exception;
					if (ex != null)
					{
						job.m_exception = ex;
						job.m_action = SyncAnalyzer.SyncType.IncSync;
						if (LogDetails != null)
							LogDetails(job.meta.Name + " GetIncCountError[" + ex.GetExtendedMessage() + "] -> IncSync");
						continue;
					}

					var resp = response as ServerEntity;
					if (resp != null)
					{
						var cnt = Convert.ToInt32(resp["cnt"]);
						job.cnt_inc = cnt;
						if (cnt == 0)
						{
							job.m_action = SyncAnalyzer.SyncType.Skip;
							job.m_startSync = startTicksUtc;
							if (LogDetails != null)
							{
								LogDetails(job.meta.Name + " Inc:0 -> Skip");
							}
						}
						else if (cnt <= 500)
						{
							job.m_action = SyncAnalyzer.SyncType.IncSync;
							if (LogDetails != null)
							{
								LogDetails(job.meta.Name + " Inc:" + cnt + " -> IncSync");
							}
						}
					}
					else
					{
						job.m_action = SyncAnalyzer.SyncType.IncSync;
						if (LogDetails != null)
						{
							LogDetails(job.meta.Name + " Inc:NoResponse -> IncSync");
						}
					}
					
				}

				// Only jobs still Unknown, those with more than 500 changes, need the full count;
				// cnt_inc is always set for them.
				jobs = jobs.FindAll(x => x.m_action == SyncAnalyzer.SyncType.Unknown);
				jobCount = jobs.Count;
				if (jobCount > 0)
				{
					fetches = new List<Fetch>(jobCount);
					foreach (var job in jobs)
					{
						var full = job.syncFilter.GetFilter(job.meta.Name).Clone();
						full.IsAggregate = true;
						full.Entity.Orders = null; //not used in count fetches
						var attributes = new List<MobileCrm.Data.FetchXml.Attribute>();
						attributes.Add(new MobileCrm.Data.FetchXml.Attribute(job.meta.PrimaryKey)
						{
							Aggregate = "count",
							Alias = "cnt"
						});
						full.Entity.Attributes = attributes;
						fetches.Add(full);
					}
					responses = service.ExecuteMultipleAggregateFetches(fetches);

					for (var i = jobCount - 1; i >= 0; i--)
					{ // process in backward direction for performance
						var job = jobs[i];
						var response = responses[i];
						// Defaults to IncSync, so errors and missing responses never leave a job
						// Unknown.
						job.m_action = SyncAnalyzer.SyncType.IncSync;

						var ex = response as Exception;
						if (ex != null)
						{
							job.m_exception = ex;
							if (LogDetails != null)
								LogDetails(job.meta.Name + " GetFullCountError[" + ex.GetExtendedMessage() + "] -> IncSync");
							continue;
						}

						var resp = response as ServerEntity;
						if (resp != null)
						{
							int cntFull = Convert.ToInt32(resp["cnt"]);
							int cntInc = job.cnt_inc.Value;
							job.cnt_full = cntFull;
							// Full sync is chosen only when more than 100 rows changed and the
							// changed count exceeds 1.5 times the full count. For example, full 60
							// gives 90, and 101 changes or more force FullSync.
							job.m_action = (cntInc > 100 && (cntFull * 3 / 2 < cntInc)) ? SyncType.FullSync : SyncType.IncSync;
							if (LogDetails != null)
							{
								LogDetails(job.meta.Name + " Inc:" + cntInc + " Full:" + cntFull + " -> " + job.m_action);
							}
						}
						else
						{
							if (LogDetails != null)
							{
								LogDetails(job.meta.Name + " Full:NoResponse -> IncSync");
							}
						}
					}
				}
			}
			
			private void Downloader()
			{
				// The counter is raised under the lock before work starts, so the wait loop in the
				// constructor sees this thread running.
				lock (m_lock) m_threadCount++;

				while (!m_bStop)
				{
					Job job = null;

					lock (m_lock)
					{
						if (m_jobs.Count == 0)
							break;
						var index = m_jobs.Count - 1;
						job = m_jobs[index];
						m_jobs.RemoveAt(index);
					}

					try
					{
						job.Execute();
					}
					catch (Exception ex)
					{
						job.m_exception = ex;
					}
					// Any job error stops every downloader; jobs not yet taken keep their Unknown
					// action.
					if (job.m_exception != null)
					{
						lock (m_lock)
						{
							m_fatalException = job.m_exception;
							m_bStop = true;
						}
					}
				}

				lock (m_lock) m_threadCount--;
			}
			private bool m_enableBatchSyncAnalyzer = true;

			private SyncAnalyzer(SyncEngine SE, Anchor syncAnchor, SyncFilter syncFilter, List<MetaEntity> entityList)
			{
				if (SE.m_service.ServerVersion == (int)Renvaren.Common.CrmServiceVersion.Xrm)
					return;
				var syncTimeMs = Environment.TickCount;
				SE.LogDetails("\n*** SyncAnalyzer ***");
				Action<string> LogDetails = null;
				if (SyncEngineSetup.DetailLogs)
				{
					LogDetails = (x) => { SE.LogDetails(x); };
				}
				m_allJobs = new Dictionary<string, Job>();
				m_jobs = new List<Job>();

				foreach (var meta in entityList)
				{
					var job = new Job(SE.m_service, meta, syncAnchor, syncFilter, LogDetails);
					m_allJobs.Add(meta.Name, job);
					if (job.m_action == SyncType.Unknown)
						m_jobs.Add(job);
				}

				if (m_jobs.Count > 0)
				{
					SalesforceService sfdcService = SE.m_service as SalesforceService;
					if (sfdcService != null && m_enableBatchSyncAnalyzer)
					{
						try
						{
							var sfdcJobs =
								m_jobs.FindAll(x => SalesforceMetadata.IsSalesforceEntity(x.meta.Name));
							ExecuteSalesforceJobs(sfdcService, sfdcJobs, LogDetails);
							m_jobs = m_jobs.FindAll(x => x.m_action == SyncType.Unknown);
						}
						catch (Exception eee)
						{
							m_fatalException = eee;
						}
					}
				}

				if (m_fatalException == null && m_jobs.Count > 0)
				{
					// The calling thread runs one downloader itself, so downloaderCount-1 extra threads are
					// started, and never more threads than jobs.
					int downloaderCount = SyncEngineSetup.NumDownloaderThreads + 2;
					downloaderCount = (downloaderCount > m_jobs.Count) ? m_jobs.Count : downloaderCount;
					for (int i = 1; i < downloaderCount; i++)
						new Thread(Downloader).Start();

					Downloader();
					// Polls every 30 ms until all downloaders have left, including the one run
					// inline above.
					while (true)
					{
						lock (m_lock)
						{
							if (m_threadCount == 0)
								break;
						}
						Thread.Sleep(30);
					}
				}

				try
				{
					foreach (var job in m_allJobs.Values)
					{
						if (job.m_action == SyncAnalyzer.SyncType.FullSync && Metadata.EntityHasChildren(job.meta.Name))
						{
							List<string> entityChildren = Metadata.GetEntityChildren(job.meta.Name, false);

							// check if ordinary relationships of children has changed to 
							// decide if children need to do full syncs because of their parent
							bool someChanges = false;

							// Without both counts for the parent, the children are simply given
							// the parent's FullSync.
							if (!job.cnt_inc.HasValue || !job.cnt_full.HasValue)
							{
								someChanges = true;
							}
							else
							{
								int cntInc = job.cnt_inc.Value;
								int cntFull = job.cnt_full.Value;

								foreach (var childEntityName in entityChildren)
								{
									Job childJob;
									if (m_allJobs.TryGetValue(childEntityName, out childJob))
									{
										if (childJob.m_action != SyncType.FullSync)
										{
											someChanges = true;
											var childCntInc = childJob.cnt_inc;
											var childCntFull = childJob.cnt_full;
											if (!childCntInc.HasValue || !childCntFull.HasValue)
											{
												// A child with an unknown count makes the total
												// unknown, and int.MaxValue then forces IncSync
												// below.
												cntFull = int.MaxValue;
												break;
											}
											// The sum saturates at int.MaxValue instead of
											// overflowing.
											cntInc = (cntInc == int.MaxValue || childCntInc.Value == int.MaxValue) ? int.MaxValue : cntInc + childCntInc.Value;
											cntFull = (cntFull == int.MaxValue || childCntFull.Value == int.MaxValue) ? int.MaxValue : cntFull + childCntFull.Value;
										}
									}
								}

								if (someChanges)
								{
									var oldAction = job.m_action;
									// The same 100-row and 1.5x rule is applied to the parent and
									// its children added together.
									job.m_action = (cntFull < int.MaxValue && cntInc > 100 && (cntFull * 3 / 2 < cntInc)) ? SyncType.FullSync : SyncType.IncSync;
									if (oldAction != job.m_action)
									{
										if (LogDetails != null)
										{
											LogDetails(job.meta.Name + " + child entities changed to " + job.m_action);
										}
									}
								}
							}

							if (someChanges)
							{
								// all children has to do the same sync operation as their parent entity
								foreach (var childEntityName in entityChildren)
								{
									Job childJob;
									if (m_allJobs.TryGetValue(childEntityName, out childJob))
									{
										// Children always follow the parent's final action, which
										// may now be IncSync instead of FullSync.
										childJob.m_action = job.m_action;
									}
								}
							}
						}
					}
				}
				catch (Exception ee)
				{
					// A failure while checking children is only logged; the actions set so far are
					// kept.
					SE.LogException("SyncAnalyzer.Children", ee);
				}

				var syncTimeMsAfter = Environment.TickCount;
				var msgFull = new StringBuilder();
				foreach (var job in m_allJobs.Values)
				{
					if (job.m_action == SyncType.FullSync)
						msgFull.Append(" ").Append(job.meta.Name);
				}

				SE.m_syncDetails.AppendLine().Append("<SyncAnalyzer");
				if (msgFull.Length > 0)
					SE.m_syncDetails.Append(" <FullSync").Append(msgFull.ToString()).Append("/>");
				var numSkip = 0;
				foreach (var job in m_allJobs.Values)
				{
					if (job.m_action == SyncType.Skip)
						numSkip++;
				}
				if (numSkip > 0)
					SE.m_syncDetails.Append(" SkipEntitys=").Append(numSkip);
				if (m_fatalException != null)
				{
					SE.LogException("Warning: SyncAnalyzer interrupted due to this error (Sync goes on, remaining entities use IncSync):", m_fatalException);
					SE.m_syncDetails.Append(" AnalysisBroken");
				}
				SE.m_syncDetails.AppendLine(" Tim=" + (syncTimeMsAfter - syncTimeMs) + "ms/>");
			}

			public static void Test(SyncEngine SE, Anchor syncAnchor, SyncFilter syncFilter, List<MetaEntity> entityList)
			{
				new SyncAnalyzer(SE, syncAnchor, syncFilter, entityList);
			}
		}
	}
}
