/*
 * Tracks per-table synchronization progress in the rs_sync2 table. Anchor loads each row's start
 * date and row version into a cache, and BeginTableSync hands one table's cached range to a new
 * TableSyncAnchor, which opens a transaction at once and holds it for that table's sync. Commit
 * writes the table's sync record inside that transaction and then commits it. Dispose without
 * Commit disposes the transaction uncommitted, and CheckPoint commits partial progress and opens a
 * fresh transaction. A static flag set by each Anchor constructor lets checkpoints also save an
 * intermediate row version, until one such write fails.
 */
using Renvaren;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Renvaren.Data;

namespace MobileCrm.Data.Synchronization
{
    /// <summary>
    /// One table's anchor: the LastSyncDate at which its last sync started and the maxrowversion
    /// recorded for it.
    /// </summary>
    public class DateRange
    {
        public DateTime? Start { get; set; }
        public string MaxRowVersion { get; set; }
    }

    public class TableSyncAnchor : IDisposable
    {
        /// <summary>
        /// Starts the table's transaction immediately, so the anchor must be disposed to release
        /// it. A null lastSync marks a first sync with no previous date or row version. StartSync
        /// is taken here, not at Commit, so the saved LastSyncDate is the moment work on the table
        /// began.
        /// </summary>
        public TableSyncAnchor(IDatabase db, string tableName, DateRange lastSync, bool isUploadOnly, bool hasFlagsColumn)
        {
            this.IsUploadSync = isUploadOnly;
            this.StartSync = DateTime.UtcNow;
            this.IsFirstSync = lastSync == null;
            this.LastRowVersion = (lastSync != null) ? lastSync.MaxRowVersion : null;
            this.TableName = tableName;
            this.LastSyncDate = (lastSync == null) ? null : lastSync.Start;
            m_transaction = db.BeginTransaction();
            m_hasFlagsColumn = hasFlagsColumn;
        }

        #region Properties
        public string TableName { get; private set; }
        public DateTime? LastSyncDate { get; private set; }
        public bool IsFirstSync { get; private set; }
        public bool NeedsSecondPass { get; set; }
        public bool AllowStatusChange { get; set; }
        /// <summary>
        /// Set by the caller during the sync; Commit stores it as the table's maxrowversion, and a
        /// null value is stored as null.
        /// </summary>
        public string MaxRowVersion { get; set; }
        public string LastRowVersion { get; private set; }
        private bool IsUploadSync { get; set; }
        public int PassIndex { get; set; }
        public bool TableIncomplete { get; set; }
        #endregion
        public void Commit()
        {
            CloseTransaction(true);
        }

        /// <summary>
        /// Commits the work done so far and continues in a new transaction on the same database,
        /// returning at once after Commit or Dispose. For a download sync given a maxRowVersion
        /// while checkpoint writes are enabled, the row version is saved first with a null start,
        /// so an existing row keeps its LastSyncDate. A failed write is swallowed but turns
        /// checkpoint writes off for every anchor until the next Anchor is constructed.
        /// </summary>
        public void CheckPoint(Action callback = null, string maxRowVersion = null)
        {
            if (m_transaction == null) return;
            var db = m_transaction.Database;
            var t = m_transaction;
            // Cleared before committing, so if t.Commit throws, no new transaction is opened and
            // later CheckPoint, Commit and Dispose calls return at once.
            m_transaction = null;
            if (maxRowVersion != null && !IsUploadSync && WriteSyncRecordDuringCheckPoint)
            {
                try {
                    WriteSyncRecord(db, TableName, null, maxRowVersion, false); 
                } catch (Exception) {
                    WriteSyncRecordDuringCheckPoint = false; 
                }
            }
            using (t)
                t.Commit();
            // The callback runs after the commit and before the new transaction begins, while no
            // transaction is held.
            if (callback != null)
                callback();
            m_transaction = db.BeginTransaction();
        }

        public void Dispose()
        {
            CloseTransaction(false);
        }

        /// <summary>
        /// Inserts or updates the single rs_sync2 row for the table name. LastSyncDateFinish is set
        /// to now plus one second. On update a null startSync keeps the stored LastSyncDate, and on
        /// insert it stores null. setIncomplete only sets flags to '1' and never clears it;
        /// ClearTableIncompleteFlag does that.
        /// </summary>
        internal static void WriteSyncRecord(IDatabase db, string tableName, DateTime? startSync, string maxRowVersion, bool setIncomplete)
        {
            var finish = DateTime.UtcNow.AddSeconds(1);
            bool exists = db.ExecuteSingleScalar("SELECT 1 FROM rs_sync2 WHERE TableName=?", tableName) != null;
            if (exists)
            {
                var w = DataWriter.CreateUpdateRecord(db, "rs_sync2", rs_sync2Columns, rs_sync2IdxColumns, tableName);
                // Indexes 0 to 3 follow the order of rs_sync2Columns.
                w.SetValue(0, tableName);
                if (startSync.HasValue)
                    w.SetValue(1, startSync);
                w.SetValue(2, finish);
                w.SetValue(3, maxRowVersion);
                w.Update();
            }
            else
            {
                const string cmdText = "INSERT INTO rs_sync2 (TableName, LastSyncDate, LastSyncDateFinish, maxrowversion) VALUES (?,?,?,?)";
                db.ExecuteSingleNonQuery(cmdText, tableName, startSync, finish, maxRowVersion);
            }
            if (setIncomplete)
            {
                db.ExecuteSingleNonQuery("UPDATE rs_sync2 SET flags='1' WHERE TableName=?", tableName);
            }
        }

