using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Renvaren.Data;

namespace MobileCrm.Data.WebService.Salesforce
{
  /// <summary>
  /// Class that manages a database of Salesforce ID mappings.
  /// </summary>
  public class IdMapper
  {
    /// <summary>
    /// One shared instance is reference-counted across callers; the database closes when the last
    /// user releases it.
    /// </summary>
    private static IdMapper m_instance;
    private static int m_refCount;

    #region Delete

    /// <summary>
    /// Deletes the ID map database, truncates its contents from disk.
    /// </summary>
    /// <remarks>
    /// This can be useful during performance measurements without environment setup. It can also help you resolve issues with ID mix-up. 
    /// Such problem occurs by using multiple different entities with GUID ID clash because of unspecified ID mapping. 
    /// Call delete from the startup code when you need to clear the ID mapping cache during startup.
    /// </remarks>
    public static void Delete()
    {
      lock (m_lock)
      {
        // Disposing closes the database, but m_instance stays set to the disposed mapper, which
        // reopens the database on its next query.
        if (m_instance != null)
          m_instance.Dispose();

        // all required resources should be freed at this point.
        var path = MakeDatabasePath();
        File.Delete(path);

        // SQLite write-ahead log and shared-memory side files are removed too, so old pages are
        // not replayed into a new database.
        File.Delete(path + "-wal");
        File.Delete(path + "-shm");
      }
    }
    #endregion

