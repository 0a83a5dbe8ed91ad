/*
 * Compares two schema scripts made of CREATE TABLE statements followed by CREATE INDEX statements,
 * produces an SQL script that turns the old schema into the new one, applies that script and
 * checks the live SQLite schema. DifDbScripts normalizes both scripts with Database.PrepareScript
 * and splits them into a table part and an index part. It then walks the tables of both scripts in
 * name order and emits CREATE, DROP or rebuild statements for each. Index drops are placed before
 * the table statements and index creates after them. The wipedTables list that DifDbScripts fills
 * is meant to be passed to ApplyDatabaseScript, which runs the script in one transaction, clears
 * sync log rows for those tables, verifies the result against sqlite_master and only then commits.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// Stateless helpers; every member is static and works only on the strings and the database
	/// passed in.
	/// </summary>
	public class SyncDbSchema
	{
		/// <summary>
		/// Used to split the table part into statements, and its length is also used to skip the
		/// prefix before reading a table or index name up to the first ']'. Index statements
		/// therefore must start with exactly "CREATE INDEX [", which has the same 14 characters.
		/// </summary>
		private const string tblTag = "CREATE TABLE [";
		private const string idxTag = "CREATE INDEX";

		/// <summary>
		/// One index statement: its name, the table named after "ON [", and the full statement text
		/// without a trailing semicolon.
		/// </summary>
		private class IdxDesc
		{
			public string idx_name;
			public string tbl_name;
			public string script;

			public IdxDesc(string idxName, string tblName, string idxScript)
			{
				idx_name = idxName;
				tbl_name = tblName;
				script = idxScript;
			}
		}

		/// <summary>
		/// Indexes of a single table. GetDifScript relies on both lists being sorted by idx_name,
		/// which DbIndexSet ensures.
		/// </summary>
		private class TblIndexSet : List<IdxDesc>
		{
			/// <summary>
			/// Merges two name-sorted lists. Example: src {a, b with script x}, dst {b with script
			/// y, c}. Since a &lt; b, a is dropped; b matches but its text differs, so it is
			/// dropped and recreated; c is left over and created. Drops go to preScript and creates
			/// to postScript, so the caller can run the drops before the table changes and the
			/// creates after them.
			/// </summary>
			public static void GetDifScript(TblIndexSet src, TblIndexSet dst, out string preScript, out string postScript)
			{
				preScript = postScript = null;

				StringBuilder sb1 = new StringBuilder();
				StringBuilder sb2 = new StringBuilder();

				var e1 = src.GetEnumerator();
				var e2 = dst.GetEnumerator();

				IdxDesc idx1 = null;
				IdxDesc idx2 = null;
				Action<IdxDesc> Del = (IdxDesc idx) => {
					sb1.Append("DROP INDEX IF EXISTS ").Append(idx.idx_name).Append(";\n");
				};
				Action<IdxDesc> Add = (IdxDesc idx) => {
					sb2.Append(idx.script).Append(";\n");
				};
				while (true)
				{
					// A slot is refilled only when it is empty, so an item that was not consumed
					// in the previous round is compared again against the next item of the other
					// list.
					if (idx1 == null && e1.MoveNext())
						idx1 = e1.Current;
					if (idx2 == null && e2.MoveNext())
						idx2 = e2.Current;

					if (idx1 == null)
					{
						if (idx2 == null)
							break;
						else
						{
							Add(idx2);
							idx2 = null;
						}
					}
					else if (idx2 == null)
					{
						Del(idx1);
						idx1 = null;
					}
					else
					{
						// A smaller old name means the index exists only in src, and a larger one
						// means the new index exists only in dst.
						var iCmp = idx1.idx_name.CompareTo(idx2.idx_name);
						if (iCmp < 0)
						{
							Del(idx1);
							idx1 = null;
						}
						else if (iCmp == 0)
						{
							// Same name and identical text means nothing is emitted for this
							// index.
							if (idx1.script != idx2.script)
							{
								Del(idx1);
								Add(idx2);
							}
							idx1 = null;
							idx2 = null;
						}
						else
						{
							Add(idx2);
							idx2 = null;
						}
					}
				}

				preScript = sb1.ToString();
				postScript = sb2.ToString();
			}

			/// <summary>
			/// Used when a table is rebuilt, so that all of its old indexes are removed before the
			/// table changes.
			/// </summary>
			public string DropAll()
			{
				var sb = new StringBuilder();
				foreach (var idx in this)
				{
					sb.Append("DROP INDEX IF EXISTS ").Append(idx.idx_name).Append(";\n");
				}
				return sb.ToString();
			}

			/// <summary>
			/// Used for added or rebuilt tables, where every index of the new schema has to be
			/// created.
			/// </summary>
			public string CreateAll()
			{
				var sb = new StringBuilder();
				foreach (var idx in this)
				{
					sb.Append(idx.script).Append(";\n");
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Maps a table name to its indexes sorted by index name. An empty input list gives an
		/// empty map.
		/// </summary>
		private class DbIndexSet : Dictionary<string, TblIndexSet>
		{
			public DbIndexSet(List<IdxDesc> lst)
			{
				if (lst.Count == 0)
					return;

				lst.OrderBy(idx => idx.tbl_name);

				var sortedSet = new HashSet<string>();
				foreach (var item in lst)
				{
					sortedSet.Add(item.tbl_name);
				}

				foreach (var tbl_name in sortedSet)
				{
					var tblSet = new TblIndexSet();
					foreach (var item in lst)
					{
						if (item.tbl_name == tbl_name)
							tblSet.Add(item);
					}
					// The sort is required for the merge walk in GetDifScript.
					tblSet.Sort((idx1, idx2) => string.Compare(idx1.idx_name, idx2.idx_name));

					this[tbl_name] = tblSet;
				}
			}

			/// <summary>
			/// An unknown table gives an empty set, so callers can call DropAll, CreateAll or
			/// GetDifScript without checking first.
			/// </summary>
			public TblIndexSet GetTableIndexes(string tbl)
			{
				TblIndexSet idx;
				return TryGetValue(tbl, out idx) ? idx : new TblIndexSet();
			}
		}

		/// <summary>
		/// Splits the table part at every "CREATE TABLE [" and returns a map from table name to
		/// statement text. Example: "CREATE TABLE [a] (x);\nCREATE TABLE [b] (y)" gives a -&gt;
		/// "CREATE TABLE [a] (x)" and b -&gt; "CREATE TABLE [b] (y)". Returns null if a chunk has
		/// no ']'. A repeated table name throws from Dictionary.Add.
		/// </summary>
		private static Dictionary<string, string> ParseDbScript(string dbScript)
		{
			var dic = new Dictionary<string, string>();

			int iEnd;
			for (int i = 0; i < dbScript.Length; i = iEnd)
			{
				// The search starts at i + 1 so that the tag at the start of the current chunk is
				// not found again.
				iEnd = dbScript.IndexOf(tblTag, i + 1);
				if (iEnd < 0)
					iEnd = dbScript.Length;

				int iLast = iEnd;
				// Steps back over trailing whitespace and semicolons so that the stored text ends
				// at the statement's last real character.
				while (true)
				{
					char c = dbScript[iLast - 1];
					if (char.IsWhiteSpace(c) || c == ';')
						--iLast;
					else
						break;
				}

				string script = dbScript.Substring(i, iLast - i).TrimEnd();
				int iTable = script.IndexOf(']');
				if (iTable < 0)
				{
					return null;
				}
				string tableName = script.Substring(tblTag.Length, iTable - tblTag.Length).Trim();
				dic.Add(tableName, script);
			}

			return dic;
		}

		/// <summary>
		/// Reads the column list into (name, definition) pairs, for example "CREATE TABLE [t] ([id]
		/// INT, [n] TEXT)" gives ("id", "[id] INT") and ("n", "[n] TEXT"). Each definition runs
		/// from '[' to the next comma, or to the last ')' for the final column. Returns null when
		/// there are no columns or a bracket or terminator is missing.
		/// </summary>
		private static List<KeyValuePair<string, string>> ParseTblScript(string script)
		{
			var lst = new List<KeyValuePair<string, string>>();

			// Starts after the ']' that closes the table name, so the table name itself is not
			// read as a column.
			int iStart = script.IndexOf(']', tblTag.Length);
			if (iStart < 0)
				return null;

			while (iStart < script.Length)
			{
				iStart = script.IndexOf('[', iStart);
				if (iStart < 0)
					break;

				int iEnd = script.IndexOf(']', iStart);
				if (iEnd < 0)
					return null;
				string name = script.Substring(iStart + 1, iEnd - (iStart + 1));

				iEnd++;
				int iComma = script.IndexOf(',', iEnd);
				if (iComma < 0)
				{
					iComma = script.LastIndexOf(')');
					if (iComma < 0 || iComma < iEnd)
						return null;
				}

				string desc = script.Substring(iStart, iComma - iStart).TrimEnd();
				lst.Add(new KeyValuePair<string, string>(name, desc));

				// Continues after the comma, and for the last column after the closing ')'
				// position, so the next search for '[' finds nothing and ends the loop.
				iStart = iComma + 1;
			}

			if (lst.Count <= 0)
				return null;

			return lst;
		}

		/// <summary>
		/// Chunks the index part the same way ParseDbScript does, using "CREATE INDEX". The index
		/// name is read from the first bracket and the table name from the text after "ON [". Null
		/// or empty input gives an empty set; a malformed chunk gives null, which the caller turns
		/// into an exception.
		/// </summary>
		private static DbIndexSet DeepParseDbIndexes(string idxScript)
		{
			var lst = new List<IdxDesc>();
			if (string.IsNullOrEmpty(idxScript))
				return new DbIndexSet(lst);

			int iEnd;
			for (int i = 0; i < idxScript.Length; i = iEnd)
			{
				iEnd = idxScript.IndexOf(idxTag, i + 1);
				if (iEnd < 0)
					iEnd = idxScript.Length;

				int iLast = iEnd;
				while (true)
				{
					char c = idxScript[iLast - 1];
					if (char.IsWhiteSpace(c) || c == ';')
						--iLast;
					else
						break;
				}

				string script = idxScript.Substring(i, iLast - i).TrimEnd();
				int iIdxEnd = script.IndexOf(']');
				if (iIdxEnd < 0)
				{
					return null;
				}
				string idxName = script.Substring(tblTag.Length, iIdxEnd - tblTag.Length).Trim();

				iIdxEnd = script.IndexOf("ON [");
				if (iIdxEnd < 0)
				{
					return null;
				}
				// 4 is the length of "ON [", so the table name starts right after the bracket.
				iIdxEnd += 4;
				int iTblEnd = script.IndexOf(']', iIdxEnd);
				if (iTblEnd < 0)
				{
					return null;
				}
				string tblName = script.Substring(iIdxEnd, iTblEnd - iIdxEnd).Trim();

				lst.Add(new IdxDesc(idxName, tblName, script));
			}
			return new DbIndexSet(lst);
		}

		/// <summary>
		/// Returns null when both texts are identical. Data is kept only if the new table has fewer
		/// columns and each new column, in order, matches an old column with an identical
		/// definition. Because oldIter only moves forward, reordering also fails. Example: old
		/// [a],[b],[c] and new [a],[c] keeps the data, while new [c],[a] exhausts the iterator
		/// while looking for [a] and the table is recreated.
		/// </summary>
		private static string DifTableScripts(string name, string oldScript, string newScript, out bool bWipedTable, out bool bLostColumns)
		{
			bWipedTable = bLostColumns = false;
			if (oldScript == newScript)
				return null;

			var oldLst = ParseTblScript(oldScript);
			var newLst = ParseTblScript(newScript);
			if (oldLst != null && newLst != null && oldLst.Count > newLst.Count)
			{
				bool bPreserve = true;
				var oldIter = oldLst.GetEnumerator();
				foreach (var newPair in newLst)
				{
					string newName = newPair.Key;
					string oldDesc = null;
					while (oldIter.MoveNext())
					{
						if (oldIter.Current.Key == newName)
						{
							oldDesc = oldIter.Current.Value;
							break;
						}
					}
					if (newPair.Value != oldDesc)
					{
						bPreserve = false;
						break;
					}
				}

				if (bPreserve)
				{
					// can update preserving data - only columns were removed
					string tempTbl = "rs_" + name + "_backup";
					StringBuilder sb = new StringBuilder(1000);
					sb.Append("ALTER TABLE [").Append(name).Append("] RENAME TO [").Append(tempTbl).Append("];\n");
					sb.Append(newScript).Append(";\n");
					sb.Append("INSERT INTO [").Append(name).Append("] SELECT");
					bool first = true;
					foreach (var newPair in newLst)
					{
						if (!first)
							sb.Append(",");
						else
							first = false;
						sb.Append(" ").Append(newPair.Key);
					}
					sb.Append(" FROM [").Append(tempTbl).Append("];\n");
					sb.Append("DROP TABLE [").Append(tempTbl).Append("];\n");

					bLostColumns = true;
					return sb.ToString();
				}
			}

			// Any other change drops and recreates the table, losing its rows. The flag lets the
			// caller record the table in wipedTables.
			bWipedTable = true;
			return "DROP TABLE IF EXISTS [" + name + "];\n" + newScript + ";\n";
		}

		/// <summary>
		/// The table part runs from the first "CREATE TABLE [" to the first "CREATE INDEX" after
		/// it, and the rest becomes the index part. idxScript stays null when there is no index
		/// statement. Text before the first table tag is dropped, and a script without any table
		/// throws.
		/// </summary>
		private static void SplitDbScript(string script, out string tblScript, out string idxScript)
		{
			tblScript = idxScript = null;
			int iTblIdx = script.IndexOf(tblTag);
			if (iTblIdx < 0)
				throw new Exception("DifDbScripts(): CantParseDbScript");

			int iIdxIdx = script.IndexOf(idxTag, iTblIdx);
			if (iIdxIdx > 0)
			{
				tblScript = script.Substring(iTblIdx, iIdxIdx - iTblIdx).TrimEnd();
				idxScript = script.Substring(iIdxIdx).TrimEnd();
			}
			else
			{
				tblScript = script.Substring(iTblIdx).TrimEnd();
			}
		}

		/// <summary>
		/// wipedTables must not be null; it receives every table that is dropped or recreated.
		/// status collects tokens such as "name:Add", ":Del", ":Recreate" and ":DelCols". difScript
		/// is null when nothing differs. Scripts that cannot be parsed throw.
		/// </summary>
		public static void DifDbScripts(string oldScript, string newScript, out bool bSomeTableAdded, out string difScript,
			List<string> wipedTables, out string status)
		{
			StringBuilder statusTbl = new StringBuilder();
			StringBuilder statusPreIdx = new StringBuilder();
			StringBuilder statusPostIdx = new StringBuilder();

			bSomeTableAdded = false;
			difScript = null;

			oldScript = Database.PrepareScript(oldScript);
			newScript = Database.PrepareScript(newScript);

			string tblOldScript, idxOldScript, tblNewScript, idxNewScript;
			SplitDbScript(oldScript, out tblOldScript, out idxOldScript);
			SplitDbScript(newScript, out tblNewScript, out idxNewScript);

			var newIdx = DeepParseDbIndexes(idxNewScript);
			if (newIdx == null)
				throw new Exception("DifDbScripts(): CantParseNewIdxScript");

			DbIndexSet oldIdx = DeepParseDbIndexes(idxOldScript);
			if (oldIdx == null)
				throw new Exception("DifDbScripts(): CantParseOldIdxScript");

			// The table walk runs only when the table parts differ. Tables whose text is unchanged
			// still get an index diff inside the walk.
			if (tblNewScript != tblOldScript)
			{
				var oldTbl = ParseDbScript(tblOldScript);
				if (oldTbl == null)
					throw new Exception("DifDbScripts(): CantParseOldDbScript");

				var newTbl = ParseDbScript(tblNewScript);
				if (newTbl == null)
					throw new Exception("DifDbScripts(): CantParseNewDbScript");

				// Both sides are sorted by name so that the walk can pair tables by name, in the
				// same way GetDifScript pairs indexes.
				var oldEnumerator = oldTbl.OrderBy(pair => pair.Key).GetEnumerator();
				var newEnumerator = newTbl.OrderBy(pair => pair.Key).GetEnumerator();

				KeyValuePair<string, string>? oldPair = null;
				KeyValuePair<string, string>? newPair = null;

				difScript = string.Empty;

				while (true)
				{
					if (!oldPair.HasValue && oldEnumerator.MoveNext())
						oldPair = oldEnumerator.Current;
					if (!newPair.HasValue && newEnumerator.MoveNext())
						newPair = newEnumerator.Current;

					// The old list is exhausted, so every remaining new table is added together
					// with all of its indexes.
					if (oldPair == null)
					{
						if (newPair == null)
							break;
						else
						{
							string nameNew = newPair.Value.Key;
							string descNew = newPair.Value.Value;

							difScript += descNew + ";\n";
							statusTbl.Append(nameNew).Append(":Add ");
							newPair = null;

							bSomeTableAdded = true;

							var createAll = newIdx.GetTableIndexes(nameNew).CreateAll();
							statusPostIdx.Append(createAll);
						}
					}
					else if (newPair == null)
					{
						// SQLite drops a table's indexes together with the table, so no DROP INDEX
						// is emitted here.
						difScript += "DROP TABLE IF EXISTS [" + oldPair.Value.Key + "];\n";
						wipedTables.Add(oldPair.Value.Key);
						statusTbl.Append(oldPair.Value.Key).Append(":Del ");
						oldPair = null;
					}
					else
					{
						string nameNew = newPair.Value.Key;
						string nameOld = oldPair.Value.Key;
						string descNew = newPair.Value.Value;
						string descOld = oldPair.Value.Value;
						int iCmpResult = nameOld.CompareTo(nameNew);
						if (iCmpResult < 0)
						{
							difScript += "DROP TABLE IF EXISTS [" + nameOld + "];\n";
							wipedTables.Add(nameOld);
							statusTbl.Append(nameOld).Append(":Del ");
							oldPair = null;
						}
						else if (iCmpResult == 0)
						{
							bool bWipedTable;
							bool bLostColumns;
							var tbl = DifTableScripts(nameNew, descOld, descNew, out bWipedTable, out bLostColumns);
							if (tbl != null)
							{
								difScript += tbl;
								if (bWipedTable)
								{
									wipedTables.Add(nameNew);
									statusTbl.Append(nameNew).Append(":Recreate ");
								}
								if (bLostColumns)
									statusTbl.Append(nameNew).Append(":DelCols ");

								// A changed table gets all of its old indexes dropped before the
								// table statements and all of its new indexes created after them,
								// whether it was rebuilt or recreated.
								var oldTblIdx = oldIdx.GetTableIndexes(nameNew);
								var newTblIdx = newIdx.GetTableIndexes(nameNew);
								var dropAll = oldTblIdx.DropAll();
								var createAll = newTblIdx.CreateAll();
								statusPreIdx.Append(dropAll);
								statusPostIdx.Append(createAll);
							}
							else
							{
								// Identical table text means only its index statements may differ.
								var oldTblIdx = oldIdx.GetTableIndexes(nameOld);
								var newTblIdx = newIdx.GetTableIndexes(nameNew);
								string preScript;
								string postScript;
								TblIndexSet.GetDifScript(oldTblIdx, newTblIdx, out preScript, out postScript);
								statusPreIdx.Append(preScript);
								statusPostIdx.Append(postScript);
							}

							newPair = null;
							oldPair = null;
						}
						else
						{
							// The new name sorts before the current old one, so it has no old
							// counterpart and is added; oldPair is kept for the next round.
							difScript += descNew + ";\n";
							newPair = null;

							bSomeTableAdded = true;

							statusTbl.Append(nameNew).Append(":Add ");

							var createAll = newIdx.GetTableIndexes(nameNew).CreateAll();
							statusPostIdx.Append(createAll);
						}
					}
				}
			}
			// Indexes
			else if (string.Compare(idxOldScript, idxNewScript) != 0)
			{
				var allTables = new HashSet<string>();
				foreach (var tbl in oldIdx.Keys)
					allTables.Add(tbl);
				foreach (var tbl in newIdx.Keys)
					allTables.Add(tbl);

				foreach (var tbl in allTables)
				{
					var oldTblIdx = oldIdx.GetTableIndexes(tbl);
					var newTblIdx = newIdx.GetTableIndexes(tbl);
					string preScript;
					string postScript;
					TblIndexSet.GetDifScript(oldTblIdx, newTblIdx, out preScript, out postScript);
					statusPreIdx.Append(preScript);
					statusPostIdx.Append(postScript);
				}
			}

			// Order: index drops, then table statements, then index creates, so that new indexes
			// are created on tables that already exist in their final shape.
			difScript = statusPreIdx.ToString() + difScript;
			difScript = difScript + statusPostIdx.ToString();

			if (string.IsNullOrEmpty(difScript))
				difScript = null;

			status = statusTbl.ToString();
		}

		/// <summary>
		/// Like DeepParseDbIndexes but keyed by index name only, for verification. Null input gives
		/// an empty map and a malformed chunk gives null. A repeated name throws.
		/// </summary>
		private static Dictionary<string, string> ParseDbIndexes(string dbScript)
		{
			var dic = new Dictionary<string, string>();

			if (dbScript != null)
			{
				int iEnd;
				for (int i = 0; i < dbScript.Length; i = iEnd)
				{
					iEnd = dbScript.IndexOf(idxTag, i + 1);
					if (iEnd < 0)
						iEnd = dbScript.Length;

					int iLast = iEnd;
					while (true)
					{
						char c = dbScript[iLast - 1];
						if (char.IsWhiteSpace(c) || c == ';')
							--iLast;
						else
							break;
					}

					string script = dbScript.Substring(i, iLast - i).TrimEnd();
					int iIdxEnd = script.IndexOf(']');
					if (iIdxEnd < 0)
					{
						return null;
					}
					string idxName = script.Substring(tblTag.Length, iIdxEnd - tblTag.Length).Trim();
					dic.Add(idxName, script);
				}
				dic.OrderBy(pair => pair.Key);
			}

			return dic;
		}

		/// <summary>
		/// Compares the expected statements with the sql text in sqlite_master by exact string
		/// match, reporting DifferentTable, UnknownTable, MissingTable and the same three for
		/// indexes. Returns null when nothing is reported. Only the expected side goes through
		/// PrepareScript.
		/// </summary>
		private static string VerifyDbSchema(IDatabase db, string script)
		{
			var sbStatus = new StringBuilder();
			script = Database.PrepareScript(script);

			string strTables, strIndexes;
			SplitDbScript(script, out strTables, out strIndexes);

			var tables = ParseDbScript(strTables);
			using (var ds = db.ExecuteReader("SELECT name, sql FROM sqlite_master WHERE type == 'table'"))
			{
				while (ds.Read())
				{
					string name = ds.GetString(0);
					string desc = ds.GetString(1);
					string oldDesc;

					if (tables.TryGetValue(name, out oldDesc))
					{
						if (oldDesc != desc)
							sbStatus.Append("DifferentTable: " + name + "\n");
						// Matched entries are removed, so the loop after the reader lists only
						// tables the database lacks.
						tables.Remove(name);
					}
					else
					{
						// AttachmentQueue and tables prefixed "rs_" are allowed to exist without
						// being in the script.
						if (name != "AttachmentQueue" && !name.StartsWith("rs_"))
							sbStatus.Append("UnknownTable: " + name + "\n");
					}
				}
			}
			foreach (var t in tables)
				sbStatus.Append("MissingTable: " + t.Key + "\n");


			var indexes = ParseDbIndexes(strIndexes);
			if (indexes == null)
			{
				sbStatus.Append("Can't parse Indexes in NewDbScript");
			}
			else
			{
				// The query excludes indexes that SQLite creates automatically for constraints,
				// since the script has no statements for them.
				using (var ds = db.ExecuteReader("SELECT name, sql FROM sqlite_master WHERE type == 'index' AND name NOT LIKE 'sqlite_autoindex%'"))
				{
					while (ds.Read())
					{
						string name = ds.GetString(0);
						string desc = ds.GetString(1);
						string oldDesc;

						if (indexes.TryGetValue(name, out oldDesc))
						{
							if (oldDesc != desc)
								sbStatus.Append("DifferentIndex: " + name + "\n");
							indexes.Remove(name);
						}
						else
						{
							if (!(name.StartsWith("idx_rs_") || name == "idx_renvaren_sharepointdoc_renvaren_uniqueid"))
								sbStatus.Append("UnknownIndex: " + name + "\n");
						}
					}
				}
			}
			if (indexes != null)
			{
				foreach (var t in indexes)
					sbStatus.Append("MissingIndex: " + t.Key + "\n");
			}

			if (sbStatus.Length == 0)
				return null;
			return sbStatus.ToString();
		}

		/// <summary>
		/// Returns null when the schema matches, otherwise the mismatch list, or the text of an
		/// exception from either parsing or verification.
		/// </summary>
		public static string VerifyDatabaseSchema(IDatabase db)
		{
			Configuration configuration = Configuration.Instance;
			string error = null;
			try
			{
				string newDbScript = configuration.ParseDatabaseScript(out error);
				error = SyncDbSchema.VerifyDbSchema(db, newDbScript);
			}
			catch (Exception ex)
			{
				error = ex.ExceptionToString();
			}
			return error;
		}

		/// <summary>
		/// Cuts the logged script at the first "CREATE INDEX", keeping the tag and adding "...".
		/// Example: "DROP TABLE IF EXISTS [a];\nCREATE INDEX [i] ON [a] ..." is logged as "DROP
		/// TABLE IF EXISTS [a];\nCREATE INDEX...".
		/// </summary>
		private static string DifScriptWarning(string difScript)
		{
			var iPos = difScript.IndexOf(idxTag);
			if (iPos >= 0)
				difScript = difScript.Substring(0, iPos + idxTag.Length) + "...";
			return "\nSyncDbSchema DifScript:\n" + difScript + "\n\n";
		}

		/// <summary>
		/// The schema change, sync log cleanup, row deletion and verification all run inside one
		/// transaction, and Commit is reached only if none of them throws. Blob deletion runs after
		/// the commit. status collects timings and the names of wiped tables.
		/// </summary>
		public static void ApplyDatabaseScript(IDatabase db, string newScript, string difScript, List<string> wipedTables, List<string> toWipeTables, 
			out string status, Action<string, string> logger)
		{
			StringBuilder sbStatus = new StringBuilder();
			int t0 = Environment.TickCount;
			int timeDif;
			using (var transaction = db.BeginTransaction())
			{
				if (difScript != null)
				{
					t0 = Environment.TickCount;
					try
					{
						db.ExecuteNonQuery(difScript);
					}
					catch (Exception exSA)
					{
						// The shortened script is logged first, then a new exception carries only
						// the original message.
						logger(DifScriptWarning(difScript), null);
						throw new Exception("Execute DifScript failed: " + exSA.Message);
					}
					sbStatus.Append(" SchemaChange=").Append(Environment.TickCount - t0).Append("ms");
				}

				if (wipedTables != null && wipedTables.Count > 0)
				{
					t0 = Environment.TickCount;
					sbStatus.Append(" (WipeTables:");
					foreach (var wipedTable in wipedTables)
					{
						sbStatus.Append(" ").Append(wipedTable);
						// Doubling single quotes keeps the table name valid inside the SQL string
						// literals below.
						string wipedName = wipedTable.Replace("'", "''");
						db.ExecuteSingleNonQuery("DELETE FROM rs_sync2 WHERE TableName='" + wipedName + "'");
						// Also clears sync rows for the table's "rs_<name>entityimage" companion
						// entry.
						db.ExecuteSingleNonQuery("DELETE FROM rs_sync2 WHERE TableName='rs_" + wipedName + "entityimage'");

						db.ExecuteSingleNonQuery("DELETE FROM rs_changelog WHERE entityname='" + wipedName + "'");
						db.ExecuteSingleNonQuery("DELETE FROM rs_changelognn WHERE entityname='" + wipedName + "'");
					}
					sbStatus.Append(")");

					Integration.Synchronization.OnDataDeleted(db, wipedTables);

					timeDif = Environment.TickCount - t0;
					if (timeDif > 100)
						sbStatus.Append(" Logs=").Append(timeDif);
				}

				// toWipeTables: only delete the rows - don't change db structure, don't touch the sync log tables
				if (toWipeTables != null)
				{
					foreach (var toWipeTable in toWipeTables)
					{
						// Doubling ']' keeps the name valid inside the bracket-quoted identifier.
						db.ExecuteSingleNonQuery("DELETE FROM [" + toWipeTable.Replace("]", "]]") + "]");
					}
				}

				// Verification runs only after a schema change. A mismatch throws before Commit.
				if (difScript != null)
				{
					t0 = Environment.TickCount;
					var sVerify = VerifyDbSchema(db, newScript);
					sbStatus.Append(" Verify=").Append(Environment.TickCount - t0);

					if (!string.IsNullOrEmpty(sVerify))
					{
						logger(DifScriptWarning(difScript), null);
						throw new Exception("Verification error:\n" + sVerify);
					}
				}

				transaction.Commit();
			}

			// Runs after the commit, so a blob failure does not undo the committed schema; it only
			// adds DelBlobsError to status and a log line.
			if (wipedTables != null && wipedTables.Count > 0)
			{
				try
				{
					bool hasBinaryContentWipedTable = false;
					t0 = Environment.TickCount;
					foreach (var wipedTable in wipedTables)
					{
						MetaEntity mEntity;
						if (Metadata.Entities.TryGetValue(wipedTable, out mEntity) && Metadata.EntityHasBinaryContent(mEntity))
						{
							hasBinaryContentWipedTable = true;
							BlobStore.DeleteAll(Configuration.Instance, wipedTable); 
						}
					}
					if (hasBinaryContentWipedTable)
						sbStatus.Append(" DelBlobs=").Append(Environment.TickCount - t0);
				}
				catch (Exception ex)
				{
					sbStatus.Append(" DelBlobsError=").Append(ex.Message).Append("\"");
					logger("BlobStore sync failed: " + ex.ExceptionToString() + "\n", null);
				}
			}

			status = sbStatus.ToString();
		}

		/// <summary>
		/// Runs the script against a new in-memory database created from db.CreateNew, so nothing
		/// is persisted and script errors surface as exceptions. The testDbPath argument is
		/// replaced before use. Errors from Close are ignored so they cannot replace an exception
		/// from the script.
		/// </summary>
		public static void ValidateDbSchema(IDatabase db, string testDbPath, string sqlScript)
		{
			testDbPath = ":memory:";

			db = db.CreateNew();
			db.ConnectionString = "Data source=" + testDbPath + "; SYNCHRONOUS=0";
			try
			{
				using (var transaction = db.BeginTransaction())
				{
					db.ExecuteScript(sqlScript);

					transaction.Commit();
				}
			}
			finally
			{
				try
				{
					db.Close();
				}
				catch
				{
				}
			}
		}
	}
}
