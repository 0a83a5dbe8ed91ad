/*
 * Reads the change-log rows of one entity, each joined with its entity row. The reader opens
 * lazily on the first Read, which hands back the live reader as the current record. The getters
 * take that record and read change-log columns at fixed offsets from the key column, relying on
 * the column order that CreateReader sets. Dispose closes the reader.
 */
using System;
using System.Data;
using Renvaren.Data;

namespace MobileCrm.Data.Synchronization
{
    public class SqlTableProvider : Disposable
    {
        public const string PrimaryKeyAlias = "RS_PRIMARYKEY";
        public const string ChangeTypeAlias = "RS_CHANGE_TYPE";
        public const string StatusInfoAlias = "RS_STATUS_INFO";
        public const string OriginalDateAlias = "RS_MOD_DATE";
        public const string RowIdAlias = "RS_ROWID";

        /// <summary>
        /// Sentinel -2 means the createdon ordinal has not been looked up yet; WasCreatedBefore
        /// resolves it on first use.
        /// </summary>
        int m_createdIndex;
        int m_keyIndex;
        IDataReader m_reader;
        IDatabase m_db;
        MetaEntity m_meta;
         
        public SqlTableProvider(IDatabase db, MetaEntity meta, bool canRead = true)
        {
            m_meta = meta;
            m_db = db;
            CanRead = canRead;
        }
        
        public string CustomCondition { get; set; }

        IDataReader Reader
        {
            get
            {
                if (m_reader == null)
                {
                    m_reader = CreateReader(m_db, m_meta, CustomCondition);
                    m_createdIndex = -2;
                    // CreateReader appends seven columns after the entity's own, and RS_PRIMARYKEY
                    // is sixth from the end. With 10 entity columns, FieldCount is 17 and the key
                    // sits at 11, with EXKIND at 10, BITMAP 12, CHANGE_TYPE 13, MOD_DATE 14,
                    // STATUS_INFO 15 and ROWID 16. Reordering the SELECT breaks every offset
                    // getter.
                    m_keyIndex = m_reader.FieldCount - 6;
                }
                return m_reader;
            }
        }

        public static IDataReader CreateReader(IDatabase db, MetaEntity meta, string condition, params object[] parameters)
        {
            var entityName = meta.Name;
            var primaryColName = meta.PrimaryKeyName;

            // The join starts from rs_changelog, so a log row whose entity row is gone still
            // appears, with null entity columns. condition is pasted right after the entity-name
            // test, so it must be empty or start with a conjunction such as AND.
            string sql = "SELECT [" + entityName + "].*, rs_changelog.exkind AS RS_EXKIND, rs_changelog.id AS RS_PRIMARYKEY, rs_changelog.bitmap AS RS_BITMAP"
                + ", rs_changelog.type AS RS_CHANGE_TYPE, rs_changelog.OrigModified AS RS_MOD_DATE "
                + ", rs_changelog.OrigData AS RS_STATUS_INFO "
                + ", rs_changelog.rowid AS RS_ROWID"
                + " FROM rs_changelog"
                + " LEFT JOIN [" + entityName + "] ON (rs_changelog.id = [" + entityName + "].[" + primaryColName + "])"

                + " WHERE rs_changelog.entityname='" + entityName + "' " + condition

                + " ORDER BY RS_PRIMARYKEY";

            return db.ExecuteReader(sql, CommandBehavior.Default, parameters);
        }

        public IDatabase Database
        {
            get { return m_db; }
        }

        public IDataRecord Read()
        {
            if (CanRead)
            {
                // Returns the reader itself, so the record is only valid until the next Read. Once
                // the reader is exhausted, CanRead stays false and later calls return null without
                // touching the reader.
                if (Reader.Read())
                {
                    return Reader;
                }
                else
                    CanRead = false;
            }
            return null;
        }

        bool CanRead { get; set; }

        public bool IsOrphanedLogRecord()
        {
            // Before the first Read no reader exists, so nothing counts as orphaned. Otherwise a
            // null entity primary key means the join found no entity row.
            if (m_reader == null)
                return false;
            int idx = m_reader.GetOrdinal(m_meta.PrimaryKeyName);
            return m_reader.IsDBNull(idx);
        }

        public Guid GetKey(IDataRecord local)
        {
            return local.GetGuid(m_keyIndex);
        }

        /// <summary>
        /// A record writing the entity row with this key; when insertIfMissing and the row is not
        /// stored yet, it inserts the row.
        /// </summary>
        public IWritableDataRecord GetWriteRecord(Guid key, bool insertIfMissing)
        {
            var writer = m_db.OpenTableOnPrimaryKey(m_meta.Name);
            return insertIfMissing ? writer.CreateWriteRecord(key) : writer.CreateUpdateRecord(key);
        }

        public int? GetExkind(IDataRecord local)
        {            
            var val = local.GetValue(m_keyIndex - 1);
            return val == DBNull.Value ? null : (int?)val;
        }        

        public DateTime? GetOrigModified(IDataRecord local)
        {
            // The stored time is only tagged as UTC, not converted.
            int ndx = m_keyIndex + 3;
            if (local.IsDBNull(ndx))
                return null;

            return local.GetDateTime(ndx).SpecifyKind(DateTimeKind.Utc);
        }

        public bool WasCreatedBefore(IDataRecord local, DateTime date)
        {
            // Uses m_reader directly, so a Read must come first; a null createdon makes the answer
            // false.
            if(m_createdIndex == -2)
            {
                m_createdIndex = m_reader.GetOrdinal("createdon");
            }
            return !local.IsDBNull(m_createdIndex) && local.GetDateTime(m_createdIndex).SpecifyKind(DateTimeKind.Utc) < date;
        }

        public byte[] GetChangesBitmap(IDataRecord local)
        {
            var val = local.GetValue(m_keyIndex + 1);
            return val == DBNull.Value ? null : (byte[])val;
        }

        public int GetChangeType(IDataRecord local)
        {
            var val = local.GetInt32(m_keyIndex + 2);            
            return val;
        }

        public bool WasDeleted(IDataRecord local)
        {            
            var val = local.GetInt32(m_keyIndex + 2);
            return val == 2;
        }

        public long GetRowId(IDataRecord local)
        {
            return local.GetInt64(m_keyIndex + 5);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_reader != null)
                {
                    m_reader.Dispose();
                    m_reader = null;
                }
                // After disposal, Database returns null.
                m_db = null;
            }
            base.Dispose(disposing);
        }
    }
}