        /// <summary>
        /// Shared by Commit and Dispose; clearing m_transaction first makes a second call, such as
        /// Dispose after Commit, do nothing. With commit false the transaction is only disposed. On
        /// any failure the transaction is disposed and a new Exception wraps the original; if
        /// disposing also throws, its message replaces the 'Failed to save sync info' text.
        /// </summary>
        private void CloseTransaction(bool commit)
        {
            if (m_transaction == null)
                return;
            Exception ex = null;
            var t = m_transaction;
            m_transaction = null;
            try
            {
                if (commit && !IsUploadSync)	// upload sync does not create a sync record
                {
                    // Written in the same transaction as the synced data, so the anchor advances
                    // only when the data commits as well.
                    WriteSyncRecord(t.Database, TableName, this.StartSync, MaxRowVersion, (TableIncomplete && m_hasFlagsColumn));
                }
                t.Commit();
            }
            catch (Exception e)
            {
                ex = e;
            }
            finally
            {
                if (ex != null)
                {
                    string error = TableName + ": Failed to save sync info";
                    try
                    { t.Dispose(); }
                    catch (Exception e)
                    { error = e.Message; }
                    throw new Exception(error, ex);
                }
                else
                {
                    t.Dispose();
                }
            }
        }

        private static readonly List<string> rs_sync2Columns = new List<string> { "TableName", "LastSyncDate", "LastSyncDateFinish", "maxrowversion" };
        private static readonly List<string> rs_sync2IdxColumns = new List<string> { "TableName" };
        private ITransaction m_transaction = null;
        public DateTime StartSync;

        private bool m_hasFlagsColumn = false;
        internal static bool WriteSyncRecordDuringCheckPoint = false;
    }

    public class Anchor
    {
        /// <summary>
        /// Reads every rs_sync2 row into m_range, using column 0 as the key, column 1 as the start
        /// date and column 3 as the row version; the finish date is not kept. Two rows with the
        /// same table name would make Dictionary.Add throw.
        /// </summary>
        public Anchor(IDatabase db, bool isUploadOnly = false)
        {
            m_isUploadOnly = isUploadOnly;
            m_range = new Dictionary<string, DateRange>();
            using (var reader = db.ExecuteReader("SELECT * FROM rs_sync2"))
            {
                // The four known columns are TableName, LastSyncDate, LastSyncDateFinish and
                // maxrowversion, so any fifth column is taken to mean the flags column exists.
                m_hasFlagsColumn = reader.FieldCount > 4;
                while (reader.Read())
                {
                    var tableName = reader.GetString(0);
                    var range = new DateRange();
                    range.Start = reader.GetSafeDateTime(1);
                    range.MaxRowVersion = reader.GetSafeString(3);
                    m_range.Add(tableName, range);
                }
            }
            // Turns back on the checkpoint row-version writes that a failed CheckPoint may have
            // switched off.
            TableSyncAnchor.WriteSyncRecordDuringCheckPoint = true;
        }

        /// <summary>
        /// Returns null rather than an empty list when no constructed Anchor has seen a flags
        /// column, when no table has flags '1', or when the query throws.
        /// </summary>
        public static List<string> GetIncompleteEntities(IDatabase db)
        {
            if (!m_hasFlagsColumn)
            {
                return null;
            }
            try
            {
                var result = new List<string>();
                using (var reader = db.ExecuteReader("SELECT TableName FROM rs_sync2 WHERE flags = '1'"))
                {
                    while (reader.Read())
                        result.Add(reader.GetString(0));
                }
                return result.Count > 0 ? result : null;
            }
            catch(Exception)
            {
                return null;
            }
        }

        public static DateTime? LastSyncStart(IDatabase db)
        {
            using (var reader = db.ExecuteReader("SELECT MAX(LastSyncDate) FROM rs_sync2"))
            {
                if (reader.Read() && !reader.IsDBNull(0))
                    return reader.GetDateTime(0);
            }
            return null;
        }

        public static DateTime? GetTableLastSync(IDatabase db, string tableName)
		{
			// A missing row gives null, which the cast turns into a null DateTime?; this overload
			// reads the database, while the instance overload reads only the cache.
			return (DateTime?)db.ExecuteSingleScalar("SELECT LastSyncDate FROM rs_sync2 WHERE TableName=?", tableName);
		}

