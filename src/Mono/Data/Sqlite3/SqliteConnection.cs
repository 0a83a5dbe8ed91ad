using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;

namespace Mono.Data.Sqlite3
{
	/// <summary>
	/// One native SQLite connection opened from a connection string ("Data source=...;Cache Size=...;SYNCHRONOUS=...").
	/// The password/EncryptNew keys are read but the system SQLite library has no page encryption, so files stay plain.
	/// </summary>
	public class SqliteConnection : IDbConnection
	{
		/// <summary>
		/// Native connection pointer held as an integer. A value of 0 means closed.
		/// </summary>
		long m_db;

		public SqliteConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; set; }
		public int ConnectionTimeout { get { return 30; } }
		public string Database { get { return "main"; } }
		public ConnectionState State { get { return m_db != 0 ? ConnectionState.Open : ConnectionState.Closed; } }
		public long Handle { get { return m_db; } }

		public static Dictionary<string, string> ParseConnectionString(string connectionString)
		{
			// Keys are case-insensitive, and later duplicates overwrite earlier ones. Parts with
			// no '=' or starting with '=' are skipped. Only the first '=' splits, so values may
			// contain '='. Example: "Data source=a.db; Cache Size=200" gives {"Data
			// source":"a.db","Cache Size":"200"}.
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var part in (connectionString ?? "").Split(';'))
			{
				int eq = part.IndexOf('=');
				if (eq > 0)
					d[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
			}
			return d;
		}

		public void Open()
		{
			// Calling Open on an open connection does nothing.
			if (m_db != 0)
				return;
			var cs = ParseConnectionString(ConnectionString);
			string path;
			if (!cs.TryGetValue("Data source", out path))
				throw new ArgumentException("Data source missing in connection string");
			long db;
			// SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE | SQLITE_OPEN_FULLMUTEX
			int rc = SqliteNative.sqlite3_open_v2(Utf8Z(path), out db, 0x2 | 0x4 | 0x10000, 0);
			if (rc != 0)
			{
				// sqlite3_open_v2 can return a handle even when it fails. The message is read from
				// that handle before it is closed, so the handle is not left open.
				string msg = db != 0 ? PtrToString(UnsafeNativeMethods.sqlite3_errmsg(db)) : "unable to open database";
				if (db != 0)
					UnsafeNativeMethods.sqlite3_close_v2(db);
				throw new SqliteException(rc, msg + ": " + path);
			}
			m_db = db;
			UnsafeNativeMethods.sqlite3_busy_timeout(db, 30000);
			UnsafeNativeMethods.RegisterCollations(db);
			string v;
			if (cs.TryGetValue("Cache Size", out v) && int.TryParse(v, out int cacheSize))
				Execute("PRAGMA cache_size=" + cacheSize);
			if (cs.TryGetValue("SYNCHRONOUS", out v) && int.TryParse(v, out int sync))
				Execute("PRAGMA synchronous=" + sync);
			// Read the header now, so a damaged or foreign file fails here.
			Execute("SELECT count(*) FROM sqlite_master");
		}

		void Execute(string sql)
		{
			using (var st = new SqliteStatement(this, sql))
				st.Step();
		}

		public void Close()
		{
			if (m_db != 0)
			{
				UnsafeNativeMethods.sqlite3_close_v2(m_db);
				m_db = 0;
			}
		}

		public void Dispose()
		{
			Close();
		}

		public int Changes { get { return UnsafeNativeMethods.sqlite3_changes(m_db); } }

		internal void Check(int rc)
		{
			// 100 and 101 are SQLITE_ROW and SQLITE_DONE, the normal results of stepping a
			// statement, so they are not errors.
			if (rc != 0 && rc != 100 && rc != 101)
				throw new SqliteException(rc, PtrToString(UnsafeNativeMethods.sqlite3_errmsg(m_db)));
		}

		internal static byte[] Utf8Z(string s)
		{
			// The native API takes zero-terminated UTF-8, hence the appended NUL.
			return Encoding.UTF8.GetBytes(s + "\0");
		}

		internal static string PtrToString(long p)
		{
			if (p == 0)
				return null;
			int len = 0;
			// Scans for the terminating zero byte to find the length, then decodes the bytes as
			// UTF-8.
			while (Marshal.ReadByte((IntPtr)p, len) != 0)
				len++;
			return PtrToString(p, len);
		}

		internal static string PtrToString(long p, int len)
		{
			var b = new byte[len];
			if (len > 0)
				Marshal.Copy((IntPtr)p, b, 0, len);
			return Encoding.UTF8.GetString(b);
		}

		public IDbTransaction BeginTransaction() { throw new NotSupportedException(); }
		public IDbTransaction BeginTransaction(IsolationLevel il) { throw new NotSupportedException(); }
		public void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
		public IDbCommand CreateCommand() { throw new NotSupportedException(); }
	}
}
