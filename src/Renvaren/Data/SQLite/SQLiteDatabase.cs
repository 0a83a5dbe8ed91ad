/*
 * Wraps one lazily opened SQLite connection as IDatabase. Write methods go through Write, which
 * takes m_txLock. BeginTransaction takes the same lock and holds it until its Transaction commits
 * or rolls back, so other threads' writes block meanwhile. The owning thread re-enters freely
 * because Monitor is reentrant. m_depth counts open levels: level 1 is BEGIN IMMEDIATE, deeper
 * levels are savepoints sp2, sp3 and so on. Readers do not take the lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Mono.Data.Sqlite3;

namespace Renvaren.Data.SQLite
{
	/// <summary>
	/// IDatabase on one SQLite connection, opened on first use from ConnectionString.
	/// Transactions nest (savepoints) and are owned by one thread at a time; writes from other threads wait for
	/// the running transaction to end, and HasWaitingWriter tells the transaction owner somebody waits.
	/// </summary>
	public class SQLiteDatabase : IDatabase
	{
		readonly object m_txLock = new object();
		SqliteConnection m_conn;
		int m_depth;
		/// <summary>
		/// Threads blocked entering m_txLock, changed with Interlocked so HasWaitingWriter can read
		/// it without the lock.
		/// </summary>
		int m_waiting;

		public string ConnectionString { get; set; }
		public bool ResetLongReaders { get; set; }
		public bool IsConnected { get { return m_conn != null; } }

		public virtual IDbConnection Connection
		{
			get
			{
				// The connection is stored only after Open succeeds, so a failed open leaves the
				// database unconnected and the next access tries again.
				if (m_conn == null)
				{
					var c = new SqliteConnection(ConnectionString);
					try
					{
						c.Open();
					}
					catch (SqliteException ex)
					{
						// A failed open closes the half-made connection, reports a corrupt file
						// through SetFatalError and rethrows.
						c.Close();
						if (ex.DatabaseCorrupted)
							SetFatalError(ex.Message, null);
						throw;
					}
					m_conn = c;
				}
				return m_conn;
			}
		}

		SqliteConnection Conn { get { return (SqliteConnection)Connection; } }

		public string DatabasePath
		{
			get
			{
				string path;
				// Reads the "Data source" key that Database.MakeConnectionString writes; null when
				// absent.
				SqliteConnection.ParseConnectionString(ConnectionString).TryGetValue("Data source", out path);
				return path;
			}
		}

		/// <summary>Records a fatal database error (null clears it); the base class keeps none.</summary>
		public virtual void SetFatalError(string errorString, string repairCmd)
		{
		}

		T Write<T>(Func<T> action)
		{
			// Counted as waiting before blocking. The count drops once the lock is held, or in
			// finally when Enter failed without taking it.
			Interlocked.Increment(ref m_waiting);
			bool taken = false;
			try
			{
				Monitor.Enter(m_txLock, ref taken);
				Interlocked.Decrement(ref m_waiting);
				return action();
			}
			finally
			{
				if (taken)
					Monitor.Exit(m_txLock);
				else
					Interlocked.Decrement(ref m_waiting);
			}
		}

		SqliteStatement Prepare(string sql, object[] parameters)
		{
			// On a bind failure the statement is disposed here, since the caller never receives
			// it.
			var st = new SqliteStatement(Conn, sql);
			try
			{
				st.Bind(parameters);
			}
			catch
			{
				st.Dispose();
				throw;
			}
			return st;
		}

		public IDataReader ExecuteReader(string sql, params object[] parameters)
		{
			// The reader takes ownership of the prepared statement.
			return new SqliteDataReader(Prepare(sql, parameters));
		}

		/// <summary>The behavior is a hint only: the reader always steps the rows one by one.</summary>
		public IDataReader ExecuteReader(string sql, CommandBehavior behavior, IEnumerable<object> parameters)
		{
			return ExecuteReader(sql, parameters == null ? null : System.Linq.Enumerable.ToArray(parameters));
		}

		public int ExecuteNonQuery(string sql, params object[] parameters)
		{
			return Write(() =>
			{
				using (var st = Prepare(sql, parameters))
				{
					// Steps past any result rows until done; Conn.Changes then gives the rows this
					// statement changed.
					while (st.Step()) { }
					return Conn.Changes;
				}
			});
		}

		public int ExecuteNonQuery(string sql, IEnumerable<object> parameters)
		{
			return ExecuteNonQuery(sql, parameters == null ? null : System.Linq.Enumerable.ToArray(parameters));
		}

		public int ExecuteSingleNonQuery(string sql, params object[] parameters)
		{
			return ExecuteNonQuery(sql, parameters);
		}

		public object ExecuteScalar(string sql, params object[] parameters)
		{
			using (var rdr = ExecuteReader(sql, parameters))
			{
				// Both no row and an SQL NULL give null, which TableExists and IsTableEmpty rely
				// on.
				if (!rdr.Read())
					return null;
				object v = rdr.GetValue(0);
				return v is DBNull ? null : v;
			}
		}

		public object ExecuteSingleScalar(string sql, params object[] parameters)
		{
			return ExecuteScalar(sql, parameters);
		}

		public IEnumerable<IDataRecord> ExecuteQuery(string query, params object[] parameters)
		{
			var rows = new List<IDataRecord>();
			using (var rdr = ExecuteReader(query, parameters))
			{
				string[] names = null;
				while (rdr.Read())
				{
					// Column names are read once, on the first row, and that array is shared by
					// every DataRow; an empty result gives an empty list.
					if (names == null)
					{
						names = new string[rdr.FieldCount];
						for (int i = 0; i < names.Length; i++)
							names[i] = rdr.GetName(i);
					}
					var values = new object[names.Length];
					rdr.GetValues(values);
					rows.Add(new DataRow(names, values));
				}
			}
			return rows;
		}

		public void ExecuteScript(string script)
		{
			// The script is converted from SQL Server dialect first; the 0 only satisfies Write's
			// Func signature.
			Write(() => { SqliteStatement.ExecuteScript(Conn, Database.PrepareScript(script)); return 0; });
		}

		public ITransaction BeginTransaction()
		{
			Interlocked.Increment(ref m_waiting);
			bool taken = false;
			try
			{
				// Blocks until no other thread holds the lock; the waiting count drops in finally
				// either way.
				Monitor.Enter(m_txLock, ref taken);
			}
			finally
			{
				Interlocked.Decrement(ref m_waiting);
			}
			try
			{
				// Example: with nothing open, depth becomes 1 and BEGIN IMMEDIATE runs; a second
				// call inside it runs SAVEPOINT sp2. m_depth rises only after the statement
				// succeeds.
				int depth = m_depth + 1;
				ExecuteNonQuery(depth == 1 ? "BEGIN IMMEDIATE" : "SAVEPOINT sp" + depth);
				m_depth = depth;
				return new Transaction(this, depth);
			}
			catch
			{
				// If the begin statement fails, the lock is released here because no Transaction
				// exists to release it.
				Monitor.Exit(m_txLock);
				throw;
			}
		}

		void EndTransaction(int depth, bool commit)
		{
			try
			{
				// A nested rollback needs RELEASE after ROLLBACK TO, since ROLLBACK TO leaves the
				// savepoint open.
				if (depth == 1)
					ExecuteNonQuery(commit ? "COMMIT" : "ROLLBACK");
				else if (commit)
					ExecuteNonQuery("RELEASE sp" + depth);
				else
					ExecuteScript("ROLLBACK TO sp" + depth + "; RELEASE sp" + depth);
			}
			finally
			{
				// Even when the statement fails, the level is popped and the lock from
				// BeginTransaction is left, keeping enter and exit counts matched.
				m_depth = depth - 1;
				Monitor.Exit(m_txLock);
			}
		}

		public void TransactionScope(Action action)
		{
			// If action throws, Commit is skipped and disposing the transaction rolls it back.
			using (var t = BeginTransaction())
			{
				action();
				t.Commit();
			}
		}

		public bool HasWaitingWriter()
		{
			return m_waiting > 0;
		}

		public IDataWriter OpenTable(string tableName, params string[] keyColumns)
		{
			// An empty key list is passed as null, the same as giving no keys.
			return new DataWriter(this, tableName, null, keyColumns != null && keyColumns.Length > 0 ? keyColumns : null);
		}

		public IDataWriter OpenTableOnPrimaryKey(string tableName, IList<string> columns = null)
		{
			return new DataWriter(this, tableName, columns, null);
		}

		public bool TableExists(string tableName)
		{
			return ExecuteScalar("SELECT 1 FROM sqlite_master WHERE type='table' AND name=? COLLATE NOCASE", tableName) != null;
		}

		public bool IsTableEmpty(string tableName)
		{
			// The name goes in square brackets rather than a parameter, since identifiers cannot
			// be bound.
			return ExecuteScalar("SELECT 1 FROM [" + tableName + "] LIMIT 1") == null;
		}

		public bool DatabaseExists(string path)
		{
			return File.Exists(path);
		}

		/// <summary>Creates an empty database file (a zero-length file is an empty SQLite database).</summary>
		public void CreateDatabase(string path)
		{
			string dir = Path.GetDirectoryName(path);
			// Missing parent directories are created first; a bare file name has none.
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			File.Create(path).Dispose();
		}

		public virtual void DeleteDatabase(string path)
		{
			// Closes this instance's connection when it uses the same file (compared ignoring
			// case), then deletes the file with its -wal, -shm and -journal companions where
			// present.
			if (string.Equals(path, DatabasePath, StringComparison.OrdinalIgnoreCase))
				Close();
			foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
				if (File.Exists(path + suffix))
					File.Delete(path + suffix);
		}

		public void RenameDatabase(string from, string to)
		{
			if (File.Exists(to))
				File.Delete(to);
			File.Move(from, to);
		}

		public IDatabase CreateNew()
		{
			// The new instance has no connection string and opens nothing until one is set.
			return new SQLiteDatabase();
		}

		public void Delete()
		{
			Close();
			DeleteDatabase(DatabasePath);
		}

		public void Close()
		{
			var c = m_conn;
			// m_conn is cleared first so the next Connection access opens a fresh connection.
			m_conn = null;
			if (c != null)
				c.Close();
		}

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Handle for one transaction level. m_db is cleared on the first Commit, Rollback or
		/// Dispose, so the level ends once and Dispose after Commit does nothing.
		/// </summary>
		class Transaction : ITransaction
		{
			SQLiteDatabase m_db;
			readonly int m_depth;

			public Transaction(SQLiteDatabase db, int depth)
			{
				m_db = db;
				m_depth = depth;
			}

			public IDatabase Database { get { return m_db; } }

			public void Commit()
			{
				var db = m_db;
				m_db = null;
				if (db != null)
					db.EndTransaction(m_depth, true);
			}

			public void Rollback()
			{
				var db = m_db;
				m_db = null;
				if (db != null)
					db.EndTransaction(m_depth, false);
			}

			public void Dispose()
			{
				Rollback();
			}
		}

		/// <summary>A row copied out of a reader.</summary>
		class DataRow : IDataRecord
		{
			readonly string[] m_names;
			readonly object[] m_values;

			public DataRow(string[] names, object[] values)
			{
				m_names = names;
				m_values = values;
			}

			public int FieldCount { get { return m_values.Length; } }
			public object this[int i] { get { return m_values[i]; } }
			public object this[string name] { get { return m_values[GetOrdinal(name)]; } }
			public string GetName(int i) { return m_names[i]; }
			/// <summary>
			/// Case-insensitive; an unknown name gives -1, so the name indexer then throws.
			/// </summary>
			public int GetOrdinal(string name) { return Array.FindIndex(m_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); }
			public object GetValue(int i) { return m_values[i]; }
			public int GetValues(object[] values) { int n = Math.Min(values.Length, m_values.Length); Array.Copy(m_values, values, n); return n; }
			public bool IsDBNull(int i) { return m_values[i] is DBNull; }
			public string GetDataTypeName(int i) { return GetFieldType(i).Name; }
			public Type GetFieldType(int i) { return m_values[i].GetType(); }
			public bool GetBoolean(int i) { return Convert.ToBoolean(m_values[i]); }
			public byte GetByte(int i) { return Convert.ToByte(m_values[i]); }
			public char GetChar(int i) { return Convert.ToChar(m_values[i]); }
			public DateTime GetDateTime(int i) { return Convert.ToDateTime(m_values[i]); }
			public decimal GetDecimal(int i) { return Convert.ToDecimal(m_values[i]); }
			public double GetDouble(int i) { return Convert.ToDouble(m_values[i]); }
			public float GetFloat(int i) { return Convert.ToSingle(m_values[i]); }
			public Guid GetGuid(int i) { return m_values[i] is Guid ? (Guid)m_values[i] : new Guid(m_values[i].ToString()); }
			public short GetInt16(int i) { return Convert.ToInt16(m_values[i]); }
			public int GetInt32(int i) { return Convert.ToInt32(m_values[i]); }
			public long GetInt64(int i) { return Convert.ToInt64(m_values[i]); }
			public string GetString(int i) { return Convert.ToString(m_values[i]); }
			public IDataReader GetData(int i) { throw new NotSupportedException(); }

			public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
			{
				var b = (byte[])m_values[i];
				if (buffer == null)
					return b.Length;
				// Example: a 10-byte value read from offset 8 with length 5 copies min(5, 10 - 8)
				// = 2 bytes; a null buffer returns the full length instead.
				int n = (int)Math.Max(0, Math.Min(length, b.Length - fieldOffset));
				Array.Copy(b, fieldOffset, buffer, bufferoffset, n);
				return n;
			}

			public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
			{
				var s = GetString(i);
				if (buffer == null)
					return s.Length;
				int n = (int)Math.Max(0, Math.Min(length, s.Length - fieldoffset));
				s.CopyTo((int)fieldoffset, buffer, bufferoffset, n);
				return n;
			}
		}
	}
}