		public static bool WasTableSynced(IDatabase db, string tableName)
		{
			return db.ExecuteSingleScalar("SELECT 1 FROM rs_sync2 WHERE TableName=?", tableName) != null;
		}

        public void GetTableLastSync(string tableName, out string lastRowVersion, out DateTime? lastSyncDate)
        {
            DateRange range;
            m_range.TryGetValue(tableName, out range);
            lastSyncDate = (range == null) ? null : range.Start;
            lastRowVersion = (range != null) ? range.MaxRowVersion : null;
        }

        /// <summary>
        /// Removes only the cached range and leaves the rs_sync2 row in place, so a later
        /// BeginTableSync on this Anchor treats the table as a first sync.
        /// </summary>
        public void ClearTableLastSync(string tableName, IDatabase db = null)
        {
            m_range.Remove(tableName);
        }

		public void MarkTableSynced(IDatabase db, string tableName, DateTime lastSyncDate, string lastRowVersion)
		{
            // A null row version falls back to the cached one, so marking a table synced does not
            // erase its stored version. The cache is not updated with the new date.
            if (lastRowVersion == null)
            {
                DateRange range;
                lastRowVersion = m_range.TryGetValue(tableName, out range) ? range.MaxRowVersion : null;
            }
			TableSyncAnchor.WriteSyncRecord(db, tableName, lastSyncDate, lastRowVersion, false);
		}

        public TableSyncAnchor BeginTableSync(IDatabase db, string tableName)
        {
            DateRange val;
            m_range.TryGetValue(tableName, out val);
            return new TableSyncAnchor(db, tableName, val, m_isUploadOnly, m_hasFlagsColumn);
        }

        public void RemoveSyncMark(IDatabase db, string tableName)
        {
            db.ExecuteSingleNonQuery("DELETE FROM rs_sync2 WHERE TableName=?", tableName);
            m_range.Remove(tableName);
        }

        /// <summary>
        /// Counts the cached tables: rows present at construction minus tables removed through this
        /// instance.
        /// </summary>
        public bool WasEverSynced()
        {
            return m_range.Count > 0;
        }

        public const string DeleteTable = "rs_delete_tracking";
        public const string VirtualSharingTable = "PrincipalObjectAccess";

        /// <summary>
        /// Copies the anchor in the first row of the older rs_sync table into one rs_sync2 row for
        /// each enabled entity, plus DeleteTable, all with the same start and finish and no row
        /// version, inside one transaction. If rs_sync has no row, nothing is inserted.
        /// </summary>
        public static void UpgradeToPerTableSyncAnchor(IDatabase db)
        {
            using (var t = db.BeginTransaction())
            {
                // get old anchor:
                var syncStart = DateTime.MinValue;
                var syncFinish = DateTime.MinValue;
                using (var reader = db.ExecuteReader("SELECT * FROM rs_sync"))
                {
                    if (reader.Read())
                    {
                        syncStart = reader.GetDateTime(reader.GetOrdinal("LastSyncDate"));
                        syncFinish = reader.GetDateTime(reader.GetOrdinal("LastSyncDateFinish"));
                        // Marked UTC to match the DateTime.UtcNow values written elsewhere in this
                        // code.
                        syncStart = DateTime.SpecifyKind(syncStart, DateTimeKind.Utc);
                        syncFinish = DateTime.SpecifyKind(syncFinish, DateTimeKind.Utc);
                    }
                }
                // assume that all enabled entities have the same sync date:
                if (syncStart != DateTime.MinValue)
                {
                    using (var w = db.OpenTable("rs_sync2"))
                    {
                        var entityNames = Metadata.Entities.Keys.Where(Metadata.IsEntityEnabled).ToList();
                        entityNames.Add(DeleteTable);
                        foreach (var en in entityNames)
                        {
                            var record = w.CreateInsertRecord();
                            record.SetValue(0, en);
                            record.SetValue(1, syncStart);
                            record.SetValue(2, syncFinish);
                            record.Update();
                        }
                    }
                }
                t.Commit();
            }
        }

        public static void ClearTableIncompleteFlag(IDatabase db, string tableName)
        {
            // Any exception is swallowed, so the caller is not told when the update fails.
            try
            {
                db.ExecuteSingleNonQuery("UPDATE rs_sync2 SET flags = '0' WHERE TableName =?", tableName);
            }
            catch { }
        }

        #region Private
        private Dictionary<string, DateRange> m_range;
        private bool m_isUploadOnly;
        /// <summary>
        /// Static, so every instance and GetIncompleteEntities share the value from the most
        /// recently constructed Anchor; it is false until one is built.
        /// </summary>
        private static bool m_hasFlagsColumn;
        #endregion
    }
}
