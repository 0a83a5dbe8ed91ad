using System;

namespace Mono.Data.Sqlite3
{
	/// <summary>
	/// An error reported by SQLite, with its result code.
	/// </summary>
	public class SqliteException : Exception
	{
		public SqliteException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; private set; }

		/// <summary>SQLITE_CORRUPT (11) or SQLITE_NOTADB (26): the file is damaged or not a database.</summary>
		public bool DatabaseCorrupted
		{
			get { int c = ErrorCode & 0xFF; return c == 11 || c == 26; }
		}
	}
}
