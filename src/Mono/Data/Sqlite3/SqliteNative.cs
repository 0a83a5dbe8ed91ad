// Stands in for the native part of the project's SQLite wrapper (a C++/CLI module): the same entry
// points, bound by P/Invoke to the system SQLite library (libsqlite3.so.0; sqlite3.dll on Windows).
using System;
using System.Runtime.InteropServices;

/// <summary>Global, as the C++/CLI module class is: both Mono.Data.Sqlite3 and msclr.interop call it.</summary>
internal static unsafe class SqliteNative
{
	/// <summary>
	/// Every import below binds to this library name with the Cdecl convention SQLite exports.
	/// Native pointers (sqlite3*, sqlite3_stmt*, char*, context and value pointers) are typed long
	/// throughout.
	/// </summary>
	const string Lib = "sqlite3";

	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_threadsafe();
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_compileoption_get(int i);
	/// <summary>
	/// sqlite3_close returns SQLITE_BUSY and keeps the connection while prepared statements remain
	/// open.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_close(long db);
	/// <summary>
	/// sqlite3_close_v2, used by SqliteConnection, instead defers the release until the last
	/// statement is finalized.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_close_v2(long db);
	/// <summary>
	/// Frees a prepared statement and returns the error of its last evaluation, if any.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_finalize(long stmt);
	/// <summary>
	/// Frees memory that SQLite allocated, not memory from Marshal.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_free(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_sql(long stmt);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_get_autocommit(long db);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_reset(long stmt);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_bind_parameter_name(long stmt, int index);
	/// <summary>
	/// The origin-metadata functions (database, origin and table name) exist only in SQLite builds
	/// with column metadata enabled. Binding is resolved when a function is first called, so a
	/// missing entry point throws EntryPointNotFoundException then, not at load.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_database_name(long stmt, int index);
	/// <summary>
	/// Returns the declared column type as UTF-8 text, or null for an expression column.
	/// SqliteDataReader treats that null as "".
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_decltype(long stmt, int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_name(long stmt, int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_origin_name(long stmt, int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_table_name(long stmt, int index);
	/// <summary>
	/// The pointer stays valid only until the next step, reset or finalize. Its byte length comes
	/// from sqlite3_column_bytes, which suits PtrToString(p, len).
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_text(long stmt, int index);
	/// <summary>
	/// SQLite owns the message string and a later call on the same connection can replace it, so it
	/// is copied at once through PtrToString.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_errmsg(long db);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_errcode(long db);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_extended_errcode(long db);
	/// <summary>
	/// With extended codes on, the low byte still holds the primary code, which is what
	/// SqliteException.DatabaseCorrupted masks for.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_extended_result_codes(long db, int onoff);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_value_text(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_libversion();
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_interrupt(long db);
	/// <summary>
	/// Counts rows changed by the most recent INSERT, UPDATE or DELETE on the connection.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_changes(long db);
	/// <summary>
	/// Sets how long SQLite retries a locked database before returning SQLITE_BUSY.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_busy_timeout(long db, int ms);
	/// <summary>
	/// nTransient is the destructor pointer; SQLITE_TRANSIENT tells SQLite to copy the bytes before
	/// the call returns.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_blob(long stmt, int index, long value, int nSize, long nTransient);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_double(long stmt, int index, double value);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_int(long stmt, int index, int value);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_int64(long stmt, int index, long value);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_null(long stmt, int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_parameter_count(long stmt);
	/// <summary>
	/// strName points to a zero-terminated UTF-8 name that includes its prefix character, such as
	/// ":id".
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_parameter_index(long stmt, long strName);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_column_count(long stmt);
	/// <summary>
	/// Returns 100 (SQLITE_ROW) while rows remain and 101 (SQLITE_DONE) at the end, the two results
	/// Check accepts besides 0.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_step(long stmt);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern double sqlite3_column_double(long stmt, int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_column_int(long stmt, int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_int64(long stmt, int index);
	/// <summary>
	/// The pointer is null for a zero-length blob, and the length comes from sqlite3_column_bytes.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_column_blob(long stmt, int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_column_bytes(long stmt, int index);
	/// <summary>
	/// Returns the storage-class codes that SqliteDataReader switches on.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_column_type(long stmt, int index);
	/// <summary>
	/// The sqlite3_value_* and sqlite3_result_* functions below are for user-defined SQL functions.
	/// They read arguments and set results only inside the callback SQLite invokes.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_value_blob(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_value_bytes(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern double sqlite3_value_double(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_value_int(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_value_int64(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_value_type(long p);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_result_blob(long context, long value, int nSize, long pvReserved);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_result_double(long context, double value);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_result_error(long context, long strErr, int nLen);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_result_int(long context, int value);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_result_int64(long context, long value);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_result_null(long context);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void sqlite3_result_text(long context, long value, int nLen, long pvReserved);
	/// <summary>
	/// Gives each aggregate invocation its own memory block, zeroed on the first call and freed by
	/// SQLite when the aggregate ends.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_aggregate_context(long context, int nBytes);
	/// <summary>
	/// Passing 0 as stmt returns the connection's first prepared statement; each returned pointer
	/// then gives the next, until 0.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_next_stmt(long db, long stmt);
	/// <summary>
	/// sqlite3_config is only accepted before the library is initialized or after it is shut down.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_config(int config, int x, int y);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_memory_used();
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_memory_highwater(int resetFlag);

	/// <summary>
	/// The filename must already be zero-terminated UTF-8, as SqliteConnection.Utf8Z produces. A
	/// vfs of 0 selects the default VFS.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_open_v2(byte[] filename, out long db, int flags, long vfs);
	/// <summary>
	/// A negative nBytes makes SQLite read the SQL up to its NUL. tail receives a pointer to the
	/// first byte past the compiled statement.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_prepare_v2(long db, long sql, int nBytes, out long stmt, out long tail);
	/// <summary>
	/// The explicit byte count means the text needs no terminating NUL.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int sqlite3_bind_text(long stmt, int index, byte[] value, int nBytes, long destructor);
	/// <summary>
	/// Returns the rowid of the most recent successful insert on this connection.
	/// </summary>
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
	internal static extern long sqlite3_last_insert_rowid(long db);

	/// <summary>No locale collations are built into the system library; the built-in ones (BINARY, NOCASE, RTRIM) apply.</summary>
	internal static int RegisterCollations(long db) { return 0; }

	/// <summary>Frees a buffer allocated from the process heap by the marshalling helpers.</summary>
	internal static void FreeBuffer(sbyte* p)
	{
		// A null pointer is ignored, so callers may free without checking. The buffer must have
		// come from Marshal.AllocHGlobal.
		if (p != null)
			Marshal.FreeHGlobal((IntPtr)p);
	}
}

namespace msclr.interop
{
	internal partial class UnmanagedUniString
	{
		/// <summary>
		/// Releases the unmanaged copy of the string held in _ip.
		/// </summary>
		private void FreeString()
		{
			if (_ip != 0)
				Marshal.FreeHGlobal(_ip);
			// Zeroing _ip makes a repeated call skip FreeHGlobal, so the same block is never freed
			// twice.
			_ip = 0;
		}
	}
}
