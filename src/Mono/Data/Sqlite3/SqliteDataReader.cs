/*
 * Reads rows from one SqliteStatement, forward only. Read steps the statement, and each getter
 * asks it for the current column's storage class and declared type. GetValue chooses a .NET type
 * from the declared type first and falls back to the storage class. The typed getters convert from
 * whatever class the value is stored in. Close disposes the statement and nulls it; after that,
 * Read returns false and IsClosed is true.
 */
using System;
using System.Data;
using System.Globalization;

namespace Mono.Data.Sqlite3
{
	/// <summary>
	/// Forward-only rows of one statement. Values are typed by the declared column type
	/// (UNIQUEIDENTIFIER -> Guid, DATETIME -> DateTime, BIT -> bool, INT -> int, MONEY/DECIMAL -> decimal, ...),
	/// otherwise by SQLite's storage class. Disposing finalizes the statement.
	/// </summary>
	public class SqliteDataReader : IDataReader
	{
		SqliteStatement m_stmt;
		bool m_hasRow;

		public SqliteDataReader(SqliteStatement stmt)
		{
			m_stmt = stmt;
		}

		public bool Read()
		{
			// A closed reader returns false here instead of throwing.
			m_hasRow = m_stmt != null && m_stmt.Step();
			return m_hasRow;
		}

		public int FieldCount { get { return m_stmt.ColumnCount; } }
		public int Depth { get { return 0; } }
		public bool IsClosed { get { return m_stmt == null; } }
		public int RecordsAffected { get { return -1; } }
		public object this[int i] { get { return GetValue(i); } }
		public object this[string name] { get { return GetValue(GetOrdinal(name)); } }

		public string GetName(int i) { return m_stmt.ColumnName(i); }
		public string GetDataTypeName(int i) { return m_stmt.ColumnDeclType(i) ?? ""; }
		public Type GetFieldType(int i) { var v = GetValue(i); return v is DBNull ? typeof(object) : v.GetType(); }

		public int GetOrdinal(string name)
		{
			// Names are compared case-insensitively and the first match wins. An unknown name
			// returns -1, which the string indexer passes straight to GetValue.
			int n = FieldCount;
			for (int i = 0; i < n; i++)
				if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
					return i;
			return -1;
		}

		/// <summary>
		/// SQLite storage classes: 1 integer, 2 float, 3 text, 4 blob, 5 null.
		/// </summary>
		public bool IsDBNull(int i) { return m_stmt.ColumnType(i) == 5; }

		public object GetValue(int i)
		{
			int type = m_stmt.ColumnType(i);
			if (type == 5)
				return DBNull.Value;
			string decl = (m_stmt.ColumnDeclType(i) ?? "").ToUpperInvariant();
			if (decl.Length > 0)
			{
				// The checks use substring matches, so their order decides the result. For
				// example, a declared "SMALLDATETIME" reaches GetDateTime, and "DATE"/"TIME" are
				// tested before "BIT".
				if (decl.Contains("UNIQUEIDENTIFIER") || decl.Contains("GUID"))
					return GetGuid(i);
				if (decl.Contains("DATE") || decl.Contains("TIME"))
					return GetDateTime(i);
				if (decl.StartsWith("BIT") || decl.StartsWith("BOOL"))
					return GetBoolean(i);
				// Decimal-declared values stored as text skip this branch and are returned as
				// strings by the switch below.
				if (type != 3 && (decl.Contains("MONEY") || decl.Contains("DECIMAL") || decl.Contains("NUMERIC")))
					return GetDecimal(i);
				// Only these exact names qualify, so "INTEGER" falls through to the switch and
				// yields long. An integer outside int range is still returned as long.
				if (type == 1 && (decl == "INT" || decl == "SMALLINT" || decl == "TINYINT"))
				{
					long l = m_stmt.ColumnInt64(i);
					if (l >= int.MinValue && l <= int.MaxValue)
						return (int)l;
					return l;
				}
			}
			switch (type)
			{
				case 1: return m_stmt.ColumnInt64(i);
				case 2: return m_stmt.ColumnDouble(i);
				case 4: return m_stmt.ColumnBlob(i);
				// The default branch covers text (3) and any other code.
				default: return m_stmt.ColumnText(i);
			}
		}

		public int GetValues(object[] values)
		{
			int n = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < n; i++)
				values[i] = GetValue(i);
			return n;
		}

