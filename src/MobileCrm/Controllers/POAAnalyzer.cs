/*
 * Scans the principalobjectaccess share table over a web service connection, tallies shares per
 * entity type and per user or team, and builds a text report. Execute installs the static Logger,
 * runs GetPOACounts and clears it again in its finally block. Logger being null also serves as the
 * abort signal: Abort nulls it, and the long loops poll CheckAbort once per batch. The static now
 * field is shared with EntityStats, whose Append measures each share's age against it.
 * TestPOAOrphans runs its own outer-join query per entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MobileCrm.Controllers
{
	internal class POAAnalyzer
	{
		/// <summary>
		/// A null Logger means no run is in progress or an abort was requested; it is read and
		/// written only under m_logLock.
		/// </summary>
		static Action<string, string> Logger;
		/// <summary>
		/// Log calls the logger callback while holding this lock, so callback invocations are
		/// serialized with Abort clearing the logger.
		/// </summary>
		static readonly object m_logLock = new object();
		/// <summary>
		/// True from the start of Execute until its finally block; Abort polls it.
		/// </summary>
		static bool m_running = false;
		/// <summary>
		/// Reset at the start of GetPOACounts so every share age in one run is measured from the
		/// same instant.
		/// </summary>
		static DateTime now = DateTime.UtcNow;

		static void SetLogger(Action<string, string> logger)
		{
			lock (m_logLock)
			{
				Logger = logger;
			}
		}

		static void Log(string message, string result = "")
		{
			lock (m_logLock)
			{
				if (Logger != null) Logger(message, result);
			}
		}
		/// <summary>
		/// CRLF is first turned into LF so it yields one break, while lone CR or LF still split;
		/// only the first line carries result. For example, "a\n\nb" logs "a", an empty line and
		/// "b".
		/// </summary>
		static void LogMultiLine(string message, string result = "")
		{
			message = message.Replace("\r\n", "\n");
			var lines = message.Split(new char[] { '\r', '\n' });
			if (lines.Length == 0) return;

			Log(lines[0], result);
			for (int i = 1; i < lines.Length; i++) Log(lines[i]);
		}

		static bool CheckAbort()
		{
			lock (m_logLock)
			{
				return Logger == null;
			}
		}

		/// <summary>
		/// With no logger set there is nothing to abort. Otherwise the next CheckAbort in a loop
		/// sees null, and this call blocks in 50 ms steps until Execute's finally clears m_running.
		/// </summary>
		public static void Abort()
		{
			if (Logger == null) return;

			Log("*** Aborted ***");
			SetLogger(null);
			while (m_running) System.Threading.Thread.Sleep(50);
		}

		/// <summary>
		/// Returns null if aborted before or during the user and team reads. The finally block runs
		/// even on exceptions, which releases a waiting Abort.
		/// </summary>
		public static string Execute(Action<string, string> logger)
		{
			m_running = true;
			SetLogger(logger);
			try
			{
				if (CheckAbort()) return null;

				return GetPOACounts();
			}
			finally
			{
				SetLogger(null);
				m_running = false;
			}
		}

		/// <summary>
		/// Collects the distinct principal ids of shares with object type code 10149, reading 5000
		/// rows per page.
		/// </summary>
		static void AnalyzeQuestions()
		{
			string fetchPOA = @"<fetch>
					<entity name='principalobjectaccess'>
						<attribute name='principalid' />
					<filter>
						<condition attribute='objecttypecode' operator='eq' value='10149'/>
					</filter>
					</entity>
				</fetch>";

			HashSet<Guid> principals = new HashSet<Guid>();

			var login = Configuration.Instance.Settings;
			// Adapts Log to the connection's callback, which passes a format and one argument; a
			// null argument leaves the format untouched.
			void _Log(string fmt, string arg) { Log(arg == null ? fmt : String.Format(fmt, arg)); }
			int rowIndex = 0;
			using (var srv = Data.WebService.CrmServiceFactory.Connect(login, _Log))
			{
				foreach (var poa in srv.ExecuteFetch(fetchPOA, new Data.WebService.FetchRequestParams { PageSize = 5000 }))
				{
					var principalId = (Guid)poa["principalid"];
					principals.Add(principalId);

					rowIndex++;
				}
			}
		}

		/// <summary>
		/// Only runs when CrmWebServiceVersion is 5, otherwise it throws. Entities are listed in
		/// the final report when they have more than minSharesToReport shares; interim reports use
		/// ten times that.
		/// </summary>
		public static string GetPOACounts(int minSharesToReport = 1000)
		{
			now = DateTime.UtcNow;
			var config = Configuration.Instance;
			var login = config.Settings;
			if (login.CrmWebServiceVersion != 5) throw new Exception("Dynamics only functionality");

			string fetchUser = @"<fetch>
					<entity name='systemuser'>
						<attribute name='systemuserid' />
						<attribute name='fullname' />
					</entity>
				</fetch>";

			// Id-to-name lookups used by BuildReport to label principals; a later duplicate id
			// overwrites the name.
			Dictionary<Guid, string> dict_users = new Dictionary<Guid, string>();

			string fetchTeam = @"<fetch>
					<entity name='team'>
						<attribute name='teamid' />
						<attribute name='name' />
					</entity>
				</fetch>";

			Dictionary<Guid, string> dict_teams = new Dictionary<Guid, string>();

			LogMultiLine("Analyzing POA entries...\n\nThis may take several minutes.\nPress Abort to stop.\n");

			string fetchPOA = @"<fetch>
					<entity name='principalobjectaccess'>
						<attribute name='principalid' />
						<attribute name='objecttypecode' />
						<attribute name='accessrightsmask' />
						<attribute name='inheritedaccessrightsmask' />
						<attribute name='changedon' />
					</entity>
				</fetch>";

			// Per entity-type stats keyed by the objecttypecode string. dict_usr counts rows per
			// principal, revoked ones included.
			Dictionary<string, EntityStats> dict_ee = new Dictionary<string, EntityStats>();
			Dictionary<Guid, int> dict_usr = new Dictionary<Guid, int>();
			int accessPlus = 0;
			int accessMinus = 0;

			int rowIndex = 0;
			// t1 is restarted before each phase, so the final "processing took" figure covers only
			// the POA read.
			var t1 = Environment.TickCount;
			int batchSize = 5000;
			void _Log(string fmt, string arg) { Log(arg == null ? fmt : String.Format(fmt, arg)); }

			using (var srv = Data.WebService.CrmServiceFactory.Connect(login, _Log))
			{
				if (CheckAbort()) return null;

				t1 = Environment.TickCount;
				Log("Collecting users information...");
				foreach (var user in srv.ExecuteFetch(fetchUser, new Data.WebService.FetchRequestParams { PageSize = batchSize }))
				{
					Guid systemuserid = (Guid)user["systemuserid"];
					string fullname = (string)user["fullname"];
					dict_users[systemuserid] = fullname;
					// Count grows only for new ids, so abort is checked once per 5000 distinct
					// users. Aborting here returns null and drops all work.
					if ((dict_users.Count % batchSize) != 0) continue;
					if (CheckAbort()) return null;

				}

				Log(dict_users.Count.ToString() + " users read in " + (Environment.TickCount - t1).ToString() + "ms");

				t1 = Environment.TickCount;
				LogMultiLine("\nCollecting teams information...");
				foreach (var user in srv.ExecuteFetch(fetchTeam, new Data.WebService.FetchRequestParams { PageSize = batchSize }))
				{
					Guid teamid = (Guid)user["teamid"];
					string name = (string)user["name"];
					dict_teams[teamid] = name;
					if ((dict_teams.Count % batchSize) != 0) continue;
					if (CheckAbort()) return null;

				}

				Log(dict_teams.Count.ToString() + " teams read in " + (Environment.TickCount - t1).ToString() + "ms");


				t1 = Environment.TickCount;
				LogMultiLine("\nReading POA table...");
				// Unlike the earlier loops, an abort here breaks out, so the partial tallies still
				// produce a report.
				foreach (var poa in srv.ExecuteFetch(fetchPOA, new Data.WebService.FetchRequestParams { PageSize = batchSize }))
				{
					var principalId = (Guid)poa["principalid"];
					string objecttypecode = (string)poa["objecttypecode"];
					Int32 accessmask = (Int32)poa["accessrightsmask"];
					Int32 inheritedaccessrightsmask = (Int32)poa["inheritedaccessrightsmask"];
					// A missing or non-date changedon becomes null and lands in the unknown age
					// bucket.
					DateTime? changedon = poa.TryGetValue<object>("changedon") as DateTime?;

					rowIndex++;

					// Rows with both masks zero count as revoked here and in EntityStats, but not
					// in its Count.
					if ((accessmask | inheritedaccessrightsmask) != 0) accessPlus++;
					else accessMinus++;

					EntityStats row;
					if (!dict_ee.TryGetValue(objecttypecode, out row))
					{
						dict_ee[objecttypecode] = row = new EntityStats(objecttypecode);
					}
					row.Append(accessmask, inheritedaccessrightsmask, changedon);

					if (!dict_usr.ContainsKey(principalId)) dict_usr[principalId] = 1;
					else dict_usr[principalId]++;

					// Per 5000 rows: check abort. Per 100000: log progress. Per 1,000,000: log an
					// interim report whose threshold is ten times larger, e.g. 10000 for the
					// default 1000.
					if ((rowIndex % batchSize) != 0) continue;
					if (CheckAbort()) break;

					if ((rowIndex % 100000) == 0) Log(rowIndex.ToString() + " shares analyzed");
					if ((rowIndex % 1000000) == 0) LogMultiLine(BuildReport(minSharesToReport * 10, t1));
				}

			}

			bool isAborted = CheckAbort();
			string result = "Report date: " + DateTime.UtcNow.ToString();
			result += isAborted ? " (Partial results; processing was aborted)\n\n" : " (Full POA table analyzed)\n\n";
			result += dict_users.Count.ToString() + " users, " + dict_teams.Count.ToString() + " teams\n";

			result += @"
LEGEND
|Age distribution is based on POA table changedon column:
|	1w - shares max 1 week old,
|	1m - 1-4 weeks old,
|	6m - 1-6 months old,
|	1y - 6-12 months old,
|	2y - 1-2 years old,
|	2y+ - More than 2 years old,
|	unknown - changedon column is null
|	(Note: age data might not be reliable.)
|
|Inherited access refers to shares created implicitly due to sharing a related record; happens for relations with cascading behavior of sharing.
|
|Access rights:
|	ReadAccess		R
|	WriteAccess		W
|	AppendAccess	A
|	AppendToAccess	T
|	CreateAccess	C
|	DeleteAccess	D
|	ShareAccess		S
|	AssignAccess	G
|Examples:
|	- RWATG means read/write/append/appendTo/assign access
|	- RWATCG means RWATG + create access
";
			result += BuildReport(minSharesToReport, t1);

			// Syncable names are all metadata entities minus excluded, virtual and
			// standard-activity ones, then minus upload-only or stop-filtered ones. They are
			// compared with the POA objecttypecode keys to split them into entities with and
			// without shares.
			var syncFilter = new Data.Synchronization.SyncFilter(config);
			var syncable = Data.Metadata.Entities.Values.ToList();
			syncable.RemoveAll(e => Data.Synchronization.SyncEngine.ExcludedEntityNames.Contains(e.Name) || (e.Attributes & Data.EntityMetaAttributes.Virtual) != 0 || (e.Attributes & Data.EntityMetaAttributes.StandardActivity) != 0);
			bool isSyncable(Data.MetaEntity m) => !m.UploadOnly && !syncFilter.HasStopFilter(m);
			var syncableCodes = syncable.Where(isSyncable).Select(e => e.Name).ToList();
			var entitiesWithShares = dict_ee.Keys.ToList();
			var synced_empty = syncableCodes.Except(entitiesWithShares).ToList();
			var synced_withShares = syncableCodes.Except(synced_empty).ToList();

			if (synced_withShares.Count > 0)
			{
				var sb = new StringBuilder();
				sb.AppendLine().AppendLine("Synced entities with shares: ");
				var dict = new Dictionary<string, int>();
				foreach (var pair in dict_ee)
				{
					if (!synced_withShares.Contains(pair.Key)) continue;
					dict[pair.Key] = pair.Value.Count;
				}

				var list = dict.ToList();
				// Descending by share count.
				list.Sort((x, y) => y.Value - x.Value);

				var sharesOfSynced = 0;
				foreach (var p in list)
				{
					sb.AppendLine("\t" + p.Key + " -> " + p.Value + " shares");
					sharesOfSynced += p.Value;
				}

				// The percentage is over all POA rows, revoked ones included, using long integer
				// division; e.g. 30000 of 120000 gives 25. rowIndex is positive here because
				// synced_withShares only holds keys of dict_ee.
				sb.Append("Synced entities represent ").Append(sharesOfSynced * 100L / rowIndex).AppendLine("% of all shares");
				result += sb.ToString();
			}

			// Skipped after an abort, since an unread part of the table could still hold shares
			// for these entities.
			if (!isAborted && synced_empty.Count > 0)
			{
				var sb = new StringBuilder();
				sb.AppendLine().AppendLine("Synced entities with no shares: ");
				foreach (var etn in synced_empty) sb.AppendLine("\t" + etn);
				result += sb.ToString();
			}

			return result;

			// Local function capturing the running tallies, so the POA loop can call it for
			// interim reports before the final one.
			string BuildReport(int max, int startTicks)
			{
				StringBuilder sb = new StringBuilder(1000);
				sb.AppendLine();
				string accessSummary = accessPlus.ToString() + " shared, ";
				if (accessMinus > 0) accessSummary += accessMinus.ToString() + " unshared (revoked), ";
				sb.AppendLine(accessSummary + "processing took " + (Environment.TickCount - startTicks).ToString() + "ms").AppendLine();
				sb.AppendLine("Entities with " + max.ToString() + "+ shares:");

				var list = dict_ee.ToList();
				list.Sort((x, y) => y.Value.Count - x.Value.Count);
				foreach (var pair in list)
				{
					var entityName = pair.Key;
					var entityStats = pair.Value;
					// Needs strictly more than max shares; renvaren_questionnaire is shown anyway,
					// after "...", once it has any non-revoked share.
					if (entityStats.Count > max) sb.Append("\t").AppendLine(entityStats.ToString());
					else if (entityStats.Count > 0 && entityName == "renvaren_questionnaire") sb.AppendLine("...").Append("\t").AppendLine(entityStats.ToString());
				}

				sb.AppendLine().AppendLine("Entities with most base (non inherited) shares:");
				// The top five are always listed; after that, listing stops at the first entity
				// below max/30 base shares, e.g. 33 when max is 1000.
				list.Sort((x, y) => y.Value.BaseShares - x.Value.BaseShares);
				int count = 0;
				foreach (var pair in list)
				{
					count++;
					var entityName = pair.Key;
					var entityStats = pair.Value;
					var baseShares = entityStats.BaseShares;
					if (count > 5 && baseShares < max / 30) break;
					sb.Append("\t").Append(entityStats.EntityName).Append(" -> ").Append(baseShares).AppendLine();
				}

				sb.AppendLine().AppendLine("Teams/Users with most shares:");
				var principalShares = dict_usr.ToList();
				principalShares.Sort((x, y) => y.Value - x.Value);
				// Principals need at least 10000 shares to be listed, whatever max the entity
				// sections used.
				if (max < 10000) max = 10000;
				var principalCount = 0;
				var unknown = 0;
				foreach (var pair in principalShares)
				{
					var cnt = pair.Value;
					var gid = pair.Key;
					string nam;
					if (dict_users.TryGetValue(gid, out nam)) nam = "(USER) " + nam;
					else
					{
						string team;
						if (dict_teams.TryGetValue(gid, out team)) nam = "(TEAM) " + team;
						else
						{
							unknown++;
							nam = "??";
						}
					}

					principalCount++;
					// principalCount counts every principal in sorted order, so only principals among the
					// first 20 are listed, and unknown is still counted over all of them.
					if (cnt >= max && principalCount <= 20) sb.AppendLine("\t" + nam + " -> " + cnt.ToString());
				}

				// unknown is the number of distinct principal ids found in neither the user nor
				// the team lookup.
				if (unknown > 0) sb.AppendLine().Append(unknown).AppendLine(" shares to unknown principals (users/teams)");
				return sb.ToString();
			}
		}

		/// <summary>
		/// Running totals for one entity type, fed one POA row at a time.
		/// </summary>
		class EntityStats
		{
			public string EntityName;
			/// <summary>
			/// Keyed by the combined direct and inherited mask, limited to AccessBitMask, with a
			/// row count per combination.
			/// </summary>
			public Dictionary<uint, int> AccStats = new Dictionary<uint, int>();
			public int Revoked;
			public int Count;
			public int Inherited;
			/// <summary>
			/// Indices 0 to 5 are age buckets from 1w to 2y+; index 6 counts rows without
			/// changedon.
			/// </summary>
			int[] Age = new int[7];

			const uint AccessBitMask = 1 | 2 | 4 | 16 | 32 | 65536 | 262144 | 524288; // Read+Write+Append+AppendTo+Create+Delete+Share+Assign

			public EntityStats(string entityName)
			{
				EntityName = entityName;
			}

			/// <summary>
			/// Shares that grant direct access rather than only inherited access.
			/// </summary>
			public int BaseShares { get { return Count - Inherited; } }

			/// <summary>
			/// Age uses whole days from now, truncated; e.g. 7 days goes to 1w, 8 to 1m, 31 to 6m
			/// and 200 to 1y. A changedon after now gives negative days and falls in 1w.
			/// </summary>
			public void Append(int access, int inheritedAccess, DateTime? changed)
			{
				if (inheritedAccess == 0 && access == 0)
				{
					Revoked++;
					return; // revoked share
				}

				// For example, direct 1|2 plus inherited 524288 gives key 524291, printed as RWG;
				// bits outside the mask are dropped.
				uint key = (uint)((access | inheritedAccess) & AccessBitMask);
				if (AccStats.ContainsKey(key)) AccStats[key]++;
				else AccStats[key] = 1;

				bool isInherited = access == 0;

				Count++;
				if (isInherited) Inherited++;

				if (changed != null)
				{
					var days = (now - (DateTime)changed).Days;
					if (days > 182) // 6m
					{
						if (days <= 365) Age[3]++; // 1y
						else if (days <= 730) Age[4]++; // 2y
						else Age[5]++; // 2y+
					}
					else
					{
						if (days > 30) Age[2]++; // 6m
						else if (days <= 7) Age[0]++; // 1w
						else Age[1]++; // 1m
					}
				}
				else Age[6]++;
			}

			/// <summary>
			/// Letters come out in the fixed order of the report legend.
			/// </summary>
			static string AccessAsText(uint acc)
			{
				string r = "";
				if ((acc & 1) != 0) r += "R";
				if ((acc & 2) != 0) r += "W";
				if ((acc & 4) != 0) r += "A";
				if ((acc & 16) != 0) r += "T";
				if ((acc & 32) != 0) r += "C";
				if ((acc & 65536) != 0) r += "D";
				if ((acc & 262144) != 0) r += "S";
				if ((acc & 524288) != 0) r += "G";
				return r;
			}

			/// <summary>
			/// Produces e.g. "account -&gt; 5: 3*1w | 2*unknown". The access breakdown appears only
			/// above 10 shares, and the 1w bucket is always printed, even when it is 0.
			/// </summary>
			public override string ToString()
			{
				var sb = new StringBuilder();
				sb.Append(EntityName).Append(" -> ");
				if (Revoked > 0) sb.Append("Revoked:").Append(Revoked).Append(" & ");
				sb.Append(Count);
				if (Count > 10)
				{
					// Multiplying as long keeps Inherited*100 from overflowing int.
					var inhPercent = (int)(Inherited * 100L / Count);
					sb.Append("(").Append(inhPercent).Append("% inherited;");
					foreach (var accDefinition in AccStats)
					{
						sb.Append(' ').Append(AccessAsText(accDefinition.Key)).Append('*').Append(accDefinition.Value);
					}
					sb.Append(")");
				}

				sb.Append(": ").Append(Age[0]).Append("*1w");
				if (Age[1] > 0) sb.Append(" | ").Append(Age[1]).Append("*1m");
				if (Age[2] > 0) sb.Append(" | ").Append(Age[2]).Append("*6m");
				if (Age[3] > 0) sb.Append(" | ").Append(Age[3]).Append("*1y");
				if (Age[4] > 0) sb.Append(" | ").Append(Age[4]).Append("*2y");
				if (Age[5] > 0) sb.Append(" | ").Append(Age[5]).Append("*2y+");
				if (Age[6] > 0) sb.Append(" | ").Append(Age[6]).Append("*unknown");
				return sb.ToString();
			}
		}

		public static void TestPOAOrphans(Data.MetaEntity meta) => TestPOAOrphans(meta.Name, meta.PrimaryKeyName, meta.ObjectTypeCode);
		/// <summary>
		/// Outer-joins the shares of one object type code to that entity on its primary key. Rows
		/// whose joined id is present add the record id to foundEntities, and the rest are counted
		/// in nullJoin. Any exception is caught and ignored.
		/// </summary>
		public static void TestPOAOrphans(string entityName, string pk, int otc)
		{
			var config = Configuration.Instance;
			var login = config.Settings;

			string query = string.Format(@"<fetch version='1.0' aggregate='false'>
					<entity name='principalobjectaccess'>
						<attribute name='principalid' />
						<attribute name='objectid' />
						<filter>
							<condition attribute='objecttypecode' operator='eq' value='{0}' />
						</filter>
						<link-entity name='{1}' from='{2}' to='objectid' link-type='outer'>
							<attribute name='{2}' alias='__id__'/>
						</link-entity>
					</entity>
				</fetch>", otc, entityName, pk);

			// Swallows the connection's log messages.
			void Log(string fmt, string param) { }

			var foundEntities = new HashSet<Guid>();

			try
			{
				using (var srv = Data.WebService.CrmServiceFactory.Connect(login, Log))
				{
					var t1 = Environment.TickCount;
					int rowIndex = 0;
					int nullJoin = 0;
					foreach (var poa in srv.ExecuteFetch(query, new Data.WebService.FetchRequestParams { PageSize = 5000 }))
					{
						var itemId = (Guid)poa["objectid"];
						// With the outer join, the aliased column is absent when no record of the
						// entity matches the share's objectid.
						Guid? joinId = poa.TryGetValue("__id__", out object joinAlias) ? (Guid?)joinAlias : null;
						if (joinId != null) foundEntities.Add((Guid)joinId);
						else nullJoin++;
						rowIndex++;
					}
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
