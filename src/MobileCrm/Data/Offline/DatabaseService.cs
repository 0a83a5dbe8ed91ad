/*
 * Stores CRM data in the local offline database and provides the service contract over it:
 * CreateWritableEntity and the Build methods produce DatabaseRequest objects, and ExecuteRequest
 * or ExecuteMultiple run them inside a database transaction. Creates and updates go through a
 * table writer and mark the changed fields in the rs_changelog bitmap for later synchronization.
 * When auditing is on, they also append one audit row per field. Deletes write or drop a
 * change-log marker, clear the change-log entries of child rows, and then hand off to
 * ReferenceCleaner, which deletes or nulls rows that point at the removed record. Fetch XML is
 * translated to SQL, and the rows are mapped back into ServerEntity objects with lookup names
 * resolved.
 */
using System;
using MobileCrm.Data.WebService;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileCrm.Data.FetchXml;
using Renvaren.Data;
using System.Collections;
using System.Data;
using System.Globalization;
using MobileCrm.Data.Synchronization;
using System.IO;
using System.Diagnostics;
using MobileCrm.Data.Online;
using Renvaren.Common;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Data.Offline
{
	public class DatabaseService : Disposable, ICrmService2
	{
		/// <summary>
		/// A new Guid is set at the start of each ExecuteRequest or ExecuteMultiple transaction.
		/// InternalWriteDatabaseAuditLog stamps it on every audit row, so all rows written in one
		/// transaction share it.
		/// </summary>
		private Guid m_transactionId;

		/// <summary>
		/// Resolves Database.Instance on every access instead of keeping a reference.
		/// </summary>
		private IDatabase m_db
		{
			get { return Database.Instance; }
		}

		/// <summary>
		/// Holds one pending write in memory. The class hands it out both as ICrmWritableEntity and
		/// as the opaque request object, and the execute methods cast it back, so only objects
		/// created here can be executed.
		/// </summary>
		private class DatabaseRequest : ICrmWritableEntity
		{
			/// <summary>
			/// When set, WriteChangeLog logs the row as a create (type 1), even if an existing
			/// change-log row says update.
			/// </summary>
			public bool IsNewForServer;

			public DatabaseOperation Operation { get; set; }
			public string EntityName { get; set; }
			public string PrimaryKeyName
			{
				get { return Metadata.Entities[EntityName].PrimaryKeyName; }
			}
			public Guid Id { get; set; }
			public IDictionary<string, object> Record
			{
				get { return m_record; }
			}

			public Dictionary<string, object> ExtendedStatusInfo { get; set; }

			/// <summary>
			/// DateTime values are stored in UTC. When the field is the entity's primary key, typed
			/// as primary key or unique identifier, Id is set as well. For example,
			/// Add("accountid", UniqueIdentifier, g) on account sets Id to g.
			/// </summary>
			public void Add(string name, CrmType type, object value)
			{
				if (value != null && type == CrmType.DateTime)
					value = ((DateTime)value).ToUniversalTime();

				// PrimaryKeyName reads metadata for EntityName, so EntityName must be assigned
				// before the first Add.
				if ((type == CrmType.PrimaryKey || type == CrmType.UniqueIdentifier) && name == PrimaryKeyName)
					Id = (Guid)value;
				m_record[name] = value;
			}

			/// <summary>
			/// Adds a value only if the caller has not already supplied the field and the entity's
			/// metadata defines it. Defaults such as createdon or ownerid therefore never override
			/// explicit values, and fields unknown to the entity are skipped.
			/// </summary>
			public void TryAdd(string name, object value)
			{
				if (!m_record.ContainsKey(name) && Metadata.Entities[EntityName][name] != null)
					m_record.Add(name, value);
			}

			/// <summary>
			/// Returns default(T) for a missing field. The direct cast throws if the stored value
			/// has a different type.
			/// </summary>
			public T TryGetValue<T>(string name)
			{
				object value;
				if (Record.TryGetValue(name, out value))
					return (T)value;
				return default(T);
			}
			public bool Remove(string name)
			{
				return m_record.Remove(name);
			}
			public int Count
			{
				get { return m_record.Count; }
			}
			public IEnumerable<KeyValuePair<string, object>> Enumerate()
			{
				return m_record;
			}

			/// <summary>
			/// A "modifiedon" value goes to LoadedModifiedOn and any other name to
			/// LoadedVersionNumber. WriteChangeLog prefers LoadedModifiedOn over reading modifiedon
			/// from the database.
			/// </summary>
			public void SetLoadedVersion(string name, object value)
			{
				if (name == "modifiedon")
					LoadedModifiedOn = value as DateTime?;
				else
					LoadedVersionNumber = value as string;
			}

			public DateTime? LoadedModifiedOn { get; private set; }
			public string LoadedVersionNumber { get; private set; }

			/// <summary>
			/// When false, InternalExecuteRequest writes no change-log entry and does not stamp
			/// modifiedon. UpdateConnectionEntity sets this from ismaster, so only one side of a
			/// connection pair is tracked.
			/// </summary>
			public bool IsTracked = true;
			private Dictionary<string, object> m_record = new Dictionary<string, object>();
		}

		/// <summary>
		/// Runs once per deleted record. It removes N:N links, Salesforce file rows, connections
		/// and activity parties that involve the record. With cascading delete it also removes
		/// attachments and child rows, and with lookup cleaning it nulls lookups that still point
		/// at the record. Its counters and step timings feed one summary that may be written to a
		/// log file.
		/// </summary>
		internal class ReferenceCleaner
		{
			/// <summary>
			/// Set to 1 in the constructor. At level 1, ExecuteDbCommand uses the single non-query
			/// call and does not count affected rows, while step timing and the summary still run.
			/// </summary>
			private int m_logLevel;
			private bool m_cascadingDelete;
			private bool m_cleanLookupsToDeletedItems;
			/// <summary>
			/// Threshold in milliseconds. At level 2 and above, statements slower than this are
			/// logged, and above level 0 a run whose total time is at or under it is not written.
			/// </summary>
			private const int MIN_DT = 100;
			private StringBuilder m_log;
			private IDatabase m_db;
			private int m_cntCommands;
			private int m_cntDeleted;
			private int m_cntLogDeleted;
			private int m_cntBlobDeleted;
			private int m_cntChanged;
			private Stopwatch m_stopWatch;
			private string m_slowestPart;
			private int m_slowestPartDuration;

			/// <summary>
			/// Separates logging sessions in the file. ExtractOldLog also searches for it when
			/// trimming.
			/// </summary>
			private static string NewLogLabel = "---------------------------------------------------------------------------";
			private static string LogFile = "RefCleaner.log";
			/// <summary>
			/// Static and false until the first SaveLog in the process. That first save rewrites
			/// the file with the trimmed old content and a session header, and later saves append.
			/// </summary>
			private static bool AppendLog = false;
			/// <summary>
			/// Size in characters above which ExtractOldLog trims the old log before it is
			/// rewritten.
			/// </summary>
			private const int MAX_LOG_SIZE = 30000;

			/// <summary>
			/// Entry point used after a delete. A fresh instance per call starts its stopwatch and
			/// counters at zero, so each summary covers exactly one deletion.
			/// </summary>
			public static void WipeReferencesTo(IDatabase db, string entityName, Guid recordId)
			{
				var rc = new ReferenceCleaner(db);
				rc.WipeReferencesTo(entityName, recordId);
			}

			private ReferenceCleaner(IDatabase db)
			{
				// Both options are read once per deletion, so a settings change applies from the
				// next delete onward.
				var si = Configuration.Instance.Settings;
				m_cascadingDelete = si.CascadingDelete;
				m_cleanLookupsToDeletedItems = si.CleanLookupsToDeletedItems;
				m_logLevel = 1;
				m_db = db;
				m_stopWatch = new Stopwatch();
				m_stopWatch.Start();
			}

			/// <summary>
			/// The steps run in a fixed order: N:N, Salesforce files, connections, activity
			/// parties, attachments and children (only with cascading delete), then lookups.
			/// Entities missing from metadata and the three named entity types are skipped
			/// entirely.
			/// </summary>
			private void WipeReferencesTo(string entityName, Guid recordId)
			{
				MetaEntity meta;
				if (!Metadata.Entities.TryGetValue(entityName, out meta))
					return; // disabled entity

				if (entityName == "activityparty")
					return; // needs custom wipe

				if (entityName == "sharepointdocumentlocation")
					return;

				if (entityName == "renvaren_sharepointdoc")
					return;

				// Environment.TickCount is sampled only when logging is on. LogStep subtracts this
				// start value to time the step.
				var t0 = m_logLevel > 0 ? Environment.TickCount : 0;
				// N:N
				foreach (var e in Metadata.Entities.Values.Where(e => (e.Attributes & EntityMetadataFlags.Intersect) != 0))
				{
					// The first two properties of each intersect entity are treated as its two
					// link sides. For each side whose targets include the deleted entity,
					// change-log rows are removed by the matching fk1 or fk2 column, and then the
					// link rows themselves.
					for (int i = 0; i < 2; i++)
					{
						var mp = e[i];
						if (mp.Targets.Contains(entityName))
						{
							var condIdx = i == 0 ? "[fk1]=?" : "[fk2]=?";
							var sql = string.Concat("DELETE FROM [", "rs_changelognn", "] WHERE ", condIdx);
							ExecuteDbCommand(ref m_cntLogDeleted, sql, recordId);
							sql = "DELETE FROM [" + e.Name + "] WHERE [" + mp.Name + "]=?";
							ExecuteDbCommand(ref m_cntDeleted, sql, recordId);
						}
					}
				}
				if (m_logLevel > 0)
					LogStep("NN", t0);

				if (Configuration.Instance.Settings.IsConnectedToSalesforce)
				{
					var t1 = m_logLevel > 0 ? Environment.TickCount : 0;
					// content version
					if (entityName == "sf_contentdocument" && Metadata.TryGetEntity("sf_contentversion") != null)
					{
						var condition = "FROM [sf_contentversion] WHERE [contentdocumentid] = ?";

						// The change-log rows go first because their subquery selects ids from
						// sf_contentversion. Deleting the versions first would leave their log
						// rows behind.
						ExecuteDbCommand(ref m_cntLogDeleted, "DELETE FROM [rs_changelog] WHERE [id] IN (SELECT [id] " + condition + ")", recordId);
						ExecuteDbCommand(ref m_cntDeleted, "DELETE " + condition, recordId);
					}
					// content document link
					var linkEntity = Metadata.TryGetEntity("sf_contentdocumentlink");
					if (linkEntity != null)
					{
						MetaProperty lookup = null;
						// For a deleted content document, links are found through their
						// content-document lookup. For any other entity, they are found through
						// linkedentityid, and only if that lookup's targets include the entity.
						if (entityName == "sf_contentdocument")
						{
							lookup = linkEntity.FindProperty(SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId);
						}
						else
						{
							var mp = linkEntity.FindProperty("linkedentityid");
							if (mp != null && mp.Targets != null && mp.Targets.Contains(entityName))
								lookup = mp;
						}
						// if the lookup is found then delete observed content document link
						if (lookup != null)
						{
							var condition = "FROM [sf_contentdocumentlink] WHERE [" + lookup.Name + "] = ?";
							// As with content versions, the log rows are removed while the link
							// rows that identify them still exist.
							ExecuteDbCommand(ref m_cntLogDeleted, "DELETE FROM [rs_changelog] WHERE [id] IN (SELECT [id] " + condition + ")", recordId);
							ExecuteDbCommand(ref m_cntDeleted, "DELETE " + condition, recordId);
						}
					}
					if (m_logLevel > 0)
						LogStep("Salesforce Files", t1);
				}

				// Connections
				MetaEntity meConnection;
				if (Metadata.Entities.TryGetValue("connection", out meConnection))
				{
					var r1 = meConnection["record1id"];
					var r2 = meConnection["record2id"];
					if (r1 != null && r2 != null && ((r1.Targets != null && r1.Targets.Contains(entityName)) || (r2.Targets != null && r2.Targets.Contains(entityName))))
					{
						var t = m_logLevel > 0 ? Environment.TickCount : 0;
						// A cheap EXISTS probe runs first so the two deletes run only when some
						// connection references the record. A result that is not a long also skips
						// them.
						var logIds = m_db.ExecuteSingleScalar("SELECT EXISTS (SELECT 1 FROM [connection] WHERE [record1id]=? OR [record2id]=?)", recordId, recordId) as long?;
						if (logIds == 1)
						{
							// Connection log rows are keyed by connectionid, so they are removed
							// before the connection rows they are selected from.
							var sql = "DELETE FROM [rs_changelog] WHERE [id] IN (SELECT [connectionid] FROM [connection] WHERE [record1id]=? OR [record2id]=?)";
							ExecuteDbCommand(ref m_cntLogDeleted, sql, recordId, recordId);
							sql = "DELETE FROM [connection] WHERE [record1id]=? OR [record2id]=?";
							ExecuteDbCommand(ref m_cntDeleted, sql, recordId, recordId);
						}
						if (m_logLevel > 0)
							LogStep("Connections", t);
					}
				}
				// ActivityParties
				MetaEntity meAp;
				if (Metadata.Entities.TryGetValue("activityparty", out meAp))
				{
					// Deletes party rows in which the deleted record was a participant. The
					// partyid property is expected to exist whenever activityparty is in metadata.
					var t = meAp["partyid"].Targets;
					if (t != null && t.Contains(entityName))
					{
						var tm = m_logLevel > 0 ? Environment.TickCount : 0;
						var sql = "DELETE FROM [activityparty] WHERE [partyid]=?";
						ExecuteDbCommand(ref m_cntDeleted, sql, recordId);
						if (m_logLevel > 0)
							LogStep("ActivityPartys", tm);
					}
				}
				// MyActivityParties
				if ((meta.Attributes & EntityMetadataFlags.Activity) != 0)
				{
					// For an activity entity with a GuidAndLogicalName property, the activity's
					// own party rows are deleted by activityid.
					if (meta.Properties.Any(p => p.Type == CrmType.GuidAndLogicalName))
					{
						var tm = m_logLevel > 0 ? Environment.TickCount : 0;
						var sql = "DELETE FROM [activityparty] WHERE [activityid]=?";
						ExecuteDbCommand(ref m_cntDeleted, sql, recordId);
						if (m_logLevel > 0)
							LogStep("MyActivityPartys", tm);
					}
				}

				if (m_cascadingDelete)
				{
					// Attachment models linked through the virtual parent property are excluded,
					// because they have no real lookup column to filter on.
					foreach (var am in Metadata.Models.GetAttachmentModels(entityName, false).Where(delegate(AttachmentModel am) { return am.ParentPropertyName != "@VirtualParentProperty"; }))
					{
						var meAttach = am.Entity;
						if (meAttach == null)
							continue;
						var pn = am.ParentPropertyName;
						string[] targets = null;
						if (!string.IsNullOrEmpty(pn))
						{
							var lookupProp = meAttach[pn];
							if (lookupProp != null)
								targets = lookupProp.Targets;
						}
						if (targets != null && targets.Contains(entityName))
						{
							var t = m_logLevel > 0 ? Environment.TickCount : 0;
							Configuration cfg = Configuration.Instance;

							var deletedFromBlobStore = false;
							// With a file blob store, each attachment's blob is deleted by its id
							// before the rows go, and the row DELETE runs only if at least one row
							// was read. With the database blob store, the DELETE always runs.
							if (!cfg.Settings.UseDatabaseBlobStore)
							{
								var sql = "SELECT [" + meAttach.PrimaryKeyName + "] FROM [" + meAttach.Name + "] WHERE [" + pn + "]=?";
								using (var reader = m_db.ExecuteReader(sql, new object[] { recordId }))
								{
									while (reader.Read())
									{
										deletedFromBlobStore = true;
										BlobStore.Delete(cfg, meAttach.Name, reader.GetGuid(0));
										++m_cntBlobDeleted;
									}
								}
								// The SELECT counts as a command, so it can make LogSummary write
								// a header even when nothing was deleted.
								++m_cntCommands;
							}

							if (deletedFromBlobStore || cfg.Settings.UseDatabaseBlobStore)
							{
								var sql = "DELETE FROM [" + meAttach.Name + "] WHERE [" + pn + "]=?";
								ExecuteDbCommand(ref m_cntDeleted, sql, recordId);
							}
							if (m_logLevel > 0)
								LogStep("Attachments", t);
						}
					}
					// local extension data
					var childEntityNames = Metadata.GetEntityChildren(entityName, true);
					// Child rows are deleted by their parent lookup, and only when the child
					// entity actually defines that column.
					if (childEntityNames != null)
					{
						var t = m_logLevel > 0 ? Environment.TickCount : 0;
						foreach (var childEntityName in childEntityNames)
						{
							MetaEntity childEntity;
							if (Metadata.Entities.TryGetValue(childEntityName, out childEntity))
							{
								string lookup = Metadata.GetChildEntityParentLookupName(childEntityName);
								if (lookup != null && childEntity[lookup] != null)
									ExecuteDbCommand(ref m_cntDeleted, "DELETE FROM [" + childEntityName + "] WHERE [" + lookup + "]=?", recordId);
							}
						}
						if (m_logLevel > 0)
							LogStep("Children", t);
					}
				}

				// Lookups
				if (m_cleanLookupsToDeletedItems)
				{
					var t = m_logLevel > 0 ? Environment.TickCount : 0;
					// The builder is truncated back to "UPDATE [" on each pass. For a contact
					// lookup parentcustomerid it produces "UPDATE [contact] SET
					// [parentcustomerid]=null, [parentcustomeridtarget]=null WHERE
					// [parentcustomerid]=?", which clears both the id and its target column.
					var sb = new StringBuilder("UPDATE [");
					var l0 = sb.Length;
					foreach (var c in GetReferees(entityName))
					{
						sb.Length = l0;
						sb.Append(c.Entity.Name).Append("] SET").
							Append(" [").Append(c.Name).Append("]=null,").
							Append(" [").Append(c.Name).Append("target").Append("]=null").
							Append(" WHERE [").Append(c.Name).Append("]=?");
						ExecuteDbCommand(ref m_cntChanged, sb.ToString(), recordId);
					}
					if (m_logLevel > 0)
						LogStep("Lookups", t);
				}

				// Runs after every deletion. LogSummary alone decides whether anything is written.
				LogSummary(entityName);
			}

			/// <summary>
			/// Names entities whose referencing rows are removed by earlier steps, or that are not
			/// checked for lookups. GetReferees skips them.
			/// </summary>
			private static bool RefereeExcluded(string entity)
			{
				// attachments and notes are handled above
				if (entity == "annotation" || entity == "activitymimeattachment" || entity == "sf_attachment")
					return true;
				// connections as well
				if (entity == "connection")
					return true;
				// renvaren_ entities are never referenced, no need to check for their involvement
				if (entity.StartsWith("renvaren_"))
					return true;

				return false;
			}
			/// <summary>
			/// Lazily yields every reference property of enabled, non-intersect entities whose
			/// targets include the given entity. Each entity's child-to-parent lookup is skipped.
			/// </summary>
			private static IEnumerable<MetaProperty> GetReferees(string entity)
			{
				foreach (var m in Metadata.Entities.Values.Where(
					e => (e.Attributes & (EntityMetadataFlags.Intersect)) == 0 && e.IsEnabled))
				{
					if (RefereeExcluded(m.Name))
						continue; // deleted above
					var parentLookup = Metadata.GetChildEntityParentLookupName(m.Name);
					bool isConnection = (m.Name == "connection");
					foreach (var p in m.Properties)
					{
						if (parentLookup != null && p.Name == parentLookup)
							continue; // deleted above
						if ((isConnection && p.Name == "record1id") || p.Name == "record2id")
							continue; // deleted above
						if (p.Targets != null && p.IsReference && p.Targets.Contains(entity))
						{
							yield return p;
						}
					}
				}
			}

			/// <summary>
			/// Failures are caught and written to m_log, so one failed statement does not stop the
			/// remaining cleanup steps, and the error text reaches the log through LogSummary.
			/// m_cntCommands counts only statements that did not throw.
			/// </summary>
			private void ExecuteDbCommand(ref int cntChanged, string query, params object[] parameters)
			{
				try
				{
					if (m_logLevel <= 1)
					{
						// At level 1 or below, rows are not counted, so cntChanged stays
						// unchanged.
						m_db.ExecuteSingleNonQuery(query, parameters);
					}
					else
					{
						var t = Environment.TickCount;
						var n = m_db.ExecuteNonQuery(query, parameters);
						var t1 = Environment.TickCount - t; // see if the statement is slow
						// At level 2 only statements slower than MIN_DT are recorded. Above level
						// 2 every statement is recorded.
						if (m_logLevel > 2 || t1 > MIN_DT)
						{
							if (m_log == null)
								m_log = new StringBuilder();
							m_log.AppendLine(query + " ===> " + n + "; " + t1 + "ms");
						}

						cntChanged += n;
					}
					++m_cntCommands;
				}
				catch (Exception ex)
				{
					if (m_log == null)
						m_log = new StringBuilder();
					m_log.AppendLine(query + " ===> " + ex.GetExtendedMessage(false));
				}
			}

			/// <summary>
			/// Keeps the slowest step that took more than 10 ms. For steps of 5, 40 and 25 ms, the
			/// 40 ms step is kept.
			/// </summary>
			private void LogStep(string label, int t0)
			{
				var ms = Environment.TickCount - t0;
				if (ms > 10 && ms > m_slowestPartDuration)
				{
					m_slowestPart = label;
					m_slowestPartDuration = ms;
				}
			}

			/// <summary>
			/// At level 0 the summary is written only if an error was logged. At higher levels it
			/// needs at least one command and a total over MIN_DT, so at level 1 a logged error in
			/// a fast run is not written.
			/// </summary>
			private  void LogSummary(string entityName)
			{
				m_stopWatch.Stop();
				var t = m_stopWatch.Elapsed.TotalMilliseconds;
				if (m_logLevel == 0)
				{
					// do not save the log on level 0, but keep it in case of uncatched error
					if (m_log == null)
						return;
				}
				else if (m_cntCommands == 0 || t <= MIN_DT) // save the header only if something interesting ocurred
					return;
				
				// Produces a header such as "DEL account: 7 cmds, Total=134.2ms, slowestStep:
				// Lookups/90ms". The per-kind counts appear only at level 2 and above, where they
				// are filled in.
				var sb = new StringBuilder("DEL ").Append(entityName).Append(": ").Append(m_cntCommands).Append(" cmds, ");
				if (m_logLevel >= 2)
				{
					if (m_cntDeleted > 0)
						sb.Append(m_cntDeleted).Append(" deleted, ");
					if (m_cntLogDeleted > 0)
						sb.Append(m_cntLogDeleted).Append(" logDeleted, ");
					if (m_cntBlobDeleted > 0)
						sb.Append(m_cntBlobDeleted).Append(" blobs deleted, ");
					if (m_cntChanged > 0)
						sb.Append(m_cntChanged).Append(" changed, ");
				}
				sb.Append("Total=").Append(t.ToString("F1")).Append("ms");
				if (m_slowestPart != null)
					sb.Append(", slowestStep: ").Append(m_slowestPart).Append('/').Append(m_slowestPartDuration).Append("ms");

				if (m_log != null)
					sb.AppendLine().AppendLine(m_log.ToString());

				SaveLog(sb.ToString());
			}

			/// <summary>
			/// The first call in a process reads and trims the old file and then rewrites it,
			/// followed by a timestamped session header. Every later call appends.
			/// </summary>
			private static void SaveLog(string str)
			{
				Configuration cfg = Configuration.Instance;
				string oldLog = AppendLog ? null : ExtractOldLog(cfg);
				using (var wr = cfg.OpenStorageWriter(LogFile, AppendLog))
				{
					if (oldLog != null)
						wr.WriteLine(oldLog);
					if (!AppendLog) // first in this session
						wr.WriteLine(NewLogLabel + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:sszzz") + "\n");
					AppendLog = true;
					wr.WriteLine(str);
				}
			}

			/// <summary>
			/// If the file exceeds MAX_LOG_SIZE, the newer half is kept by searching for a session
			/// label from the midpoint. For example, a 40000-character log searched from 20000 that
			/// finds a label at 26000 keeps the last 14000 characters; if no label is found, the
			/// old log is dropped. Any error returns null, so logging never breaks the delete.
			/// </summary>
			private static string ExtractOldLog(Configuration config)
			{
				try
				{
					var logPath = LogFile;
					if (!config.FileExists(logPath))
						return null;
					string oldLog = null;
					using (var rd = config.OpenStorageReader(logPath))
						oldLog = rd.ReadToEnd();
					if (oldLog.Length > MAX_LOG_SIZE)
					{
						// keep just the newer data only
						var idx = oldLog.IndexOf(NewLogLabel, oldLog.Length / 2);
						oldLog = idx >= 0 ? oldLog.Substring(idx) : null;
					}
					return oldLog;
				}
				catch
				{
					// do not let log preservation to break the user app
					return null;
				}
			}

			/// <summary>
			/// Compiled into calls only in DEBUG builds.
			/// </summary>
			[Conditional("DEBUG")]
			public static void DumpReferences()
			{
				foreach (var m in Metadata.Entities.Values.Where(
					e => (e.Attributes & (EntityMetadataFlags.Intersect)) == 0 && e.IsEnabled))
				{
					if (RefereeExcluded(m.Name))
						continue;
					foreach (var p in m.Properties)
						if (p.Targets != null && p.IsReference && p.Required != CrmLevel.Required)
						{
						}
				}
			}

			/// <summary>
			/// Wipes references to a fresh random Guid for each entity except transactioncurrency.
			/// No row matches that Guid, so this exercises only the cost of the statements. The
			/// method is DEBUG-only.
			/// </summary>
			[Conditional("DEBUG")]
			public static void EmptyTest(IDatabase db)
			{
				var t0 = Environment.TickCount;
				var g = Guid.NewGuid();

				foreach (var e in Metadata.Entities.Keys)
				{
					if (e != "transactioncurrency")
						WipeReferencesTo(db, e, g);
				}

				var t1 = Environment.TickCount - t0;
			}

			/// <summary>
			/// For each qualifying entity (or only onlyThisEntity), deletes the first row returned
			/// and then wipes references to it. The whole loop stops if a delete does not affect
			/// exactly one row. The method is DEBUG-only.
			/// </summary>
			[Conditional("DEBUG")]
			public static void RealTest(IDatabase db, string onlyThisEntity = null)
			{
				var t0 = Environment.TickCount;
				foreach (var m in Metadata.Entities.Values)
				{
					var entity = m.Name;
					if (onlyThisEntity != null && entity != onlyThisEntity)
						continue;
					if ((m.Attributes & (EntityMetadataFlags.Intersect)) == 0 &&
						entity != "transactioncurrency" &&
						entity != "renvaren_sharepointdoc" &&
						!string.IsNullOrEmpty(m.PrimaryKeyName))
					{
						// The primary field column is selected only when the entity is not
						// activityparty and has a primary field name.
						var nonameActivityParty = entity != "activityparty" && !string.IsNullOrEmpty(m.PrimaryFieldName);
						var sql = "SELECT " + m.PrimaryKeyName + (nonameActivityParty ? ", " + m.PrimaryFieldName : "") + " FROM " + entity;

						using (var rd = db.ExecuteReader(sql))
						{
							if (rd.Read())
							{
								var rid = rd.GetGuid(0);
								var name = nonameActivityParty ? rd.GetSafeString(1) : null;

								if (db.ExecuteNonQuery("DELETE FROM " + entity + " WHERE " + m.PrimaryKeyName + "=?", rid) != 1)
									break;
								WipeReferencesTo(db, entity, rid);
							}
						}
					}
				}
				var t1 = Environment.TickCount - t0;
			}
		}

		/// <summary>
		/// The local store keeps no row versions, so the call is refused.
		/// </summary>
		public string GetMaxRowVersion(string entityName)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Public fetches split each reference into separate entity-name and label columns instead
		/// of returning Reference objects.
		/// </summary>
		public IEnumerable<ServerEntity> ExecuteFetch(string fetchQuery, FetchRequestParams p)
		{
			var f = Fetch.Deserialize(fetchQuery);
			return ExecuteFetch(f, p, true);
		}

		/// <summary>
		/// This is an iterator, so nothing runs, including the paging updates to p, until the
		/// caller starts enumerating. props is built in the same order as the SQL columns: a
		/// reference uses its id column, an extra entity-type column for virtual-type entities, and
		/// then the entity-name column. A GuidAndLogicalName attribute has no column of its own.
		/// </summary>
		private IEnumerable<ServerEntity> ExecuteFetch(Fetch f, FetchRequestParams p, bool splitReference)
		{
			int maxCount = p.MaxCount;
			f.Page = (p.Page).ToString();
			f.Distinct = p.IsDistinct ? "1" : "0";
			f.Count = maxCount.ToString();
			p.Page++;
			p.HasMoreRecords = true;

			var props = new List<MobileCrm.Data.FetchXml.Attribute>();
			GetAttributes(f.Entity, null, props);

			var parameters = new List<object>();
			var sql = FetchXmlToSql.Translate(f, parameters);

			// The label cache is used only when more than one row can come back. A single-row
			// fetch resolves each label directly.
			var refs_cache = maxCount > 1 ? new Dictionary<string, string>() : null;

			using (var reader = m_db.ExecuteReader(sql, CommandBehavior.Default, parameters))
			{
				ServerEntity se_shared = null;
				var fieldCount = reader.FieldCount;
				while (reader.Read())
				{
					// Every row after the first is constructed from the first row's ServerEntity.
					var srvEntity = new ServerEntity(se_shared);
					for (int i = 0, ip = 0; i < fieldCount; ++i, ++ip)
					{
						var mp = props[ip];
						// Decrementing i holds the column index while ip moves to the next
						// attribute. With props [name, regardingobjectid (GuidAndLogicalName),
						// ownerid], name reads column 0, and ownerid reads its id from column 1
						// and its entity name from column 2.
						if (mp.MetaProperty.Type == CrmType.GuidAndLogicalName)
						{
							// virtual
							--i;
						}
						else
						{
							var name = mp.FullName;
							object val = reader.GetValue(i);
							if (val == DBNull.Value)
								val = null;
							var mp_val = mp.MetaProperty;
							if (mp_val == null)
								mp_val = p.FindProperty(name);   // schema, aggregate ...

							if (mp_val.Type == CrmType.State)
							{
								// convert int to state
								if (val != null)
									val = Metadata.GetState(mp_val.Entity.Name, (int)val);
							}
							else if (mp_val.IsReference)
							{
								++i;
								string logicalName = null;
								if (mp_val.Entity != null && (mp_val.Entity.Attributes & EntityMetadataFlags.VirtualType) != 0)	// virtual entity type
								{
									if (val != null)
										logicalName = reader.GetSafeString(i);
									++i;
								}

								if (val != null)
								{
									// The primaryName variable receives the target entity's
									// logical name, which is what the Reference constructor takes
									// second. logicalName receives the record's display label,
									// read from the extra column for virtual types or loaded
									// through Reference.
									var primaryName = reader.GetSafeString(i);
									if (logicalName == null)	// throttle
									{
										if (refs_cache == null)
											logicalName = Reference.LoadEntityPrimaryName((Guid)val, primaryName, null, null);
										else
										{
											// The key joins the id and the entity name, so a
											// record referenced from many rows is looked up once
											// per fetch.
											var k = ((Guid)val).ToString() + primaryName;
											if (!refs_cache.TryGetValue(k, out logicalName))
											{
												logicalName = Reference.LoadEntityPrimaryName((Guid)val, primaryName, null, null);
												refs_cache[k] = logicalName;
											}
										}
									}
									if (splitReference)
									{
										srvEntity[Reference.GetLogicalNameColumn(name)] = primaryName;
										srvEntity[Reference.GetRefLabelColumn(name)] = logicalName;
									}
									else
									{
										val = new Reference((Guid)val, primaryName, logicalName);
									}
								}
							}
							else if (mp_val.Type == CrmType.DateTime && !string.IsNullOrEmpty(mp.Aggregate)) // aggregates ISO format not recognized by db driver
							{
								// Aggregated dates come back as strings. A parseable value is
								// converted to UTC, and anything else is kept as the string.
								var strVal = val as string;
								DateTime dt;
								if (strVal != null && DateTime.TryParse(strVal, out dt))
								{
									val = dt.ToUniversalTime();
								}
							}

							// Null values are left out, so a missing key means null.
							if (val != null)
								srvEntity[name] = val;
						}
					}
					if (se_shared == null) se_shared = srvEntity;
					yield return srvEntity;
					if (--maxCount <= 0)
						break;
				}
				// True only when the loop stopped because MaxCount rows were read. For example, 50
				// rows with MaxCount 50 gives true even if no 51st row exists. If the caller stops
				// enumerating early, this line never runs, and the flag keeps the true set at the
				// start.
				p.HasMoreRecords = maxCount <= 0;
			}
		}

		/// <summary>
		/// Like the private ExecuteFetch, but builds the whole page eagerly, can be cancelled
		/// through p.Cancel, and returns Reference objects. Their labels are loaded in one batch
		/// after the reader is closed.
		/// </summary>
		public List<ServerEntity> ExecuteDynamicEntitiesFetch(Fetch f, LoadRequest p)
		{
			f = Fetch.SerializeDeserialize(f);

			var list = new List<ServerEntity>();
			int maxCount = p.MaxCount;
			f.Page = (p.Page).ToString();
			f.Distinct = p.IsDistinct ? "1" : "0";
			f.Count = maxCount.ToString();
			p.Page++;
			p.HasMoreRecords = true;

			var props = new List<MobileCrm.Data.FetchXml.Attribute>();
			GetAttributes(f.Entity, null, props);

			var parameters = new List<object>();
			var sql = FetchXmlToSql.Translate(f, parameters);

			// Keyed by id alone, so all rows that reference the same record share one Reference
			// instance. A label filled in by the batch load therefore shows up in every row.
			var refs_cache = new Dictionary<Guid, Reference>();

			List<Reference> query = null;
			if (!p.Cancel)
			{
				using (var reader = m_db.ExecuteReader(sql, CommandBehavior.Default, parameters))
				{
					ServerEntity se_shared = null;
					var fieldCount = reader.FieldCount;
					while (reader.Read())
					{
						if (p.Cancel)
							break;

						var srvEntity = new ServerEntity(se_shared);
						for (int i = 0, ip = 0; i < fieldCount; ++i, ++ip)
						{
							var mp = props[ip];
							if (mp.MetaProperty.Type == CrmType.GuidAndLogicalName)
							{
								// virtual
								--i;
							}
							else
							{
								var name = mp.FullName;
								object val = reader.GetValue(i);
								if (val == DBNull.Value)
									val = null;
								var mp_val = mp.MetaProperty;
								if (mp_val == null)
									mp_val = p.FindProperty(name);   // schema, aggregate ...

								if (mp_val.Type == CrmType.State)
								{
									// convert int to state
									if (val != null)
										val = Metadata.GetState(mp_val.Entity.Name, (int) val);
								}
								else if (mp_val.IsReference)
								{
									++i;
									string logicalName = null;
									if (mp_val.Entity != null && (mp_val.Entity.Attributes & EntityMetadataFlags.VirtualType) != 0)	// virtual entity type
									{
										if (val != null)
											logicalName = reader.GetSafeString(i);
										++i;
									}

									if (val != null)
									{
										var primaryName = reader.GetSafeString(i);
										// When the entity-name column is empty and the lookup has
										// exactly one target, that target is used as the entity
										// name.
										if (primaryName == null)
										{
											var ta = mp_val.Targets;
											primaryName = (ta != null && ta.Length == 1) ? ta[0] : null;
										}

										Reference r;
										var id = (Guid) val;
										if (!refs_cache.TryGetValue(id, out r))
										{

											r = new Reference(id, primaryName, logicalName);
											// References without a label are queued for the batch
											// load, and only the first time each id is seen.
											if (logicalName == null)
											{
												if (query == null)
													query = new List<Reference>();
												query.Add(r);
											}
											refs_cache[id] = r;
										}
										val = r;
									}
								}
								else if (mp_val.Type == CrmType.DateTime && !string.IsNullOrEmpty(mp.Aggregate)) // aggregates ISO format not recognized by db driver
								{
									var strVal = val as string;
									DateTime dt;
									if (strVal != null && DateTime.TryParse(strVal, out dt))
									{
										val = dt.ToUniversalTime();
									}
								}

								if (val != null)
									srvEntity[name] = val;
							}
						}
						if (se_shared == null) se_shared = srvEntity;
						list.Add(srvEntity);
						if (--maxCount <= 0)
							break;
					}
				}
			}
			// A cancelled fetch never reports more records, even if the page filled up.
			p.HasMoreRecords = !p.Cancel && maxCount <= 0;

			if (query != null) // load the referenced entity names
				Reference.LoadEntityPrimaryNames(query, m_db);

			return list;
		}

		/// <summary>
		/// Produces attributes in the order the column walk expects: the entity's non-late
		/// attributes, then each link's attributes recursively, and then the entity's late
		/// attributes.
		/// </summary>
		private void GetAttributes(Entity e, string alias, List<MobileCrm.Data.FetchXml.Attribute> outAttrs)
		{
			var meta = Metadata.TryGetEntity(e.Name);
			var late = GetEntityAttributes(meta, e, alias, false, outAttrs);
			var links = e.Links;
			if (links != null)
				foreach (var link in links)
					GetAttributes(link, link.Alias, outAttrs);
			if (late)
				GetEntityAttributes(meta, e, alias, true, outAttrs);
		}

		/// <summary>
		/// Adds only the attributes whose IsLate flag matches the pass, and returns whether any
		/// attribute of the other kind was skipped. That return value tells GetAttributes whether a
		/// second, late pass is needed.
		/// </summary>
		private bool GetEntityAttributes(MetaEntity meta, Entity e, string alias, bool late, List<MobileCrm.Data.FetchXml.Attribute> outAttrs)
		{
			bool lateAttr = false;
			var attrs = e.Attributes;
			if (attrs != null)
			{
				foreach (var a in attrs)
				{
					if (a.IsLate != late)
					{
						lateAttr = true;
						continue;
					}

					var name = a.Name;
					if (meta != null)
					{
						MetaProperty mp = meta[name];
						// An aggregate replaces the property with an aggregate form. A date
						// grouping is typed as a string property named dategroupby on the same
						// entity.
						if (a.Aggregate != null)
							mp = mp.CreateAggregate(a.Aggregate);
						else if (a.DateGrouping != null)
							mp = new MetaProperty("dategroupby", CrmType.String) { Entity = meta };

						a.MetaProperty = mp;
					}

					// An explicit alias wins. Otherwise a link alias prefixes the name, so
					// attribute "name" under link alias "a" becomes "a.name", the key used for the
					// value in ServerEntity.
					if (a.Alias != null)
						name = a.Alias;
					else if (!string.IsNullOrEmpty(alias))
						name = alias + "." + name;
					a.FullName = name;

					outAttrs.Add(a);

					a.LazyLookup = true;  // let loader know to load names of all references
				}
			}
			return lateAttr;
		}

		/// <summary>
		/// Sets the flag on the attributes of the entity and of every nested link.
		/// </summary>
		private void SetLazyLookups(Entity e, bool lazy)
		{
			var attrs = e.Attributes;
			if (attrs != null)
			{
				foreach (var a in attrs)
				{
					a.LazyLookup = lazy;
				}
			}
			var links = e.Links;
			if (links != null)
				foreach (var link in links)
					SetLazyLookups(link, lazy);
		}

		public void InvokeRawFetch(string query, Action<Stream> handler)
		{
			throw new NotSupportedException();
		}

		#region ICrmService Members

		/// <summary>
		/// No operation is assigned here, so the request reads as Create, the enum's first value,
		/// until a Build method sets it.
		/// </summary>
		public ICrmWritableEntity CreateWritableEntity(string entityName)
		{
			return new DatabaseRequest() { EntityName = entityName };
		}
		/// <summary>
		/// Copies mapped fields from a stored source record into a new target request with a fresh
		/// primary key. It returns null when there is no mapping or no source row. The source is
		/// fetched unsplit, so its lookups arrive as Reference objects and are copied as such.
		/// </summary>
		public ICrmWritableEntity InitializeFrom(Guid sourceId, string sourceEntityName, string targetEntityName)
		{
			var mapping = GetEntityMapping(sourceEntityName, targetEntityName);
			if (mapping == null)
				return null;
			var source = Metadata.Entities[sourceEntityName];
			var fetch = new Fetch(source);
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where(source.PrimaryKeyName, sourceId);
			var fetchParams = new FetchRequestParams() { MaxCount = 1, PageSize = 1 };
			var srcEntity = ExecuteFetch(fetch, fetchParams, false).FirstOrDefault();
			if (srcEntity == null)
				return null;
			var r = new DatabaseRequest() { EntityName = targetEntityName };
			r.Add(Metadata.Entities[targetEntityName].PrimaryKeyName, CrmType.UniqueIdentifier, Guid.NewGuid());
			string targetPk = null;
			// The mapping is a flat list of source and target pairs, where an empty target means
			// the same field name. "companyname","name" copies companyname into name, and
			// "fax",null copies fax into fax.
			for (int i = 0; i < mapping.Count; i += 2)
			{
				var srcField = mapping[i];
				var tgtField = mapping[i + 1];
				if (string.IsNullOrEmpty(tgtField))
					tgtField = srcField;

				// A mapped source primary key becomes a lookup on the target that points back at
				// the source record, labelled with the source's primary field value.
				if (srcField == source.PrimaryKeyName) // lead id -> originatingleadid
				{
					targetPk = tgtField;
					// this, the modern way, is also set as lookup target
					object regardingName = null;
					if (!string.IsNullOrEmpty(source.PrimaryFieldName))
						srcEntity.TryGetValue(source.PrimaryFieldName, out regardingName);
					r.Record[targetPk] = new Reference(sourceId, sourceEntityName, (string)regardingName);
				}
				else
				{
					object srcVal;
					if (srcEntity.TryGetValue(srcField, out srcVal))
						r.Record[tgtField] = srcVal;
				}
			}
			// Lead conversions always get this back-link, through originatingleadid when no
			// mapping supplied one.
			if (sourceEntityName == "lead" && string.IsNullOrEmpty(targetPk))
			{
				targetPk = "originatingleadid";
				// this, the modern way, is also set as lookup target
				object regardingName = null;
				if (!string.IsNullOrEmpty(source.PrimaryFieldName))
					srcEntity.TryGetValue(source.PrimaryFieldName, out regardingName);
				r.Record[targetPk] = new Reference(sourceId, sourceEntityName, (string)regardingName);
			}

			// set necessary values
			if (!r.Record.ContainsKey("fullname"))
			{
				// Contacts and leads need fullname. When no mapping set it, it is composed from
				// whichever name parts were copied.
				if (targetEntityName == "contact" || targetEntityName == "lead")
				{
					object lastName;
					r.Record.TryGetValue("lastname", out lastName);
					object firstName;
					r.Record.TryGetValue("firstname", out firstName);
					object middleName;
					r.Record.TryGetValue("middlename", out middleName);
					var fn = Metadata.MakeFullName(lastName as string, firstName as string, middleName as string);
					r.Record["fullname"] = fn;
				}
			}

			return r;
		}

		/// <summary>
		/// Custom attribute maps from the local attributemap and entitymap tables are used when
		/// both entities exist and rows match. Otherwise the built-in lead mappings apply, and null
		/// results when neither applies.
		/// </summary>
		private IList<string> GetEntityMapping(string sourceEntityName, string targetEntityName)
		{
			IList<string> l = null;

			var meta = Metadata.Entities;
			if (meta.ContainsKey("attributemap") && meta.ContainsKey("entitymap"))
			{
				var sql = string.Format("SELECT sourceattributename, targetattributename FROM attributemap INNER JOIN entitymap ON (attributemap.entitymapid = entitymap.{0}) WHERE entitymap.sourceentityname=? AND targetentityname=?",
						meta["entitymap"].PrimaryKeyName);
				using (var rd = m_db.ExecuteReader(sql, sourceEntityName, targetEntityName))
				{
					while (rd.Read())
					{
						if (l == null)
							l = new List<string>();
						var srcAttr = rd.GetSafeString(0);
						var trgAttr = rd.GetSafeString(1);
						l.Add(srcAttr);
						l.Add(trgAttr);
					}
				}
			}

			// std map
			if (l == null)
				l = GetStandardEntityFieldMapping(sourceEntityName, targetEntityName);

			return l;
		}

		/// <summary>
		/// Returns flat source and target pairs, and only for a lead source with an account,
		/// contact or opportunity target. Every other combination gives null.
		/// </summary>
		public static string[] GetStandardEntityFieldMapping(string source, string target)
		{
			if (source != "lead")
				return null;
			string[] l = null;
			if (target == "account")
			{
				l = new string[] {
									// source field, target field // null means propagate the same fieldname
									"address1_city", null,
									"address1_country", null,
									"address1_line1", null,
									"address1_line2", null,
									"address1_line3", null,
									"address1_postalcode", null,
									"address1_stateorprovince", null,
									"address1_latitude", null,
									"address1_longitude", null,
									"companyname", "name",
									"description", null,
									"donotbulkemail", null,
									"donotemail", null,
									"donotfax", null,
									"donotphone", null,
									"donotpostalmail", null,
									"donotsendmm", null,
									"emailaddress1", null,
									"fax", null,
									"industrycode", null,
									"numberofemployees", null,
									"ownerid", null,
									"preferredcontactmethodcode", null,
									"revenue", null,
									"sic", null,
									"telephone1", null,
									"telephone3", null,
									"transactioncurrencyid", null,
									"websiteurl", null,
							};
			}
			else if (target == "contact")
			{
				l = new string[] {
									// source field, target field // null means propagate the same fieldname
							"address1_city", null,
							"address1_country", null,
							"address1_line1", null,
							"address1_line2", null,
							"address1_line3", null,
							"address1_name", null,
							"address1_postalcode", null,
							"address1_stateorprovince", null,

							"address1_latitude", null,
							"address1_longitude", null,
							"address2_country", null,
							"address2_county", null,
							"address2_fax", null,
							"address2_latitude", null,

							"description", null,
							"donotbulkemail", null,
							"donotemail", null,
							"donotfax", null,
							"donotphone", null,
							"donotpostalmail", null,
							"donotsendmm", null,
							"emailaddress1", null,
							"emailaddress2", null,
							"emailaddress3", null,
							"fax", null,
							"firstname", null,
							"isprivate", null,
							"jobtitle", null,
							"lastname", null,
							"leadsourcecode", null,
							"mobilephone", null,
							"ownerid", null,
							"pager", null,
							"preferredcontactmethodcode", null,
							"salutation", null,
							"telephone1", null,
							"telephone2", null,
							"telephone3", null,
							"transactioncurrencyid", null,
							"websiteurl", null,
						};
			}
			else if(target == "opportunity")
			{
				l = new string[] { 
									"campaignid", null,
									"description", null,
									"leadqualitycode", "opportunityratingcode",
									"ownerid", null,
									"prioritycode", null,
									"subject", "name",
									"transactioncurrencyid", null,
									};
			}
			return l;
		}

		public Guid ConvertQuote(Guid quoteId, string targetEntityName)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Acts only when statusInfo asks to close the opportunity, names an opportunityid, and the
		/// opportunity entity is enabled. It then updates only the columns the opportunity metadata
		/// defines.
		/// </summary>
		public static void UpdateQuoteStatus(IDatabase db, int stateValue, Dictionary<string, object> statusInfo)
		{
			if (statusInfo == null)
				return;

			// State 2 counts as won. Without an explicit OpportunityStatus, the status code is
			// then 3, and otherwise 4.
			var isWon = stateValue == 2;
			MetaEntity oppEntity;
			object v;
			if (statusInfo.TryGetValue("CloseOpportunity", out v))
			{
				object oppId;
				if (true.Equals(v) && statusInfo.TryGetValue("opportunityid", out oppId) && oppId!= null && Metadata.Entities.TryGetValue("opportunity", out oppEntity) && Metadata.IsEntityEnabled(oppEntity))
				{
					// close Opportunity
					var attrVals = new List<object>();
					var attrs = new List<string>();
					if (oppEntity["statuscode"] != null)
					{
						object osc;
						if (!statusInfo.TryGetValue("OpportunityStatus", out osc))
							osc = isWon ? 3 : 4;
						attrs.Add("statuscode");
						attrVals.Add(osc);
					}
					object end;
					if (statusInfo.TryGetValue("actualend", out end) && end != null && oppEntity["actualclosedate"] != null)
					{
						attrs.Add("actualclosedate");
						attrVals.Add(end);
					}
					object rev;
					if (statusInfo.TryGetValue("actualrevenue", out rev) && rev != null && oppEntity["actualvalue"] != null)
					{
						attrs.Add("actualvalue");
						attrVals.Add(rev);
					}
					// update opportunity
					var r = DataWriter.CreateUpdateRecord(db, "opportunity",
								attrs,
								new List<string> { oppEntity.PrimaryKeyName },
								oppId);
					for (int i = 0; i < attrVals.Count; ++i)
						r.SetValue(i, attrVals[i]);
					r.Update();
				}
			}
		}
		/// <summary>
		/// Mirrors each connection write into its reverse record, with the record1 and record2
		/// sides swapped. The mirror carries a "recip" marker, so its own pass only removes the
		/// marker and returns; without it the two records would keep writing each other.
		/// </summary>
		private void UpdateConnectionEntity(DatabaseRequest r, IDataWriter writer)
		{
			// update the helper name column
			object v;
			if (r.Record.TryGetValue("record2id", out v))
				r.Record["name"] = ((IReference)v).PrimaryName;

			// break the infinite loop
			if (r.Record.ContainsKey("recip"))
			{
				r.Record.Remove("recip");
				return;
			}
			// update the reverse entity
			Guid? rcid = null;
			// On update, the stored ismaster value decides whether this side is tracked. The
			// mirror gets the opposite value, so only one of the pair produces change-log entries.
			if (r.Operation == DatabaseOperation.Update)
			{
				var cmd = "SELECT ismaster, relatedconnectionid FROM connection WHERE " + r.PrimaryKeyName + "=?";
				using (var rd = m_db.ExecuteReader(cmd, r.Id))
				{
					if (rd.Read())
					{
						if (!rd.IsDBNull(1))
							rcid = (Guid)rd.GetValue(1);
						r.IsTracked = true.Equals(rd.GetValue(0));
					}
				}
			}

			var r2 = new DatabaseRequest() { Operation = DatabaseOperation.Update, EntityName = r.EntityName};
			r2.IsTracked = !r.IsTracked;
			// With no linked mirror yet, one is created with a new id, and each side's
			// relatedconnectionid is set to point at the other.
			if (rcid == null)
			{
				rcid = Guid.NewGuid();
				r2.Operation = DatabaseOperation.Create;
				r2.Add("ismaster", CrmType.Boolean, r2.IsTracked);
				r2.Add("relatedconnectionid", CrmType.Lookup, new Reference(r.Id, "connection"));
				// refresh the loaded id (possibly added client side)
				r.Add("relatedconnectionid", CrmType.Lookup, new Reference(rcid.Value, "connection"));
			}
			r2.Add(r.PrimaryKeyName, CrmType.UniqueIdentifier, rcid.Value);
			// Pairs of source and target fields. record1id=A with record2id=B becomes record1id=B
			// with record2id=A on the mirror, and description is paired with itself, so it is
			// copied unchanged.
			var arr = new string[] { 
				"record1id", "record2id",
				"record1roleid", "record2roleid", 
				"description", "description" };
			for (int i = 0; i < arr.Length; i += 2)
			{
				var s = arr[i];
				var t = arr[i + 1];
				if (r.Record.TryGetValue(s, out v))
					r2.Record[t] = v;
				if (s != t && r.Record.TryGetValue(t, out v))
					r2.Record[s] = v;
			}
			// mark the second connection as the reverse connection
			r2.Record["recip"] = true;

			InternalExecuteRequest(r2, writer);
		}
		/// <summary>
		/// The audit entry is written first, so it can read the row's values from before the
		/// change. For deletes, the order matters: SetDeleteMark may read createdon and the parent
		/// lookup from the row before it is deleted, and the child change-log cleanup needs the
		/// child rows that WipeReferencesTo may delete afterwards.
		/// </summary>
		private object InternalExecuteRequest(DatabaseRequest r, IDataWriter writer)
		{
			WriteDatabaseAuditLog(r);
			if (r.Operation == DatabaseOperation.Delete)
			{
				SetDeleteMark(r);
				writer.DeleteRecord(r.Id);
				ClearChildrenChangeLog(r);
				ReferenceCleaner.WipeReferencesTo(m_db, r.EntityName, r.Id);
				return null;
			}
			if (r.Operation == DatabaseOperation.Create || r.Operation == DatabaseOperation.Update)
			{
				// The mirror connection is written before this record, through the same writer.
				if (r.EntityName == "connection")
					UpdateConnectionEntity(r, writer);

				IWritableDataRecord rec;
				var createdOn = DateTime.UtcNow;
				if (r.Operation == DatabaseOperation.Create)
				{
					rec = writer.CreateInsertRecord();
					// overriddencreatedon is added to the record before WriteChangeLog runs, so it
					// is marked dirty. The ownerid, createdon, modifiedby and lastmodifiedbyid
					// defaults below are added afterwards and are not.
					r.TryAdd("overriddencreatedon", createdOn);
				}
				else
				{
					rec = writer.CreateUpdateRecord(r.Id);
				}

				if (r.IsTracked)
				{
					// Runs before rec.Update, so WriteChangeLog still sees the modifiedon value
					// from before this write.
					WriteChangeLog(r, r.Operation == DatabaseOperation.Create);
					// Set on the data record only. A modifiedon supplied in r.Record is applied
					// later in the loop and overrides this value.
					TrySetValue(rec, "modifiedon", createdOn);
				}

				var meta = Metadata.Entities[r.EntityName];
				var isActivity = (meta.Attributes & EntityMetadataFlags.Activity) != 0;
				if (r.Operation == DatabaseOperation.Create)
				{
					r.TryAdd("ownerid", Metadata.SystemUserId);
					r.TryAdd("createdon", createdOn);
					if (isActivity)
						r.TryAdd("activitytypecode", meta.Name);
				}
				if (meta["modifiedby"] != null)
					r.TryAdd("modifiedby", Metadata.SystemUserId);
				if (meta["lastmodifiedbyid"] != null)
					r.TryAdd("lastmodifiedbyid", SalesforceMetadata.CurrentUserId);

				List<ActivityParty> partyList = null;
				HashSet<object> partyListTarget = null;
				// Each reference fills three columns: the id, the entity-name column and the label
				// column. Party-list values are sent to the activity party list instead of a
				// column, while singular party lookups on activities are written as a column and
				// also added to the list.
				foreach (var c in r.Record)
				{
					var name = c.Key;
					object val = c.Value;

					var entVal = c.Value as IReference;
					if (entVal != null)
					{
						string logicalName = null;
						string priamryName = null;
						// A reference with an empty id clears the lookup, and also clears its
						// logical-name and label columns, because val becomes the id only when
						// the id is set and is null otherwise.
						if (entVal.Id != Guid.Empty)
						{
							val = entVal.Id;
							logicalName = entVal.EntityName;
							priamryName = entVal.PrimaryName;
						}
						else
							val = null;
						var colName = Reference.GetLogicalNameColumn(name);
						TrySetValue(rec, colName, logicalName);
						colName = Reference.GetRefLabelColumn(name);
						TrySetValue(rec, colName, priamryName);

						if (isActivity && ((System.Collections.IList)ActivityParty.SingluarPartyProperties).IndexOf(name) >= 0)
						{
							AddParty(entVal, r.EntityName, name, ref partyList, ref partyListTarget);
						}
					}
					else
					{
						var entValArr = val as IList<IReference>;
						if (entValArr != null)
						{
							if (entValArr.Count > 0)
							{
								foreach (var ev in entValArr)
								{
									AddParty(ev, r.EntityName, name, ref partyList, ref partyListTarget);
								}
								continue;
							}
							else
							{
								// clear activity parties
								AddParty(null, r.EntityName, name, ref partyList, ref partyListTarget);
								continue;
							}
						}
					}
					// Fields the table does not have return a negative ordinal and are skipped.
					var ord = rec.GetOrdinal(name);
					if (ord >= 0)
						rec.SetValue(ord, val);
				}
				rec.Update();

				// Parties are saved after the record itself has been written.
				if (partyList != null)
					ActivityParty.Save(m_db, r.Id, r.EntityName, partyList, partyListTarget);

				if (r.EntityName == "quote" && r.ExtendedStatusInfo != null)
				{
					object stateReq;
					if (r.Record.TryGetValue("statuscode", out stateReq))
					{
						// The requested status code is mapped to its state, which
						// UpdateQuoteStatus uses to decide between won and lost.
						var st = Metadata.GetState("quote", (int)stateReq);
						UpdateQuoteStatus(m_db, st, r.ExtendedStatusInfo);
					}
				}

				// Returns the id that Add set when the primary key was added, or Guid.Empty if it
				// never was.
				return r.Id;
			}
			return null;
		}

		/// <summary>
		/// Creates both collections on first use. An ActivityParty keeps its own participation
		/// type, and a plain reference gets the field's party type from metadata. A null reference
		/// only records the type, so the target set lists every type touched, even one that now has
		/// no parties.
		/// </summary>
		private void AddParty(IReference r, string entityName, string fieldName, ref List<ActivityParty> partyList, ref HashSet<object> partyListTarget)
		{
			if (partyList == null) { partyList = new List<ActivityParty>(); partyListTarget = new HashSet<object>(); }
			object p;
			var ev = r as ActivityParty;
			if (ev != null)
				p = ev.ParticipationType;
			else
			{
				p = Metadata.Entities[entityName][fieldName].ActivityPartyType;
				if (r != null)
					ev = new ActivityParty(r.Id, r.EntityName, p);
			}
			if (ev != null)
				partyList.Add(ev);
			partyListTarget.Add(p);
		}

		/// <summary>
		/// A negative ordinal means the table has no such column, and the value is then ignored.
		/// </summary>
		private static void TrySetValue(IWritableDataRecord record, string fieldName, object value)
		{
			int ord = record.GetOrdinal(fieldName);
			if (ord >= 0)
				record.SetValue(ord, value);
		}

		/// <summary>
		/// Bit i of the bitmap marks property i, in byte i/8 at mask 1&lt;&lt;(i%8). Property index
		/// 10 lands in byte 1 with mask 4, and 20 properties need (20+7)/8 = 3 bytes. The log is
		/// written only if a bit was newly set.
		/// </summary>
		public static void MarkPropertiesDirty(IDatabase db, Guid recordId, string entityName, params string[] propertyNames)
		{
			var meta = Metadata.Entities[entityName];
			var cnt = meta.Properties.Count;
			bool insert = false;
			byte[] bmp = null;
			using (var rd = db.ExecuteReader("SELECT bitmap FROM [rs_changelog] WHERE id=?", recordId))
				if (rd.Read())
					bmp = (byte[])rd.GetValue(0);
				else
				{
					bmp = new byte[(cnt + 7) / 8];
					insert = true;
				}
			bool changed = false;
			for (int i = 0; i < cnt; ++i)
			{
				var p = meta[i];
				if (propertyNames.Contains(p.Name) && IsTrackedField(entityName, p.Name))
				{
					var b = (byte)(1 << (i & 7));
					if ((bmp[i / 8] & b) == 0)
					{
						bmp[i / 8] |= b;
						changed = true;
					}
				}
			}

			if (changed)
			{
				if (insert)
				{
					// A new entry is logged as an update, with the record's current modifiedon as
					// its original modification time when the entity has that field.
					DateTime? modoFromDb = null;
					if (meta.FindProperty("modifiedon") != null)
						modoFromDb = (DateTime?)db.ExecuteSingleScalar("SELECT modifiedon FROM [" + entityName + "] WHERE [" + meta.PrimaryKeyName + "]=?", recordId);

					var wr = GetChangeLogRecord(db, false, recordId);
					wr.SetValue(0, recordId);
					wr.SetValue(1, entityName);
					wr.SetValue(2, 0); // changelog type: update
					if (modoFromDb.HasValue)
						wr.SetValue(3, modoFromDb);
					wr.SetValue(4, bmp);
					wr.Update();
				}
				else
					db.ExecuteSingleNonQuery("UPDATE [rs_changelog] SET bitmap=? WHERE id=?", bmp, recordId);
			}
		}
		/// <summary>
		/// Merges into an existing change-log row when there is one. The stored type is kept, so a
		/// record created and not yet sent stays a create, and the new dirty bits are ORed into the
		/// stored bitmap. The insert flag is true when a row exists, and it is passed as
		/// GetChangeLogRecord's exists flag.
		/// </summary>
		private void WriteChangeLog(DatabaseRequest r, bool isNew)
		{
			var pk = r.Id;
			bool insert = false;
			byte[] bmp = null;
			int type = isNew ? 1 : 0; // changelog type: create / update
			string extInfo = null;
			using (var rd = m_db.ExecuteReader("SELECT * FROM [rs_changelog] WHERE id=?", pk))
				if (rd.Read())
				{
					insert = true;
					type = (int)rd.GetValue(2);
					bmp = (byte[])rd.GetValue(4);
					extInfo = rd.GetValue(5) as string;
				}
			if (r.IsNewForServer)
				type = 1;

			var lgr = GetChangeLogRecord(m_db, insert, pk);
			lgr.SetValue(0, pk);
			lgr.SetValue(1, r.EntityName);
			lgr.SetValue(2, type);

			MetaEntity me = Metadata.Entities[r.EntityName];

			// new changelog record, store modifiedon (if present) to detect conflicts later
			if (!insert && type == 0 && me["modifiedon"] != null)
			{
				var mned = r.LoadedModifiedOn ?? (DateTime?)m_db.ExecuteSingleScalar("SELECT modifiedon FROM " + r.EntityName + " WHERE " + r.PrimaryKeyName + "=?", pk);
				if (mned != null)
					lgr.SetValue(3, ((DateTime)mned).ToUniversalTime());
			}


			if (bmp == null)
				bmp = new byte[(me.Properties.Count + 7) / 8];
			for (int i = 0; i < me.Properties.Count; ++i)
			{
				var prop = me[i];
				object val;
				if (r.Record.TryGetValue(prop.Name, out val))
				{
					// A create does not mark fields whose value equals the runtime default. For
					// example, a new record whose statecode equals its default leaves that bit
					// clear.
					if (!(type == 1 && object.Equals(prop.RuntimeDefaultValue, val)))
					{
						if (IsTrackedField(r.EntityName, prop.Name))
							bmp[i / 8] |= (byte)(1 << (i & 7));
					}
				}
			}
			lgr.SetValue(4, bmp);
			var info = (r.ExtendedStatusInfo != null && r.ExtendedStatusInfo.Count > 0) ? StatusInfo.Serialize(r.ExtendedStatusInfo) : null;
			// A request without status info keeps the earlier extended text only for entities with
			// local-only records, or when the text contains the pending-envelope marker. Otherwise
			// the column is cleared.
			if (r.ExtendedStatusInfo == null && !string.IsNullOrEmpty(extInfo))
			{
				if (Metadata.EntitiesWithLocalOnlyRecords.Contains(r.EntityName) || extInfo.IndexOf("DocuSignPendingEnvelope", StringComparison.Ordinal) >= 0)
					info = extInfo;
			}
			lgr.SetValue(5, info);
			lgr.Update();
		}

		/// <summary>
		/// The connection's name and relatedconnectionid are filled locally by
		/// UpdateConnectionEntity, so they are never marked dirty.
		/// </summary>
		public static bool IsTrackedField(string entityName, string fieldName)
		{
			if (entityName == "connection")
			{
				if (fieldName == "relatedconnectionid" || fieldName == "name")
					return false;
			}

			return true;
		}

		/// <summary>
		/// Returns whether a change-log row exists for the record. needDeletedMarker is cleared
		/// only for a logged create made at or after the table's last sync, or when the table was
		/// never synced. With a last sync at 10:00 and createdon at 10:05, no marker is needed.
		/// </summary>
		private bool ChangeLogRecordExists(DatabaseRequest r, out bool needDeletedMarker)
		{
			needDeletedMarker = true;

			var type = m_db.ExecuteSingleScalar("SELECT type FROM rs_changelog WHERE id=?", r.Id);
			if (type == null)
				return false;
			if (1.Equals(type))
			{
				// we know the entity was never synced if it was inserted after the last anchor
				// leave the record in the changelog only if `createdon' >= `last sync'

				var createdOn = r.TryGetValue<DateTime?>("createdon");
				MetaEntity entity;
				if (createdOn == null && Metadata.Entities.TryGetValue(r.EntityName, out entity) && entity["createdon"] != null)
					createdOn = (DateTime?)m_db.ExecuteSingleScalar("SELECT createdon FROM [" + r.EntityName + "] WHERE [" + entity.PrimaryKeyName + "]=?", r.Id);

				if (createdOn != null)
				{
					var sync = Anchor.GetTableLastSync(m_db, r.EntityName);
					if (sync == null || (sync.Value <= ((DateTime)createdOn).ToUniversalTime()))
					{
						needDeletedMarker = false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Writes a change-log row of type (int)Delete, which is 2, when a marker is needed.
		/// Otherwise it just removes any existing row, so a record that never reached the server
		/// leaves nothing behind.
		/// </summary>
		private void SetDeleteMark(DatabaseRequest r)
		{
			bool needDeleteMark;
			var recExists = ChangeLogRecordExists(r, out needDeleteMark);

			var rid = r.Id;
			if (needDeleteMark)
			{
				var rec = GetChangeLogRecord(m_db, recExists, rid);
				rec.SetValue(0, rid);
				rec.SetValue(1, r.EntityName);
				rec.SetValue(2, (int)DatabaseOperation.Delete);


				object pid = null;
				var parentLookup = Metadata.GetChildEntityParentLookupName(r.EntityName);
				if (parentLookup != null)
				{
					var pidv = m_db.ExecuteSingleScalar("SELECT [" + parentLookup + "] FROM [" + r.EntityName + "] WHERE [" + r.PrimaryKeyName + "]=?", rid) as Guid?;
					if (pidv != null)
						pid = pidv.Value.ToByteArray();
				}
				// For a child entity, the bitmap column holds the parent id as bytes. Other
				// entities get null there.
				rec.SetValue(4, pid);

				string keyData = StatusInfo.Serialize(r.ExtendedStatusInfo);
				rec.SetValue(5, keyData);
				rec.Update();
			}
			else if (recExists)
			{
				m_db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE id=?", r.Id);
			}
		}
		/// <summary>
		/// Drops pending change-log rows of child entities and attachments whose parent lookup
		/// equals the deleted record's id.
		/// </summary>
		private void ClearChildrenChangeLog(DatabaseRequest r)
		{
			var parentId = r.Id;
			var parentEntity = r.EntityName;
			var childEntityNames = Metadata.GetEntityChildren(parentEntity, true);
			if (childEntityNames != null)
			{
				foreach (var childEntityName in childEntityNames)
				{
					var lookup = Metadata.GetEntityParentLookupName(childEntityName, parentEntity);
					ClearChildrenChangeLog(childEntityName, lookup, parentId);
				}
			}
			foreach (var am in Metadata.Models.GetAttachmentModels(parentEntity, false).Where(delegate(AttachmentModel am) { return am.ParentPropertyName != "@VirtualParentProperty"; }))
			{
				ClearChildrenChangeLog(am.EntityName, am.ParentPropertyName, parentId);
			}
		}
		/// <summary>
		/// Runs only when the child entity exists and defines the lookup column. The subquery needs
		/// the child rows to still be present.
		/// </summary>
		private void ClearChildrenChangeLog(string childEntityName, string lookup, Guid parentId)
		{
			var childEntity = Metadata.TryGetEntity(childEntityName);
			if (childEntity != null && childEntity[lookup] != null)
			{
				var childPkCol = childEntity.PrimaryKeyName;
				var sql = "DELETE FROM rs_changelog WHERE id IN " +
						 "(SELECT [" + childPkCol + "] FROM [" + childEntityName + "] WHERE [" + lookup + "]=?)";
				m_db.ExecuteSingleNonQuery(sql, parentId);
			}
		}
		#region Audit

		/// <summary>
		/// Column positions used by every SetValue call on change-log records: 0 id, 1 entity name,
		/// 2 type, 3 original modification time, 4 bitmap, 5 extended data.
		/// </summary>
		static readonly List<string> g_changeLogColumns = new List<string> { "id", "entityname", "type", "OrigModified", "bitmap", "OrigData", "exkind", "extext" };
		static readonly List<string> g_changeLogIdxColumns = new List<string> { "id" };

		/// <summary>
		/// exists selects an update keyed on id. Otherwise a new row is inserted.
		/// </summary>
		private static IWritableDataRecord GetChangeLogRecord(IDatabase db, bool exists, Guid rid)
		{
			IWritableDataRecord rec;
			if (exists)
				rec = DataWriter.CreateUpdateRecord(db, "rs_changelog", g_changeLogColumns, g_changeLogIdxColumns, rid);
			else
				rec = DataWriter.CreateInsertRecord(db, "rs_changelog", g_changeLogColumns);
			return rec;
		}

		/// <summary>
		/// Uses the two references added by BuildUpdateManyToManyRequest, read from the record's
		/// values in enumeration order, together with the name of the second attribute.
		/// </summary>
		private object InternalExecuteManyToMany(DatabaseRequest r)
		{
			WriteDatabaseAuditLogMany(r);
			var create = r.Operation == DatabaseOperation.ManyCreate;
			var attrs = r.Record.Keys.ToList();
			var vals = r.Record.Values.ToList();
			ManyToManyReference.InternalAddRecord(m_db, r.EntityName, attrs[1], (IReference)vals[0], (IReference)vals[1], create);
			return null;
		}

		private void WriteDatabaseAuditLogMany(DatabaseRequest r)
		{
			var meta = IsAuditEnabledForEntity(r);
			if (meta == null)
				return;

			IDictionary<string, object> la = r.Record;
			int op = r.Operation == DatabaseOperation.ManyCreate ? AuditOperation.Create : AuditOperation.Delete;
			InternalWriteDatabaseAuditLog(la, null, meta, r.Id, op);
		}

		/// <summary>
		/// A create audits the request's fields. An update first reads the old values of only the
		/// fields in the request. A delete reads the whole row, and audits nothing if the row is
		/// already gone. This runs before the write, so the reads see the values from before the
		/// change.
		/// </summary>
		private void WriteDatabaseAuditLog(DatabaseRequest r)
		{
			var meta = IsAuditEnabledForEntity(r);
			if (meta == null)
				return;

			// for the delete case, the source only contains the RecordId, thus retrieve all the old attribute values
			// for the update case, consider only the modified attributes
			IDictionary<string, object> la = r.Record;
			int op = r.Operation == DatabaseOperation.Create ? AuditOperation.Create : AuditOperation.Update;

			ServerEntity oldRecord = null;
			if (r.Operation != DatabaseOperation.Create)
			{
				var fetch = Fetch.Deserialize(string.Format("<fetch><entity name='{0}'><filter><condition attribute='{1}' operator='eq' value='{2}'/></filter></entity></fetch>", r.EntityName, r.PrimaryKeyName, r.Id));
				if (r.Operation == DatabaseOperation.Update)
				{
					foreach (var kv in r.Record)
					{
						var mp = meta[kv.Key];
						if (mp != null && mp.Type != CrmType.GuidAndLogicalName)
							fetch.Entity.AddAttribute(mp.Name, true);
					}
				}
				else
				{
					foreach (var mp in meta.Properties)
					{
						if (mp.Type != CrmType.GuidAndLogicalName)
							fetch.Entity.AddAttribute(mp.Name, true);
					}
				}

				oldRecord = ExecuteFetch(fetch, new FetchRequestParams(), false).FirstOrDefault();
				if (r.Operation == DatabaseOperation.Delete)
				{
					if (oldRecord == null)
						return;
					la = oldRecord;
					oldRecord = null;
					op = AuditOperation.Delete;
				}
			}

			// if delete, all attributes correspond to the old values
			if (r.Operation != DatabaseOperation.Update)
			{
				// Fills fields missing from creates and deletes with runtime defaults. For a
				// create, la is the request's own Record, so these defaults are also written to
				// the row; WriteChangeLog leaves them out of the bitmap because they equal the
				// default.
				foreach (var p in meta.Properties)
				{
					var a = p.Name;
					if (!la.ContainsKey(a))
					{
						object defVal = p.RuntimeDefaultValue;
						if (defVal != null)
							la[a] = defVal;
					}
				}
			}

			InternalWriteDatabaseAuditLog(la, oldRecord, meta, r.Id, op);
		}
		/// <summary>
		/// Requires both the database audit setting and an enabled audit entity.
		/// </summary>
		public static bool IsAuditEnabled
		{
			get { return Configuration.Instance.Settings.IsDatabaseAuditEnabled && Metadata.IsEntityEnabled("renvaren_audit"); }
		}
		/// <summary>
		/// Returns the entity's metadata only when auditing is on globally and the entity carries
		/// the Audit flag, and null otherwise.
		/// </summary>
		private MetaEntity IsAuditEnabledForEntity(DatabaseRequest r)
		{
			if (IsAuditEnabled)
			{
				MetaEntity meta = Metadata.TryGetEntity(r.EntityName);
				if (meta != null && (meta.Attributes & EntityMetadataFlags.Audit) != 0)
					return meta;
			}
			return null;
		}
		/// <summary>
		/// Writes one audit row per field, skipping the primary key and the system audit fields.
		/// All rows of one call share operationId.
		/// </summary>
		private void InternalWriteDatabaseAuditLog(IDictionary<string, object> source, IDictionary<string, object> oldRecord, MetaEntity meta, Guid id, int op)
		{
			var exclAttrs = new HashSet<string>();
			exclAttrs.Add(meta.PrimaryKeyName);
			foreach (var a in Metadata.SystemAuditFields)
				exclAttrs.Add(a);

			var operationId = Guid.NewGuid();	// all attributes in a single "DB audit operation" (update/create/delete) have the same operationId

			foreach (var itta in source)
			{
				var name = itta.Key;
				if (!exclAttrs.Contains(name))
				{
					var newValue = itta.Value;
					object oldValue = null;
					if (oldRecord != null)
						oldRecord.TryGetValue(name, out oldValue);
					// For deletes, the row's values were passed as source, so the swap places them
					// in the old-value column.
					if (op == AuditOperation.Delete)	// old <-> new
					{
						var t = oldValue;
						oldValue = newValue;
						newValue = t;
					}
					// Fields unknown to metadata are audited as strings (type 1).
					int dataType = 1;
					MetaProperty metaProperty = meta[name];		// attribute might not be known, if a virtual entity is used, else server <-> client metadata is out of sync
					if (metaProperty != null)
						dataType = GetAuditDataType(metaProperty.Type);
					InsertAuditRecord(m_db, id, meta.Name, op, name, dataType, operationId, m_transactionId, oldValue, newValue);
				}
			}
		}

		/// <summary>
		/// Both values are stored encoded. Picklist and boolean types (6 and 7) also store
		/// localized display labels, and lookups (10) store reference labels.
		/// </summary>
		public static void InsertAuditRecord(IDatabase db, Guid entityId, string entityName, int changeType, string fieldName, int dataType, Guid operationId, Guid transactionId, object oldValue, object newValue)
		{
			// encode to audit data presentation
			var ss = AuditEncodeValue(newValue);
			var so = AuditEncodeValue(oldValue);
			string sn = null;	// different logic for picklist
			string so_forvtype = null;
			if (dataType == 6 || dataType == 7)
			{
				// Labels are looked up by the key entity.field.value, for example
				// "account.industrycode.3" or "contact.donotemail.1".
				var prefix = entityName + "." + fieldName + ".";
				sn = TryGetPicklistDisplayValue(prefix, newValue);
				so_forvtype = TryGetPicklistDisplayValue(prefix, oldValue);
			}
			else if (dataType == 10)
			{
				sn = TryGetLookupDisplayValue(newValue);		// different logic for lookup
				so_forvtype = TryGetLookupDisplayValue(oldValue);
			}

			var auditEntity = Metadata.Entities["renvaren_audit"];
			var id = Guid.NewGuid();
			db.ExecuteSingleNonQuery("INSERT INTO renvaren_audit" + 
					"(" + auditEntity.PrimaryKeyName + ", " + auditEntity.PrimaryFieldName + ", renvaren_operationid, renvaren_transactionid, renvaren_regardingobjectid, renvaren_regardingobjectidTarget, statuscode, renvaren_source, renvaren_changedon, renvaren_fieldtype, " +
						"renvaren_valueold, renvaren_valuenew, renvaren_displayvalueold, renvaren_displayvaluenew) " +
					@"VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
					id, fieldName, operationId, transactionId, entityId, entityName, changeType, 2, DateTime.UtcNow, dataType, so, ss, so_forvtype, sn);
			// Each audit row is logged as a create so it syncs up. Only the key, the primary
			// field, statuscode and renvaren_ columns are marked dirty.
			var lgr = GetChangeLogRecord(db, false, id);
			lgr.SetValue(0, id);
			lgr.SetValue(1, "renvaren_audit");
			lgr.SetValue(2, 1); // changelog type: create
			byte[] bmp = new byte[(auditEntity.Properties.Count + 7) / 8];
			for (int i = 0; i < auditEntity.Properties.Count; ++i)
			{
				var attrName = auditEntity[i].Name;
				if (attrName == auditEntity.PrimaryKeyName || attrName == auditEntity.PrimaryFieldName || attrName == "statuscode" || attrName.StartsWith("renvaren_", StringComparison.Ordinal))
					bmp[i / 8] |= (byte)(1 << (i & 7));
			}
			lgr.SetValue(4, bmp);
			lgr.Update();
		}
		/// <summary>
		/// Booleans become "1" or "0" before the lookup, so the key does not depend on how the
		/// server represents booleans.
		/// </summary>
		private static string TryGetPicklistDisplayValue(string prefix, object v)
		{
			if (v == null)
				return null;

			var sic = v as bool?;
			if (sic.HasValue)
			{
				// boolean processing - convert to unified format (1/0) regardless server level boolean representation
				v = sic.Value ? "1" : "0";
			}

			return Localization.Get(prefix + v);
		}
		private static string TryGetLookupDisplayValue(object value)
		{
			// encoding audit data
			if (value is IReference)
				return ((IReference)value).PrimaryName;
			return null;
		}
		/// <summary>
		/// null is stored as DBNull, while an empty reference list is stored as the text "NULL". A
		/// reference becomes "entity:id", and a list becomes "entity:id;" repeated, with a trailing
		/// semicolon. Dates become UTC round-trip text, and other values use the invariant culture,
		/// so 1.5m becomes "1.5".
		/// </summary>
		private static object AuditEncodeValue(object value)
		{
			if (value == null)
				return DBNull.Value;
			var strValue = value as string;
			if (strValue != null)
				return strValue;
			var referenceValue = value as IReference;
			if (referenceValue != null)
				return referenceValue.EntityName + ":" + referenceValue.Id;
			var referenceArrayValue = value as IList<IReference>;
			if (referenceArrayValue != null)
			{
				if (referenceArrayValue.Count == 0)
					return "NULL";
				var sb = new StringBuilder();
				foreach (var r in referenceArrayValue)
				{
					sb.Append(r.EntityName);
					sb.Append(':');
					sb.Append(r.Id);
					sb.Append(';');
				}
				return sb.ToString();
			}
			if (value is DateTime)
			{
				var dt = (DateTime)value;
				dt = dt.ToUniversalTime();
				return dt.ToString("o", CultureInfo.InvariantCulture);
			}
			// xsd:boolean and others
			return string.Format(CultureInfo.InvariantCulture, "{0}", value);
		}
		/// <summary>
		/// Memo is audited like String. Status and State share the picklist code 6, so they get
		/// picklist display labels. Any type not listed falls back to 1.
		/// </summary>
		private static int GetAuditDataType(CrmType type)
		{
			switch (type)
			{
				case CrmType.Virtual:
					return 0;
				case CrmType.String:
					return 1;
				case CrmType.Integer:
					return 2;
				case CrmType.Float:
					return 3;
				case CrmType.Decimal:
					return 4;
				case CrmType.DateTime:
					return 5;
				case CrmType.Picklist:
					return 6;
				case CrmType.Boolean:
					return 7;
				case CrmType.Money:
					return 8;
				case CrmType.PartyList:
					return 9;
				case CrmType.Lookup:
					return 10;
				case CrmType.GuidArray:
					return 11;
				case CrmType.GuidAndLogicalName:
					return 12;
				case CrmType.Memo:
					return 1;
				case CrmType.BigInt:
					return 10;
				case CrmType.Status:
					return 6;
				case CrmType.State:
					return 6;
			}
			return 1;
		}
		#endregion

		/// <summary>
		/// Delete's value, 2, is also what SetDeleteMark stores as the change-log type, next to 0
		/// for update and 1 for create.
		/// </summary>
		enum DatabaseOperation
		{
			Create,
			Update,
			Delete,
			ManyCreate,
			ManyDelete
		}

		/// <summary>
		/// Each request runs in its own transaction. The table writer is disposed before Commit,
		/// and an exception leaves Commit uncalled.
		/// </summary>
		public object ExecuteRequest(object request)
		{
			using (var txn = m_db.BeginTransaction())
			{
				m_transactionId = Guid.NewGuid();
				object ret;
				var r = ((DatabaseRequest)request);

				if (r.Operation == DatabaseOperation.ManyCreate || r.Operation == DatabaseOperation.ManyDelete)
				{
					ret = InternalExecuteManyToMany(r);
				}
				else
				{
					using (var wr = m_db.OpenTableOnPrimaryKey(r.EntityName))
					{
						ret = InternalExecuteRequest(r, wr);
					}
				}

				txn.Commit();
				return ret;
			}
		}

		/// <summary>
		/// All requests share one transaction. Each request's exception is caught and returned at
		/// its position, so later requests still run and Commit covers those that succeeded. The
		/// first request decides whether the whole list is handled as many-to-many.
		/// </summary>
		public System.Collections.IEnumerable ExecuteMultiple(List<object> requests)
		{
			var ret = new List<object>();
			if (requests.Count > 0)
			{
				using (var txn = m_db.BeginTransaction())
				{
					m_transactionId = Guid.NewGuid();

					var r0 = ((DatabaseRequest)requests[0]);
					if (r0.Operation == DatabaseOperation.ManyCreate || r0.Operation == DatabaseOperation.ManyDelete)
					{
						foreach (DatabaseRequest r in requests)
						{
							object v = null;
							try
							{
								v = InternalExecuteManyToMany(r);
							}
							catch (Exception ex)
							{
								v = ex;
							}
							ret.Add(v);
						}
					}
					else
					{
						var tableName = r0.EntityName;
						var wr = m_db.OpenTableOnPrimaryKey(tableName);
						try
						{
							foreach (DatabaseRequest r in requests)
							{
								// The writer is reopened only when the entity changes. For
								// [account, account, contact], one account writer serves both
								// accounts before it is switched for the contact.
								if (tableName != r.EntityName)
								{
									wr.Dispose();
									tableName = r.EntityName;

									wr = m_db.OpenTableOnPrimaryKey(tableName);
								}
								object v = null;
								try
								{
									v = InternalExecuteRequest(r, wr);
								}
								catch (Exception ex)
								{
									v = ex;
								}
								ret.Add(v);
							}
						}
						finally
						{
							if (wr != null)
								wr.Dispose();
						}
					}

					txn.Commit();
				}
			}
			return ret;
		}

		public bool CanExecuteMultiple
		{
			get { return true; }
		}

		/// <summary>
		/// Sets the operation on the same object and returns it.
		/// </summary>
		public object BuildCreateRequest(ICrmWritableEntity entity)
		{
			var r = ((DatabaseRequest)entity);
			r.Operation = DatabaseOperation.Create;
			return r;
		}

		public object BuildUpdateRequest(ICrmWritableEntity entity)
		{
			var r = ((DatabaseRequest)entity);
			r.Operation = DatabaseOperation.Update;
			return r;
		}

		public object BuildChangeStatusRequest(string entityName, Guid id, int status, int state, string stateName, Dictionary<string, object> extendedInfo)
		{
			throw new NotSupportedException();
		}

		public object BuildChangeOwnerRequest(string entityName, Guid id, Guid ownerId, object ownerIdTarget)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// A delete request carries only the entity name and id. The audit path reads the rest of
		/// the row itself.
		/// </summary>
		public object BuildDeleteRequest(string entityName, Guid id)
		{
			return new DatabaseRequest() { EntityName = entityName, Id = id, Operation = DatabaseOperation.Delete };
		}

		/// <summary>
		/// The order of the two Add calls determines how InternalExecuteManyToMany reads the pair.
		/// </summary>
		public object BuildUpdateManyToManyRequest(string entityName, string relationshipName, bool create, string attribute1, Guid k1, string target1, string attribute2, Guid k2, string target2)
		{
			var r = new DatabaseRequest() { Operation = create ? DatabaseOperation.ManyCreate : DatabaseOperation.ManyDelete, EntityName = entityName };
			r.Add(attribute1, CrmType.Lookup, new Reference(k1, target1));
			r.Add(attribute2, CrmType.Lookup, new Reference(k2, target2));
			return r;
		}

		/// <summary>
		/// Overrides change tracking for this request. IsNewForServer makes its change-log entry a
		/// create.
		/// </summary>
		public void SetExtendedStatusInfo(object request, bool isTracked, bool isNewForServer, Dictionary<string, object> statusInfo)
		{
			var r = (DatabaseRequest)request;
			r.IsTracked = isTracked;
			r.IsNewForServer = isNewForServer;
			r.ExtendedStatusInfo = statusInfo;
		}

		public int NumApiCalls
		{
			get { throw new NotSupportedException(); }
		}

		#endregion

		#region ICrmService2 Members

		/// <summary>
		/// Local data has no server clock to align with, so device time is returned unchanged.
		/// </summary>
		public DateTime DeviceToServerTime(DateTime deviceTime)
		{
			return deviceTime;
		}

		public int ServerVersion
		{
			get { return 2000; }
		}

		public object InternalWebService
		{
			get { return this; }
		}

		#endregion
	}
}