		public Guid GetGuid(int i)
		{
			// A 16-byte blob is taken as Guid bytes. Blobs of any other length fall through to a
			// text parse of the column.
			if (m_stmt.ColumnType(i) == 4)
			{
				var b = m_stmt.ColumnBlob(i);
				if (b.Length == 16)
					return new Guid(b);
			}
			return new Guid(m_stmt.ColumnText(i));
		}

		public DateTime GetDateTime(int i)
		{
			int type = m_stmt.ColumnType(i);
			// An INTEGER is read as DateTime ticks. A REAL has 2415018.5 subtracted before
			// FromOADate, so 2415020.5 becomes FromOADate(2.0), which is 1 Jan 1900. Text is
			// parsed with the invariant culture.
			if (type == 1)
				return new DateTime(m_stmt.ColumnInt64(i));
			if (type == 2)
				return DateTime.FromOADate(m_stmt.ColumnDouble(i) - 2415018.5);
			return DateTime.Parse(m_stmt.ColumnText(i), CultureInfo.InvariantCulture);
		}

		public bool GetBoolean(int i)
		{
			if (m_stmt.ColumnType(i) == 3)
			{
				string s = m_stmt.ColumnText(i);
				bool b;
				// Text "true" or "false" parses in any letter case. Any other text is true unless
				// it is exactly "0", so "" and "no" both give true.
				return bool.TryParse(s, out b) ? b : s != "0";
			}
			return m_stmt.ColumnInt64(i) != 0;
		}

		public string GetString(int i)
		{
			int type = m_stmt.ColumnType(i);
			if (type == 4)
			{
				var b = m_stmt.ColumnBlob(i);
				// 16-byte blobs are rendered as Guid strings; other blobs are rendered as Base64.
				return b.Length == 16 ? new Guid(b).ToString() : Convert.ToBase64String(b);
			}
			return m_stmt.ColumnText(i);
		}

		public long GetInt64(int i) { return m_stmt.ColumnType(i) == 3 ? long.Parse(m_stmt.ColumnText(i), CultureInfo.InvariantCulture) : m_stmt.ColumnInt64(i); }
		/// <summary>
		/// Checked casts throw OverflowException outside the target range; for example, 40000 read
		/// through GetInt16 throws.
		/// </summary>
		public int GetInt32(int i) { return checked((int)GetInt64(i)); }
		public short GetInt16(int i) { return checked((short)GetInt64(i)); }
		public byte GetByte(int i) { return checked((byte)GetInt64(i)); }
		public char GetChar(int i) { return GetString(i)[0]; }
		public double GetDouble(int i) { return m_stmt.ColumnType(i) == 3 ? double.Parse(m_stmt.ColumnText(i), CultureInfo.InvariantCulture) : m_stmt.ColumnDouble(i); }
		public float GetFloat(int i) { return (float)GetDouble(i); }
		/// <summary>
		/// Text is parsed with NumberStyles.Float, so "1.5E2" gives 150. Other storage classes pass
		/// through double.
		/// </summary>
		public decimal GetDecimal(int i) { return m_stmt.ColumnType(i) == 3 ? decimal.Parse(m_stmt.ColumnText(i), NumberStyles.Float, CultureInfo.InvariantCulture) : (decimal)m_stmt.ColumnDouble(i); }

		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			var b = m_stmt.ColumnBlob(i);
			// A null buffer returns the total blob length, which callers use to size their buffer.
			if (buffer == null)
				return b.Length;
			// Copies at most length bytes starting at fieldOffset. Example: with a 10-byte blob,
			// offset 8 and length 5, it copies 2 bytes.
			int n = (int)Math.Max(0, Math.Min(length, b.Length - fieldOffset));
			Array.Copy(b, fieldOffset, buffer, bufferoffset, n);
			return n;
		}

		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			var s = GetString(i) ?? "";
			if (buffer == null)
				return s.Length;
			int n = (int)Math.Max(0, Math.Min(length, s.Length - fieldoffset));
			s.CopyTo((int)fieldoffset, buffer, bufferoffset, n);
			return n;
		}

		public IDataReader GetData(int i) { throw new NotSupportedException(); }
		public DataTable GetSchemaTable() { throw new NotSupportedException(); }
		/// <summary>
		/// Each statement yields a single result set.
		/// </summary>
		public bool NextResult() { return false; }

		public void Close()
		{
			if (m_stmt != null)
			{
				m_stmt.Dispose();
				m_stmt = null;
			}
		}

		public void Dispose()
		{
			Close();
		}
	}
}
