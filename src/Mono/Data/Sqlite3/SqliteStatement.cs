using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Mono.Data.Sqlite3
{
	/// <summary>
	/// One prepared statement with '?' parameters. Values bind as: bool -> 0/1, Guid -> 16-byte blob,
	/// DateTime -> ISO text, integers/enums -> int64, float/double/decimal -> double, byte[] -> blob, else text.
	/// </summary>
	public class SqliteStatement : IDisposable
	{
		internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";
		readonly SqliteConnection m_conn;
		long m_stmt;

		public SqliteStatement(SqliteConnection conn, string sql)
		{
			m_conn = conn;
			int consumed;
			m_stmt = Prepare(conn, sql, 0, out consumed);
		}

		SqliteStatement(SqliteConnection conn, long stmt)
		{
			m_conn = conn;
			m_stmt = stmt;
		}

		public long Handle { get { return m_stmt; } }

		/// <summary>Prepares the first statement of sql at byte offset 'start'; 'consumed' gets the offset after it.</summary>
		static long Prepare(SqliteConnection conn, string sql, int start, out int consumed)
		{
			byte[] utf8 = SqliteConnection.Utf8Z(sql);
			return Prepare(conn, utf8, start, out consumed);
		}

		static long Prepare(SqliteConnection conn, byte[] utf8, int start, out int consumed)
		{
			var h = GCHandle.Alloc(utf8, GCHandleType.Pinned);
			try
			{
				long basePtr = h.AddrOfPinnedObject().ToInt64();
				long stmt, tail;
				conn.Check(SqliteNative.sqlite3_prepare_v2(conn.Handle, basePtr + start, utf8.Length - start, out stmt, out tail));
				consumed = tail == 0 ? utf8.Length : (int)(tail - basePtr);
				return stmt;
			}
			finally
			{
				h.Free();
			}
		}

		/// <summary>Runs every statement of a script in turn.</summary>
		public static void ExecuteScript(SqliteConnection conn, string script)
		{
			byte[] utf8 = SqliteConnection.Utf8Z(script);
			int pos = 0;
			while (pos < utf8.Length - 1)
			{
				int next;
				long stmt = Prepare(conn, utf8, pos, out next);
				if (stmt != 0)
				{
					using (var st = new SqliteStatement(conn, stmt))
						while (st.Step()) { }
				}
				if (next <= pos)
					break;
				pos = next;
			}
		}

		public void Bind(object[] parameters)
		{
			if (parameters == null)
				return;
			for (int i = 0; i < parameters.Length; i++)
				Bind(i + 1, parameters[i]);
		}

		void Bind(int index, object value)
		{
			int rc;
			if (value == null || value is DBNull)
				rc = UnsafeNativeMethods.sqlite3_bind_null(m_stmt, index);
			else if (value is bool)
				rc = UnsafeNativeMethods.sqlite3_bind_int(m_stmt, index, (bool)value ? 1 : 0);
			else if (value is Guid)
				rc = BindBlob(index, ((Guid)value).ToByteArray());
			else if (value is byte[])
				rc = BindBlob(index, (byte[])value);
			else if (value is DateTime)
				rc = BindText(index, ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture));
			else if (value is Enum)
				rc = UnsafeNativeMethods.sqlite3_bind_int64(m_stmt, index, Convert.ToInt64(value));
			else if (value is float || value is double || value is decimal)
				rc = UnsafeNativeMethods.sqlite3_bind_double(m_stmt, index, Convert.ToDouble(value, CultureInfo.InvariantCulture));
			else if (value is IConvertible && ((IConvertible)value).GetTypeCode() >= TypeCode.SByte && ((IConvertible)value).GetTypeCode() <= TypeCode.UInt64)
				rc = UnsafeNativeMethods.sqlite3_bind_int64(m_stmt, index, Convert.ToInt64(value));
			else
				rc = BindText(index, Convert.ToString(value, CultureInfo.InvariantCulture));
			m_conn.Check(rc);
		}

		int BindText(int index, string s)
		{
			byte[] b = System.Text.Encoding.UTF8.GetBytes(s);
			return SqliteNative.sqlite3_bind_text(m_stmt, index, b, b.Length, -1);
		}

		int BindBlob(int index, byte[] b)
		{
			var h = GCHandle.Alloc(b, GCHandleType.Pinned);
			try
			{
				// SQLITE_TRANSIENT (-1): SQLite copies the bytes now.
				return UnsafeNativeMethods.sqlite3_bind_blob(m_stmt, index, h.AddrOfPinnedObject().ToInt64(), b.Length, -1);
			}
			finally
			{
				h.Free();
			}
		}

		/// <summary>Advances to the next row; false when done.</summary>
		public bool Step()
		{
			int rc = UnsafeNativeMethods.sqlite3_step(m_stmt);
			if (rc == 100)
				return true;
			if (rc == 101)
				return false;
			string msg = SqliteConnection.PtrToString(UnsafeNativeMethods.sqlite3_errmsg(m_conn.Handle));
			UnsafeNativeMethods.sqlite3_reset(m_stmt);
			throw new SqliteException(rc, msg);
		}

		public int ColumnCount { get { return UnsafeNativeMethods.sqlite3_column_count(m_stmt); } }
		public string ColumnName(int i) { return SqliteConnection.PtrToString(UnsafeNativeMethods.sqlite3_column_name(m_stmt, i)); }
		public string ColumnDeclType(int i) { return SqliteConnection.PtrToString(UnsafeNativeMethods.sqlite3_column_decltype(m_stmt, i)); }

		/// <summary>1 integer, 2 float, 3 text, 4 blob, 5 null.</summary>
		public int ColumnType(int i) { return UnsafeNativeMethods.sqlite3_column_type(m_stmt, i); }
		public long ColumnInt64(int i) { return UnsafeNativeMethods.sqlite3_column_int64(m_stmt, i); }
		public double ColumnDouble(int i) { return UnsafeNativeMethods.sqlite3_column_double(m_stmt, i); }

		public string ColumnText(int i)
		{
			long p = UnsafeNativeMethods.sqlite3_column_text(m_stmt, i);
			if (p == 0)
				return null;
			return SqliteConnection.PtrToString(p, UnsafeNativeMethods.sqlite3_column_bytes(m_stmt, i));
		}

		public byte[] ColumnBlob(int i)
		{
			long p = UnsafeNativeMethods.sqlite3_column_blob(m_stmt, i);
			var b = new byte[UnsafeNativeMethods.sqlite3_column_bytes(m_stmt, i)];
			if (p != 0 && b.Length > 0)
				Marshal.Copy((IntPtr)p, b, 0, b.Length);
			return b;
		}

		public void Dispose()
		{
			if (m_stmt != 0)
			{
				UnsafeNativeMethods.sqlite3_finalize(m_stmt);
				m_stmt = 0;
			}
		}
	}
}
