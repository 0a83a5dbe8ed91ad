/*
 * Keeps a shared store that maps generated GUIDs to external ids, each with an optional table name
 * and alternative id, in a database file under the storage path. Callers take the single instance
 * with GetInstance, look up or create pairs, call Commit, then ReleaseInstance. The last release
 * disposes it, which commits and closes the database. Writes open one transaction lazily and keep
 * it open across calls until Commit. The database is opened on first use through the
 * CreateDatabaseInstance factory. OracleOrganization derives an organization name from a hosted
 * sales URL by cutting off the scheme and the base domain.
 */
using System;
using System.Text;
using System.IO;

using System.Data;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Oracle
{
    public class IdMapper
    {
        /// <summary>
        /// Must be assigned before the first database access, because Database invokes it without a
        /// check.
        /// </summary>
        public static Func<IDatabase> CreateDatabaseInstance { get; set; }

        /// <summary>
        /// A single static lock guards the instance, the reference count, the open transaction and
        /// the lazy open.
        /// </summary>
        private static object m_lock = new object();

        private static IdMapper m_instance;
        private static int m_refCount;

        /// <summary>
        /// Opened by the first write and shared by every later write until Commit ends it.
        /// </summary>
        private ITransaction m_transaction;
        private IDatabase m_db;

        /// <summary>
        /// Disposing first commits pending writes and closes the file, so it can be removed with
        /// its -wal and -shm companions.
        /// </summary>
        public static void Delete()
        {
            lock (m_lock)
            {
                if (m_instance != null)
                    m_instance.Dispose();

                var path = MakeDatabasePath();
                File.Delete(path);
                File.Delete(path + "-wal");
                File.Delete(path + "-shm");
            }
        }

        /// <summary>
        /// Only a null reference is filled, so calling again with the same already-set variable
        /// neither adds a count nor changes it.
        /// </summary>
        public static void GetInstance(ref IdMapper idMapper)
        {
            lock (m_lock)
            {
                if (idMapper == null)
                {
                    if (m_instance == null)
                        m_instance = new IdMapper();
                    m_refCount++;
                    idMapper = m_instance;
                }
            }
        }

        /// <summary>
        /// Each GetInstance needs one matching call. When the count drops to zero the instance is
        /// disposed and cleared, and the next GetInstance builds a new one.
        /// </summary>
        public void ReleaseInstance()
        {
            lock (m_lock)
            {
                if (--m_refCount <= 0)
                {
                    m_instance.Dispose();
					m_instance = null;
                }
            }
        }


        /// <summary>
        /// With create true a new GUID is inserted when the external id is unknown. With false,
        /// Guid.Empty is passed, so a miss inserts nothing and returns Guid.Empty.
        /// </summary>
        public Guid FindRenvarenId(bool create, string externalId, string externalTable = null, string altId = null)
        {
            return this.FindRenvarenId(create ? Guid.NewGuid() : Guid.Empty, externalId, externalTable, altId);
        }

        /// <summary>
        /// Looks up by externalId; if found, fills in a newer non-empty altId or externalTable and
        /// returns the stored id, otherwise inserts renvarenId unless it is Guid.Empty and returns it.
        /// </summary>
        public Guid FindRenvarenId(Guid renvarenId, string externalId, string externalTable = null, string altId = null)
        {
            var db = this.Database;
            lock (m_lock)
            {
                Guid foundRenvarenId = Guid.Empty;
                string foundAltId = null;
                string foundExternalTable = null;

                // The schema does not make externalid unique, and only one row is read here.
                using (var reader = db.ExecuteReader("SELECT rescoid, altid, externaltable FROM idmap WHERE externalid=?", externalId))
                {
                    if (reader.Read())
                    {
                        foundRenvarenId = reader.GetGuid(0);
                        foundAltId = reader.GetSafeString(1);
                        foundExternalTable = reader.GetSafeString(2);
                    }
                }
                

                if (foundRenvarenId != Guid.Empty)
                {
                    // An empty or null argument never clears a stored value; only a different
                    // non-empty one overwrites it. The nested lock is re-entered by the same
                    // thread, which C# lock allows.
                    if (!string.IsNullOrEmpty(altId) && altId != foundAltId)
                    {
                        lock (m_lock)
                        {
                            if (m_transaction == null)
                                m_transaction = db.BeginTransaction();

                            db.ExecuteSingleNonQuery("UPDATE idmap SET altid=? WHERE rescoid=?", altId, foundRenvarenId);
                        }

                    }

                    if (!string.IsNullOrEmpty(externalTable) && externalTable != foundExternalTable)
                    {
                        lock (m_lock)
                        {
                            if (m_transaction == null)
                                m_transaction = db.BeginTransaction();

                            db.ExecuteSingleNonQuery("UPDATE idmap SET externaltable=? WHERE rescoid=?", externalTable, foundRenvarenId);
                        }
                    }
                    return foundRenvarenId;
                }
                else if (renvarenId != Guid.Empty)
                {
                    this.CreateMapPair(renvarenId, externalId, externalTable, altId);
                }
                return renvarenId;
            }
        }

        /// <summary>
        /// Inserting a renvarenId that already exists breaks the primary key constraint.
        /// </summary>
        public void CreateMapPair(Guid renvarenId, string externalId, string externalTable = null, string altId = null)
        {
            var db = this.Database;
            lock (m_lock)
            {
                // The insert stays uncommitted until Commit or Dispose.
                if (m_transaction == null)
                    m_transaction = db.BeginTransaction();

                db.ExecuteSingleNonQuery("INSERT INTO idmap(rescoid, externalid, externaltable, altid) VALUES (?, ?, ?, ?)", renvarenId, externalId, externalTable, altId);
            }
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public string FindExternalId(Guid renvarenId)
        {
            using (var reader = this.Database.ExecuteReader("SELECT externalid FROM idmap WHERE rescoid=?", renvarenId))
            {
                if (reader.Read())
                    return reader.GetSafeString(0);
            }
            return null;
        }

        public string FindExternalId(Guid renvarenId, out string externalTable, out string altId)
        {
            // All three stay null when no row matches.
            string externalId = null;
            externalTable = null;
            altId = null;
            using (var reader = this.Database.ExecuteReader("SELECT externalid, externaltable,altid FROM idmap WHERE rescoid=?", renvarenId))
            {
                if (reader.Read())
                {
                    externalId = reader.GetString(0);
                    externalTable = reader.GetSafeString(1);
                    altId = reader.GetSafeString(2);
                }
            }
            return externalId;
        }

        public void Commit()
        {
            // The unlocked test skips locking when nothing is pending. The second test under the
            // lock covers another thread having committed in between.
            if (m_transaction != null)
            {
                lock (m_lock)
                {
                    if (m_transaction != null)
                    {
                        m_transaction.Commit();
                        m_transaction.Dispose();
                        m_transaction = null;
                    }
                }
            }
        }

        /// <summary>
        /// Committing before closing keeps pending writes from being dropped with the connection.
        /// </summary>
        void Dispose()
        {
            this.Commit();
            if (m_db != null)
            {
                m_db.Dispose();
                m_db = null;
            }
        }


        /// <summary>
        /// Opened lazily under the lock; on first run the file is created with the table and an
        /// index on externalid used by FindRenvarenId.
        /// </summary>
        private IDatabase Database
        {
            get
            {
                // Double-checked so later calls return without taking the lock.
                if (m_db == null)
                {
                    lock (m_lock)
                    {
                        if (m_db == null)
                        {
                            m_db = CreateDatabaseInstance();

                            var dbPath = MakeDatabasePath();
                            m_db.ConnectionString = Renvaren.Data.Database.MakeConnectionString(dbPath, null);

                            // The table and the externalid index are created only when the file is
                            // missing; an existing file is used as it is.
                            if (!File.Exists(dbPath))
                            {
                                m_db.CreateDatabase(dbPath);

                                m_db.ExecuteNonQuery(@"CREATE TABLE [idmap]
(
	[rescoid] UNIQUEIDENTIFIER   NOT NULL CONSTRAINT PK_idmap PRIMARY KEY,
	[externalid] NVARCHAR(160)   NOT NULL,
	[externaltable] NVARCHAR(160)   NULL,
	[altid] NVARCHAR(160)   NULL
)");
                                m_db.ExecuteNonQuery(@"CREATE INDEX [FK_externalid] ON [idmap](externalid)");
                            }
                        }
                    }
                }
                return m_db;
            }
        }

        private static string MakeDatabasePath()
        {
            // Creates the storage folder if missing, so the database file can be created there.
            if (!Directory.Exists(Configuration.Instance.GetStoragePath("")))
                Directory.CreateDirectory(Configuration.Instance.GetStoragePath(""));

            string dbName = "idmap.db";
            return Configuration.Instance.GetStoragePath(dbName);
        }

    }

    public sealed class OracleOrganization : ExternalOrganization
    {
        static string[] BaseUrls = new string[]
        {
            ".oraclecloud.com", ".oracledemos.com", ".oracleoutsourcing.com"
        };

        /// <summary>
        /// The same URL is passed to the base constructor for both of its first two parameters.
        /// </summary>
        public OracleOrganization(string scOrganizationUrl, Func<string, byte[], byte[], byte[]> hashMethod)
            : base(scOrganizationUrl, scOrganizationUrl, hashMethod)
        {

        }

        protected override string GetXrmOrganizationName(string externalOrganizationName)
        {
            var protocolEnd = externalOrganizationName.IndexOf("://");
            var urlEnd = GetBaseUrlStart(externalOrganizationName);
            if (urlEnd < 0)
                throw new Exception("Invalid salescloud url.");
            protocolEnd = protocolEnd < 0 ? 0 : (protocolEnd + 3);

            return base.GetXrmOrganizationName(externalOrganizationName.Substring(protocolEnd, urlEnd - protocolEnd));
        }

        public static int GetBaseUrlStart(string url)
        {
            // Bases are tried in array order and matched anywhere in the URL, ignoring case. The
            // first hit's position is returned, or -1 when none occurs.
            foreach (var item in BaseUrls)
            {
                var urlPos = url.IndexOf(item, StringComparison.OrdinalIgnoreCase);
                if (urlPos >= 0)
                    return urlPos;
            }
            return -1;
        }

        protected override string GetDefaultXrmUserName(string userName, bool bForAdmin)
        {
            // Both arguments are ignored; the name is the organization name plus a fixed suffix.
            return this.OrganizationName + ("@hosted-org.example");
        }

        protected override string GetXrmPassword()
        {
            // Delegates to the base overload with a fixed key name.
            return GetXrmPassword("SalesCloudPassword");
        }
    }
}
