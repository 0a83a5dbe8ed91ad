/*
 * Manages the app's single encrypted SQLite store, installed as the shared Database.Instance. The
 * first read of Connection decides, under a lock, whether the existing file is kept, upgraded from
 * an older file name, replaced by a bundled demo copy, or created empty and then given its schema.
 * A stored schema hash is compared with the hash of the customization script, and a mismatch
 * deletes the file so it is rebuilt. Deleting the store also removes blobs, the encryption key and
 * id mapper data. A small storage file records a fatal database error with an optional repair
 * command, and static helpers query the change log for pending changes and sync errors.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using Renvaren.Common;
using Renvaren.Data;
using Renvaren.Data.SQLite;

using MobileCrm.Data;
using MobileCrm.Data.Synchronization;

using MobileCrm.Data.Customization;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm {
public class AppDatabase : SQLiteDatabase {

	/// <summary>
	/// Current file name; the three older names are only looked for by TryUpgradeDatabase, which
	/// renames them to this one.
	/// </summary>
	public const string DatabaseName = @"Database_8_0.sdf";
	public const string DatabaseName7 = @"Database_7_0.sdf";
	public const string DatabaseName6 = @"Database_6_0.sdf";
	public const string DatabaseName5 = @"Database_5_0.sdf";

	/// <summary>
	/// Written by _setFatalError, parsed by GetFatalError and deleted whenever the database file is
	/// deleted.
	/// </summary>
	const string fatalErrorFile = @"Database_8_0.err";

	/// <summary>
	/// Serializes the Connection getter so only one caller runs the open-or-create sequence.
	/// </summary>
	private object m_lock = new object();
	private string m_databasePath;
	/// <summary>
	/// Customization directory the schema hash was last checked against; the starting text differs
	/// from any real directory name, so the first check compares hashes.
	/// </summary>
	private string m_scriptPath = "invalid";

	/// <summary>
	/// Sync bookkeeping: rs_changelog holds one row per locally changed record, where exkind and
	/// extext mark a failed change, rs_changelognn holds many-to-many link changes, and rs_sync2
	/// holds per-table sync dates and row versions.
	/// </summary>
	internal const string CreateManagementTablesScript = @"
CREATE TABLE [rs_changelog]
(
	[id]			UNIQUEIDENTIFIER	NOT NULL CONSTRAINT PK_rs_changelog PRIMARY KEY,
	[entityname]	NVARCHAR(100)		NOT NULL,
	[type]			INT					NOT NULL,
	[OrigModified]	DATETIME			NULL,
	[bitmap]		VARBINARY(100)		NULL,
	[OrigData]		NTEXT				NULL,
	[exkind]		INT					NULL,
	[extext]		NTEXT				NULL
);

CREATE TABLE [rs_changelognn]
(
	[entityname]	NVARCHAR(100)		NOT NULL,
	[fk1]			UNIQUEIDENTIFIER	NOT NULL,
	[fk2]			UNIQUEIDENTIFIER	NOT NULL,
	[type]			INT					NOT NULL
);

CREATE TABLE [rs_sync2]
(
	[TableName]		NVARCHAR(500)		NOT NULL CONSTRAINT PK_rs_sync2 PRIMARY KEY,
	[LastSyncDate]	DATETIME				NULL,
	[LastSyncDateFinish] DATETIME		NOT NULL,
	[maxrowversion]	NVARCHAR(100)			NULL,
	[flags]			INT					NOT NULL DEFAULT(0)
);
";

	/// <summary>
	/// Adds the version 7 change log columns; run only on a version 6 file before it is renamed.
	/// </summary>
	private const string UpdateManagementTablesScript_6_7 = @"
ALTER TABLE rs_changelog ADD COLUMN exkind INT NULL;
ALTER TABLE rs_changelog ADD COLUMN extext NTEXT NULL;
ALTER TABLE rs_changelog ADD COLUMN statusdata NTEXT NULL;
";

	/// <summary>
	/// IF NOT EXISTS lets this run on a file that may already contain the table.
	/// </summary>
	internal const string CreateActivityPartyTableScript = @"
CREATE TABLE IF NOT EXISTS [activityparty]
(
	[activityid] UNIQUEIDENTIFIER	NULL,
	[activitypartyid] UNIQUEIDENTIFIER	NOT NULL CONSTRAINT PK_activityparty PRIMARY KEY ROWGUIDCOL DEFAULT (newid()),
	[participationtypemask] INT	NOT NULL DEFAULT(-1),
	[partyid] UNIQUEIDENTIFIER	NULL,
	[activityidTarget] NVARCHAR(100)	NULL COLLATE NOCASE,
	[partyidTarget] NVARCHAR(100)	NULL COLLATE NOCASE
);
";

	/// <summary>
	/// Must run before anything reads Database.Instance; the id mapper gets plain SQLiteDatabase
	/// instances rather than this class.
	/// </summary>
	public static void Initialize() {
		Database.Instance = new AppDatabase();
		IdMapper.CreateDatabaseInstance = () => new SQLiteDatabase();
	}

	public static void Shutdown() {
		if(Database.Instance != null)
			Database.Instance.Close();
	}

	// For metadata operations on worker thread
	public static IDatabase OpenConnection() {
		// A separate object on the same file, reusing the connection string that initialization
		// already built, so worker-thread work avoids the locked Connection getter.
		return new SQLiteDatabase { ConnectionString = Database.Instance.ConnectionString };
	}

	/// <summary>
	/// Reading Connection is enough to run the whole open-or-create sequence; the value itself is
	/// discarded.
	/// </summary>
	public static void EnsureOpen() {
		var conn = ((AppDatabase)Database.Instance).Connection;
	}

	public static void Wipe() {
		Database.Instance.Delete();
		Configuration.Instance.Wipe();
	}

	/// <summary>
	/// Starts with a plain connection string; InitializeDatabase replaces it with the encrypted one
	/// on the first connect.
	/// </summary>
	private AppDatabase() {
		m_databasePath = Configuration.Instance.GetStoragePath(DatabaseName);
		ConnectionString = Database.MakeConnectionString(m_databasePath);
	}

	/// <summary>
	/// A demo database, or an unchanged customization directory, skips the check. Otherwise the
	/// script is parsed only for its hash, and a mismatch with the stored hash deletes the file and
	/// reports it missing so it is rebuilt.
	/// </summary>
	private bool CheckDatabaseExists() {
		bool exists = DatabaseExists(m_databasePath);
		if (exists && !AppSettings.Instance.IsDemoDatabase && m_scriptPath != Configuration.Instance.CustomizationDirectory)
		{
			string newHash;
			Configuration.Instance.ParseDatabaseScript(out newHash);
			if (!CheckDatabaseHash(newHash, AppSettings.Instance.DatabaseSchemaHash))
			{
				DeleteDatabase(m_databasePath);
				exists = false;
			}
		}
		return exists;
	}

	/// <summary>
	/// Equal hashes match. With no customization directory, one specific stored hash is also
	/// accepted against three other script hashes, so those scripts reuse the file without a
	/// rebuild.
	/// </summary>
	static bool CheckDatabaseHash(string scriptHash, string currentHash) {
		if (scriptHash == currentHash) {
			return true;
		}
		if (string.IsNullOrEmpty(Configuration.Instance.CustomizationDirectory) && currentHash == "517A5738E97D5E0708397FE15625ECCEF5A44C30") {
			if (scriptHash == "E1C73FCE8CE2301545B0D2C814D7B3A7B8E14152" || scriptHash == "C05C202DD27E36833F9FB2478EF54810208DAB97" || scriptHash == "6803F708A1425899287C0A9A207DA56BE13C9176" ) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Deletes every storage file whose name starts with database and ends with .sdf, ignoring
	/// case; errors are reported and swallowed.
	/// </summary>
	private static void RemoveObsoleteDatabases() {
		try {
			foreach (var f in Configuration.Instance.GetFiles()) {
				if (f.StartsWith("database", StringComparison.OrdinalIgnoreCase) && f.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase)) {
					Configuration.Instance.DeleteFile(f);
				}
			}
		}
		catch (Exception ex) {
			Program.OnUnhandledException(ex, false);
		}
	}

	/// <summary>
	/// Returns false only when the demo database can't be opened or extracted; a blob unpacking
	/// failure is reported but doesn't stop the install. Marking the store as demo makes later
	/// CheckDatabaseExists calls skip the hash check.
	/// </summary>
	internal bool InstallDemoDatabase(Func<System.IO.Stream> getDemoDbStream, Func<System.IO.Stream> getDemoBlobsStream) {
		var config = Configuration.Instance;
		try {
			using (var db = getDemoDbStream.Invoke()) {
				ExtractDatabase(db);
			}
		}
		catch {
			System.Console.WriteLine("DemoDB not found");
			return false;
		}
		if (getDemoBlobsStream != null) {
			try {
				using (var blobStream = getDemoBlobsStream.Invoke()) {
					if (blobStream != null)
						Service.Unpack(config, blobStream, "");
				}
			}
			catch (Exception ex) {
				Program.OnUnhandledException(ex, false);
			}
		}
		config.PrepareStorage(DatabaseName);
		AppSettings.Instance.IsDemoDatabase = true;
		AppSettings.SaveInstance();
		UpdateDemoDatabase();
		return true;
	}

	/// <summary>
	/// Moves demo activity dates so they start today. The earliest start in the first listed entity
	/// that has one becomes reference day D, and every start and end in all listed entities shifts
	/// by the same amount: a task starting at D plus 3 days 10:00 ends up at today plus 3 days
	/// 10:00. Any exception leaves the transaction uncommitted and is ignored.
	/// </summary>
	private void UpdateDemoDatabase() {
		try {
			using (var t = BeginTransaction()) {
				var dt = DateTime.Today;
				string[] entities = { "appointment", "task", "phonecall", "serviceappointment", "email", "renvaren_timesheet", "renvaren_timesheetentry", "renvaren_job", "ct_timesheet", "ct_timesheetentry", "ct_project" };
				DateTime? since = null;
				foreach (var ename in entities) {
					MetaEntity entity = MobileCrm.Data.Metadata.TryGetEntity(ename);
					if (entity != null) {
						// Find scheduled start and end properties
						string startName = "scheduledstart";
						// Without scheduledstart, the first DateTime property whose name contains
						// start is used; First throws if there is none, which abandons the whole
						// update.
						if (entity.FindProperty(startName) == null)
							startName = entity.Properties.First(p => p.Type == CrmType.DateTime && p.Name.Contains("start")).Name;
						string endName = "scheduledend";
						if (entity.FindProperty(endName) == null)
							endName = entity.Properties.First(p => p.Type == CrmType.DateTime && p.Name.Contains("end")).Name;
						// since is fixed once and then reused for every later entity.
						if (!since.HasValue) {
							string sqlGetMin = "SELECT MIN(" + startName + ") FROM " + ename;
							if (ename == "appointment")
								sqlGetMin += " WHERE statuscode IN (1,2,5,6)";
							// When no minimum comes back as a string, for example on an empty
							// table, the entity is skipped and since stays unset for the next one.
							var minmax = ExecuteSingleScalar(sqlGetMin) as string;
							if (minmax == null)
								continue;
							since = DateTime.Parse(minmax).Date;
						}

						// The placeholders bind start, end and then the key, matching the order of
						// the ExecuteSingleNonQuery arguments below.
						string sqlUpdate = string.Format("UPDATE {1} SET {2}=?, {3}=? WHERE {0}=?", entity.PrimaryKeyName, entity.Name, startName, endName);
						using (var rdr = ExecuteReader(string.Format("SELECT {0}, {2}, {3} FROM {1}", entity.PrimaryKeyName, entity.Name, startName, endName))) {
							while (rdr.Read()) {
								Guid entityID = rdr.GetGuid(0);

								DateTime? start = rdr.GetValue(1) as DateTime?;
								DateTime? end = rdr.GetDateTime(2);
								if (start != null) {
									// dt is today at midnight, so each item keeps its offset from
									// the reference day, time of day included.
									start = dt + (start.Value - since.Value);
								}
								if (end != null) {
									end = dt + (end.Value - since.Value);
								}

								object startUtc = (start != null ? (object)start : (object)DBNull.Value);
								object endUtc = (end != null ? (object)end : (object)DBNull.Value);

								ExecuteSingleNonQuery(sqlUpdate, startUtc, endUtc, entityID);
							}
						}
					}
				}
				t.Commit();
			}
		}
		catch {
		}
	}

	/// <summary>
	/// Writes only the first entry of the archive's central directory, overwriting any file already
	/// at the database path.
	/// </summary>
	void ExtractDatabase(Stream zipFile) {
		using (ZipStorer zip = ZipStorer.Open(zipFile, FileAccess.Read)) {
			ZipStorer.ZipFileEntry entry = zip.ReadCentralDir()[0];
			using (FileStream fs = File.Open(m_databasePath, FileMode.Create)) {
				zip.ExtractFile(entry, fs);
			}
		}
	}

	/// <summary>
	/// Management tables and customization schema share one transaction, so a failure leaves no
	/// partial schema; the hash and demo flag are saved only after the commit succeeds.
	/// </summary>
	private void InitializeDatabaseSchema() {
		string scriptHash;
		string schemaScript = Configuration.Instance.ParseDatabaseScript(out scriptHash);
		try {
			using (var t = BeginTransaction()) {
				ExecuteScript(CreateManagementTablesScript);
				ExecuteScript(schemaScript);
				t.Commit();
			}
		}
		catch (Exception ex) {
			throw new Exception("Failed to initialize Database", ex);
		}
		AppSettings.Instance.DatabaseSchemaHash = scriptHash;
		AppSettings.Instance.IsDemoDatabase = false;
		AppSettings.SaveInstance();
	}

	/// <summary>
	/// The first 16 key bytes become 32 upper-case hex digits in the x'...' password, so bytes
	/// 0x0A, 0xF3 give 0AF3; the key must hold at least 16 bytes or indexing throws. DbLocale is
	/// added only when a locale was stored, and a cache size of 20000 only on devices not marked
	/// low-end.
	/// </summary>
	static string CreateConnectionString(string databasePath) {
		Configuration config = MobileCrm.Configuration.Instance;
		byte[] key = config.LoadDatabaseEncryptionKey();
		var connectionString = new StringBuilder();
		connectionString.Append("Data source=");
		connectionString.Append(databasePath);
		connectionString.Append(";password=x'");
		const string hex_digits = "0123456789ABCDEF";
		for (int i = 0; i < 16; i++) {
			byte keyByte = key[i];
			connectionString.Append(hex_digits[(keyByte >> 4) & 0xF]);
			connectionString.Append(hex_digits[keyByte & 0xF]);
		}
		connectionString.Append("';EncryptNew=");
		connectionString.Append(config.Settings.UseDatabaseEncryption);
		string locale = AppSettings.Instance.DatabaseLocale;
		if (!string.IsNullOrEmpty(locale)) {
			connectionString.Append(";DbLocale=").Append(locale);
		}
		if (!Renvaren.UI.Platform.IsLowEndDevice) {
			connectionString.Append(";").Append("Cache Size=").Append("20000");
		}
		return connectionString.ToString();
	}

	// Must be called only in worker thread while synchro locked
	private bool InitializeDatabase() {
		// Returns true when an existing, upgraded or demo file is in place, false when an empty
		// file was created that still needs its schema. The hash check, which may delete the file,
		// runs before the encrypted connection string is set.
		bool databaseExists = CheckDatabaseExists();
		ConnectionString = CreateConnectionString(m_databasePath);
		ResetLongReaders = false;

		Configuration config = Configuration.Instance;
		if (!databaseExists) {
			config.PrepareStorage(DatabaseName);
			databaseExists = TryUpgradeDatabase();
		}
		if (!databaseExists) {
			RemoveObsoleteDatabases();
			Func<Stream> getDemoDbStream = () => config.OpenContentFile(Path.Combine("Demo", "SqliteDB.zip"), true);
			Func<Stream> getDemoBlobsStream = () => config.OpenContentFile(Path.Combine("Demo", "blob.zip"), true);
			// The demo is tried only when no user name is configured; otherwise, or if the demo
			// install fails, an empty database is created.
			if(string.IsNullOrEmpty(config.Settings.UserName) && InstallDemoDatabase(getDemoDbStream, getDemoBlobsStream))
				databaseExists = true;
			else
				CreateDatabase(m_databasePath);
			// A locale is stored only for a new file, and the connection string is rebuilt so it
			// carries the locale.
			AppSettings.Instance.DatabaseLocale = System.Globalization.CultureInfo.CurrentCulture.Name;
			ConnectionString = CreateConnectionString(m_databasePath);
		}
		// Later reconnects skip the hash check until the customization directory changes.
		m_scriptPath = config.CustomizationDirectory;
		return databaseExists;
	}

	/// <summary>
	/// A version 6 file gets the new change log columns and activityparty table and is renamed to
	/// the version 7 name; otherwise a version 5 file is test-opened, moved to a temp name, given
	/// management tables, per-table anchors and activityparty, and renamed to the version 7 name.
	/// Any version 7 file is then test-opened and renamed to the current name. An exception is
	/// reported and yields false, so a fresh database follows.
	/// </summary>
	private bool TryUpgradeDatabase() {
		try {
			var database7 = Configuration.Instance.GetStoragePath(DatabaseName7);
			var database6 = Configuration.Instance.GetStoragePath(DatabaseName6);
			var database5 = Configuration.Instance.GetStoragePath(DatabaseName5);
			if (DatabaseExists(database6)) {
				using (var db6 = new SQLiteDatabase()) {
					db6.ConnectionString = CreateConnectionString(database6);
					if (db6.Connection == null)
						throw new Exception("Unable to connect to database6.");

					using (var t = db6.BeginTransaction()) {
						db6.ExecuteScript(UpdateManagementTablesScript_6_7);
						db6.ExecuteScript(CreateActivityPartyTableScript);
						t.Commit();
					}
				}
				RenameDatabase(database6, database7);
			}
			else if (DatabaseExists(database5)) {
				using (var db5 = new SQLiteDatabase()) {
					db5.ConnectionString = CreateConnectionString(database5);
					if (db5.Connection == null)
						throw new Exception("Unable to connect to database5.");
				}
				var database_temp = Configuration.Instance.GetStoragePath("Database_temp.sdf");
				RenameDatabase(database5, database_temp);

				//continue from temp to 7
				using (var db = new SQLiteDatabase()) {
					db.ConnectionString = CreateConnectionString(database_temp);
					using (var t = db.BeginTransaction()) {
						db.ExecuteScript(CreateManagementTablesScript);
						Anchor.UpgradeToPerTableSyncAnchor(db);
						db.ExecuteScript(CreateActivityPartyTableScript);
						t.Commit();
					}
				}
				RenameDatabase(database_temp, database7);
			}
			if (DatabaseExists(database7)) {
				using (var db7 = new SQLiteDatabase()) {
					db7.ConnectionString = CreateConnectionString(database7);
					if (db7.Connection == null)
						throw new Exception("Unable to connect to database7.");
				}
				RenameDatabase(database7, m_databasePath);
				return true;
			}
		}
		catch (Exception ex) {
			Program.OnUnhandledException(ex, false);
		}
		return false;
	}

	/// <summary>
	/// Order matters: initialization runs before base.Connection opens the file, FetchXmlToSql is
	/// set up on each fresh open, and the schema is created only once a connection exists. A
	/// corrupted-file error deletes the database and its key and throws a new exception; other
	/// errors are reported and rethrown.
	/// </summary>
	public override IDbConnection Connection {
		get {
			lock (m_lock) {
				bool wasConnected = IsConnected;
				try
				{
					bool createNew = false;
					if (!wasConnected) {
						createNew = !InitializeDatabase();
					}
					IDbConnection c = base.Connection;
					if (!wasConnected && c != null) {
						FetchXmlToSql.Initialize(this);
					}
					if (createNew && c != null) {
						InitializeDatabaseSchema();
					}
					return c;
				}
				catch (Mono.Data.Sqlite3.SqliteException ex) {
					Program.OnUnhandledException(ex, false);
					if (ex.DatabaseCorrupted) {
						Delete();
						Configuration.Instance.ClearDatabaseKey();
						throw new Exception("Database deleted", ex);
					}
					else {
						throw;
					}
				}
				catch (Exception ex) {
					Program.OnUnhandledException(ex, false);
					throw;
				}
			}
		}
	}

	/// <summary>
	/// Clears the fatal error marker and audit queue before removing the file, then deletes blobs,
	/// the key and id mapper data, each failure reported without stopping the next step.
	/// </summary>
	public override void DeleteDatabase(string databaseName) {
		ClearFatalError();
		Auditing.Instance.DeleteQueue();
		Configuration config = MobileCrm.Configuration.Instance;
		base.DeleteDatabase(databaseName);

		try {
			BlobStore.DeleteAll(config);
		} catch (Exception ex) {
			Program.OnUnhandledException(ex, false);
		}

		try {
			config.ClearDatabaseKey();
		}
		catch (Exception ex) {
			Program.OnUnhandledException(ex, false);
		}
		try {
			IdMapper.Delete();
		}
		catch (Exception ex) {
			Program.OnUnhandledException(ex, false);
		}
	}

	public override void SetFatalError(string errorString, string repairCmd) {
		_setFatalError(errorString, repairCmd);
	}

	/// <summary>
	/// A null errorString clears the marker; otherwise the file is overwritten with a timestamp
	/// line, the tagged error and an optional tagged repair command, and write failures are
	/// ignored.
	/// </summary>
	private static void _setFatalError(string errorString, string repairCmd) {
		Configuration config = MobileCrm.Configuration.Instance;
		if (errorString == null) {
			ClearFatalError();
		} else {
			try {
				using (var wtr = config.OpenStorageWriter(fatalErrorFile, false)) {
					wtr.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:sszzz"));
					wtr.WriteLine("<DbFatalError>" + errorString + "</DbFatalError>");
					if (repairCmd != null) {
						wtr.WriteLine("<DbRepairCmd>" + repairCmd + "</DbRepairCmd>");
					}
				}
			} catch {
			}
		}
	}

	public static void ClearFatalError() {
		try {
			Configuration.Instance.DeleteFile(fatalErrorFile);
		}
		catch {
		}
	}

	/// <summary>
	/// Returns true only when a complete DbFatalError tag pair is found; repairCmd is set only if
	/// its own tag pair follows the error. Because the timestamp line comes first, the error tag
	/// never starts at index 0. A missing file or any read error returns false.
	/// </summary>
	public static bool GetFatalError(out string errorString, out string repairCmd) {
		errorString = null;
		repairCmd = null;
		try {
			Configuration config = MobileCrm.Configuration.Instance;
			if (config.FileExists(fatalErrorFile)) {
				using (var rdr = config.OpenStorageReader(fatalErrorFile)) {
					string text = rdr.ReadToEnd();
					int start = text.IndexOf("<DbFatalError>");
					if (start > 0) {
						// 14 is the length of <DbFatalError>, moving start past the tag.
						start += 14;
						int end = text.IndexOf("</DbFatalError>", start);
						if (end > 0) {
							errorString = text.Substring(start, end - start);
							start = text.IndexOf("<DbRepairCmd>", end);
							if (start > 0) {
								// 13 is the length of <DbRepairCmd>.
								start += 13;
								end = text.IndexOf("</DbRepairCmd>", start);
								if (end > 0) {
									repairCmd = text.Substring(start, end - start);
								}
							}
							return true;
						}
					}
				}
			}
		}
		catch {
		}
		return false;
	}

	/// <summary>
	/// True when any change log row has an exception kind other than the two metadata kinds, or
	/// when email sync is on and an email row carries an error.
	/// </summary>
	public static bool HasSyncErrors {
		get {
			if (Database.Instance.ExecuteSingleScalar("SELECT 1 FROM [rs_changelog] WHERE [exkind] IS NOT NULL AND [exkind] != ? AND [exkind] != ?", ExceptionKind.MissingMetadata, ExceptionKind.PropertyTypeChanged) != null)
				return true;
			return MobileCrm.Data.Integration.Synchronization.IsEmailEnabled && Database.Instance.ExecuteSingleScalar("SELECT 1 FROM [renvaren_email] WHERE [renvaren_error] IS NOT NULL") != null;
		}
	}

	/// <summary>
	/// Pending changes are change log rows without an exception kind, excluding the mobile audit
	/// entity.
	/// </summary>
	public static bool HasChanges {
		get { return Database.Instance.ExecuteSingleScalar("SELECT 1 FROM [rs_changelog] WHERE [exkind] IS NULL AND [entityname] <> 'renvaren_mobileaudit'") != null; }
	}

	/// <summary>
	/// Counts all change log rows, failed ones included, except the two audit entities; COUNT comes
	/// back as long and is narrowed to int, and any error gives 0.
	/// </summary>
	public static int GetNumChanges() {
		try {
			long? ret = (long?)Database.Instance.ExecuteSingleScalar("SELECT COUNT(1) FROM rs_changelog WHERE entityname NOT IN ('renvaren_mobileaudit', 'renvaren_audit')");
			return ret == null ? 0 : (int)ret.Value;
		}
		catch {
			return 0;
		}
	}
}

} // namespace MobileCrm