    #region Get/Release Singleton Instance
    /// <summary>
    /// Gets the instance of this manager and increases the usage count.
    /// </summary>
    public static void GetInstance(ref IdMapper idMapper)
    {
      lock (m_lock)
      {
        // A reference already held is not counted again, so passing the same variable twice needs
        // only one release.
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
    /// This function should be called when the instance is no longer required.
    /// It decreases the usage count and frees the instance if it is not used by anyone.
    /// </summary>
    public void ReleaseInstance()
    {
      lock (m_lock)
      {
        // The count is reset to zero, so surplus releases cannot drive it negative.
        if (--m_refCount <= 0)
        {
          if (m_instance != null)
          {
            m_instance.Dispose();
            m_instance = null;
          }
          m_refCount = 0; //just in case
        }
      }
    }
    #endregion

    /// <summary>
    /// Gets or sets the factory that creates the database instance.
    /// </summary>
    public static Func<IDatabase> CreateDatabaseInstance
    {
      get;
      set;
    }

    #region Variables
    SalesforceIdConverter m_converter = new SalesforceIdConverter();
    HashSet<string> m_tables = new HashSet<string>();
    static object m_lock = new object();

    /// <summary>
    /// Stored as externaltable when no table is given, so unnamed mappings can still be found by
    /// table.
    /// </summary>
    const string NullTarget = "__NullTarget__";

    static bool m_legacyCheckDone;

    ITransaction m_transaction;
    #endregion

    #region Init
    /// <summary>
    /// The table-name cache lets FindRenvarenId skip the query for tables that have no mappings.
    /// </summary>
    private IdMapper()
    {
      // read all exernal tables
      using (var rdr = Database.ExecuteReader("SELECT DISTINCT [externaltable] FROM [idmap]"))
      {
        while (rdr.Read())
          m_tables.Add(rdr.GetSafeString(0));
      }
    }
    #endregion

    public Guid FindRenvarenId(string externalId, string renvarenTable)
    {
      // if externaltable is null - NullTarget is used
      if (renvarenTable == null)
        renvarenTable = NullTarget;

      // The query filters by external id only; the table name is used just to decide whether to
      // query at all.
      if (m_tables.Count > 0)
      {
        lock (m_lock)
        {
          if (m_tables.Contains(renvarenTable))
          {
            using (var rdr = Database.ExecuteReader("SELECT [rescoid], [externaltable] FROM [idmap] WHERE [externalid]=?", new object[] { externalId }))
            {
              if (rdr.Read())
                return rdr.GetGuid(0);
            }
          }
        }
      }

      // try converting ID
      return m_converter.ToGuid(externalId);
    }

    public void CreateMapPair(Guid renvarenId, string externalId, string renvarenTable, bool failIfExists = true)
    {
      if (renvarenTable == null)
        renvarenTable = NullTarget;
      var db = Database;
      lock (m_lock)
      {
        // Inserts collect in one open transaction that stays open until Commit or Dispose.
        if (m_transaction == null)
          m_transaction = db.BeginTransaction();
        // With failIfExists the primary key on rescoid makes a duplicate local id fail; otherwise
        // the old row is replaced.
        var sql = failIfExists ? "INSERT INTO idmap VALUES(?,?,?)" : "INSERT OR REPLACE INTO idmap VALUES(?,?,?)";
        db.ExecuteSingleNonQuery(sql, new object[] { renvarenId, externalId, renvarenTable });
        m_tables.Add(renvarenTable);
      }
    }

    public string FindExternalId(Guid renvarenId)
    {
      // Conversion is tried first; the database is queried only when the converter returns null.
      // The result stays null if neither finds an id.
      var sfId = m_converter.ToSalesforceId(renvarenId);
      if (sfId == null)
      {
        using (var rdr = Database.ExecuteReader("SELECT [externalid] FROM [idmap] WHERE [rescoid]=?", new object[] { renvarenId }))
        {
          if (rdr.Read())
            sfId = rdr.GetSafeString(0);
        }
      }
      return sfId;
    }

    public void Commit()
    {
      // Checked again under the lock so two threads cannot commit the same transaction.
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

    private void Dispose()
    {
      // Pending map inserts are committed before the connection closes, so they are not lost.
      Commit();

      if (m_db != null)
      {
        m_db.Dispose();
        m_db = null;
      }
    }

    #region Database

    public IDatabase Database
    {
      get
      {
        // Double-checked so the database is created and opened only once under concurrent access.
        if (m_db == null)
        {
          lock (m_lock)
          {
            if (m_db == null)
            {
              m_db = CreateDatabaseInstance();
              var filename = MakeDatabasePath();
              m_db.ConnectionString = Renvaren.Data.Database.MakeConnectionString(filename, null);
              // A new file gets the schema; an existing file is checked once per process for the
              // old layout.
              if (!File.Exists(filename))
              {
                m_db.CreateDatabase(filename);
                m_db.ExecuteNonQuery(@"CREATE TABLE [idmap]
(
	[rescoid] UNIQUEIDENTIFIER   NOT NULL CONSTRAINT PK_idmap PRIMARY KEY,
	[externalid] NVARCHAR(160)   NOT NULL,
	[externaltable] NVARCHAR(160)   NULL
)");
                m_db.ExecuteNonQuery("CREATE INDEX [FK_externalid] ON [idmap](externalid)");
                m_legacyCheckDone = true;
              }
              else
              if (!m_legacyCheckDone)
              {
                using (var rdr = m_db.ExecuteReader("PRAGMA table_info(idmap)"))
                {
                  while (rdr.Read())
                  {
                    // A column named "altid" marks the old table layout, which this code refuses
                    // to read.
                    if (rdr.GetString(1) == "altid") //legacy table
                    {
                      throw new Exception("Deprecated IdMapper database detected.\n\nPlease open Setup, use Delete Data and sync again.");
                    }
                  }
                }
                m_legacyCheckDone = true;
              }
            }
          }
        }
        return m_db;
      }
    }

    IDatabase m_db;

    static string MakeDatabasePath()
    {
      // The storage directory may not exist on first run, and the database cannot be created
      // without it.
      if (!Directory.Exists(Configuration.Instance.GetStoragePath("")))
        Directory.CreateDirectory(Configuration.Instance.GetStoragePath(""));
      var fileName = "idmap.db";
      return Configuration.Instance.GetStoragePath(fileName);
    }
    #endregion



    #region SalesforceIdConverter Adapter

    /// <summary>
    /// Gets the salesforce id converter.
    /// </summary>
    /// <value>The salesforce id converter.</value>
    public SalesforceIdConverter SalesforceIdConverter
    {
      get
      {
        return this.m_converter;
      }
    }

    #endregion
  }

}
