/*
 * Exposes SQLite entry points as static methods on UnsafeNativeMethods, most of which forward
 * straight to SqliteNative with database handles, statement handles and string addresses carried
 * as long values. Around that surface sit interop helpers and runtime support types. In
 * msclr.interop, UnmanagedUniString copies a managed string into a UTF-16 global allocation,
 * UnmanagedBuffer releases its buffer through SqliteNative.FreeBuffer, and marshal_context
 * disposes the IDisposable entries in its clean-up list when it is disposed. ModuleUninitializer
 * is a process-wide stack of handlers, filled through AddHandler under a shared lock and run when
 * the application domain unloads or the process exits. The trailing structs are fixed-size opaque
 * blocks whose size is set only by StructLayout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace vc.cppcli
{
	namespace modopts
	{
		internal class ThisPointer
		{
		}
	}
}

namespace Mono.Data.Sqlite3
{
	/// <summary>
	/// Arguments and results pass through unchanged; a long returned from a text or name function
	/// is a native address rather than a managed string, so the caller converts it.
	/// </summary>
	public class UnsafeNativeMethods
	{
		public static int sqlite3_threadsafe() { return SqliteNative.sqlite3_threadsafe(); }
		public static long sqlite3_compileoption_get(int i) { return SqliteNative.sqlite3_compileoption_get(i); }
		public static int sqlite3_close(long db) { return SqliteNative.sqlite3_close(db); }
		public static int sqlite3_close_v2(long db) { return SqliteNative.sqlite3_close_v2(db); }
		public static int sqlite3_finalize(long stmt) { return SqliteNative.sqlite3_finalize(stmt); }
		public static void sqlite3_free(long p) { SqliteNative.sqlite3_free(p); }
		public static long sqlite3_sql(long stmt) { return SqliteNative.sqlite3_sql(stmt); }
		public static int sqlite3_get_autocommit(long db) { return SqliteNative.sqlite3_get_autocommit(db); }
		public static int sqlite3_reset(long stmt) { return SqliteNative.sqlite3_reset(stmt); }
		public static long sqlite3_bind_parameter_name(long stmt, int index) { return SqliteNative.sqlite3_bind_parameter_name(stmt, index); }
		public static long sqlite3_column_database_name(long stmt, int index) { return SqliteNative.sqlite3_column_database_name(stmt, index); }
		public static long sqlite3_column_decltype(long stmt, int index) { return SqliteNative.sqlite3_column_decltype(stmt, index); }
		public static long sqlite3_column_name(long stmt, int index) { return SqliteNative.sqlite3_column_name(stmt, index); }
		public static long sqlite3_column_origin_name(long stmt, int index) { return SqliteNative.sqlite3_column_origin_name(stmt, index); }
		public static long sqlite3_column_table_name(long stmt, int index) { return SqliteNative.sqlite3_column_table_name(stmt, index); }
		public static long sqlite3_column_text(long stmt, int index) { return SqliteNative.sqlite3_column_text(stmt, index); }
		public static long sqlite3_errmsg(long db) { return SqliteNative.sqlite3_errmsg(db); }
		public static int sqlite3_errcode(long db) { return SqliteNative.sqlite3_errcode(db); }
		public static int sqlite3_extended_errcode(long db) { return SqliteNative.sqlite3_extended_errcode(db); }
		/// <summary>
		/// A nonzero onoff switches the connection to extended result codes, which
		/// sqlite3_extended_errcode then reports in full.
		/// </summary>
		public static int sqlite3_extended_result_codes(long db, int onoff) { return SqliteNative.sqlite3_extended_result_codes(db, onoff); }
		public static long sqlite3_value_text(long p) { return SqliteNative.sqlite3_value_text(p); }
		public static long sqlite3_libversion() { return SqliteNative.sqlite3_libversion(); }
		public static void sqlite3_interrupt(long db) { SqliteNative.sqlite3_interrupt(db); }
		public static int sqlite3_changes(long db) { return SqliteNative.sqlite3_changes(db); }
		public static int sqlite3_busy_timeout(long db, int ms) { return SqliteNative.sqlite3_busy_timeout(db, ms); }
		/// <summary>
		/// The last argument is the destructor value SQLite receives with the bytes; for example
		/// SQLITE_TRANSIENT makes SQLite copy the blob before the call returns, so the caller may
		/// release its buffer immediately.
		/// </summary>
		public static int sqlite3_bind_blob(long stmt, int index, long value, int nSize, long nTransient) { return SqliteNative.sqlite3_bind_blob(stmt, index, value, nSize, nTransient); }
		public static int sqlite3_bind_double(long stmt, int index, double value) { return SqliteNative.sqlite3_bind_double(stmt, index, value); }
		public static int sqlite3_bind_int(long stmt, int index, int value) { return SqliteNative.sqlite3_bind_int(stmt, index, value); }
		public static int sqlite3_bind_int64(long stmt, int index, long value) { return SqliteNative.sqlite3_bind_int64(stmt, index, value); }
		public static int sqlite3_bind_null(long stmt, int index) { return SqliteNative.sqlite3_bind_null(stmt, index); }
		public static int sqlite3_bind_parameter_count(long stmt) { return SqliteNative.sqlite3_bind_parameter_count(stmt); }
		public static int sqlite3_bind_parameter_index(long stmt, long strName) { return SqliteNative.sqlite3_bind_parameter_index(stmt, strName); }
		public static int sqlite3_column_count(long stmt) { return SqliteNative.sqlite3_column_count(stmt); }
		public static int sqlite3_step(long stmt) { return SqliteNative.sqlite3_step(stmt); }
		public static double sqlite3_column_double(long stmt, int index) { return SqliteNative.sqlite3_column_double(stmt, index); }
		public static int sqlite3_column_int(long stmt, int index) { return SqliteNative.sqlite3_column_int(stmt, index); }
		public static long sqlite3_column_int64(long stmt, int index) { return SqliteNative.sqlite3_column_int64(stmt, index); }
		public static long sqlite3_column_blob(long stmt, int index) { return SqliteNative.sqlite3_column_blob(stmt, index); }
		public static int sqlite3_column_bytes(long stmt, int index) { return SqliteNative.sqlite3_column_bytes(stmt, index); }
		public static int sqlite3_column_type(long stmt, int index) { return SqliteNative.sqlite3_column_type(stmt, index); }
		public static long sqlite3_value_blob(long p) { return SqliteNative.sqlite3_value_blob(p); }
		public static int sqlite3_value_bytes(long p) { return SqliteNative.sqlite3_value_bytes(p); }
		public static double sqlite3_value_double(long p) { return SqliteNative.sqlite3_value_double(p); }
		public static int sqlite3_value_int(long p) { return SqliteNative.sqlite3_value_int(p); }
		public static long sqlite3_value_int64(long p) { return SqliteNative.sqlite3_value_int64(p); }
		public static int sqlite3_value_type(long p) { return SqliteNative.sqlite3_value_type(p); }
		public static void sqlite3_result_blob(long context, long value, int nSize, long pvReserved) { SqliteNative.sqlite3_result_blob(context, value, nSize, pvReserved); }
		public static void sqlite3_result_double(long context, double value) { SqliteNative.sqlite3_result_double(context, value); }
		public static void sqlite3_result_error(long context, long strErr, int nLen) { SqliteNative.sqlite3_result_error(context, strErr, nLen); }
		public static void sqlite3_result_int(long context, int value) { SqliteNative.sqlite3_result_int(context, value); }
		public static void sqlite3_result_int64(long context, long value) { SqliteNative.sqlite3_result_int64(context, value); }
		public static void sqlite3_result_null(long context) { SqliteNative.sqlite3_result_null(context); }
		public static void sqlite3_result_text(long context, long value, int nLen, long pvReserved) { SqliteNative.sqlite3_result_text(context, value, nLen, pvReserved); }
		/// <summary>
		/// SQLite allocates nBytes of zeroed memory on the first call for a given aggregate and
		/// returns that same block on later calls, so per-group state survives between step and
		/// final callbacks.
		/// </summary>
		public static long sqlite3_aggregate_context(long context, int nBytes) { return SqliteNative.sqlite3_aggregate_context(context, nBytes); }
		/// <summary>
		/// Passing 0 as stmt yields the first prepared statement on db; feeding each result back in
		/// walks the list until 0 is returned.
		/// </summary>
		public static long sqlite3_next_stmt(long db, long stmt) { return SqliteNative.sqlite3_next_stmt(db, stmt); }
		public static int sqlite3_config(int config, int x, int y) { return SqliteNative.sqlite3_config(config, x, y); }
		public static int RegisterCollations(long db) { return SqliteNative.RegisterCollations(db); }
		public static int sqlite3_config_log(int param1, long func, long param2) { return 0; }
		public static long sqlite3_memory_used() { return SqliteNative.sqlite3_memory_used(); }
		/// <summary>
		/// A nonzero resetFlag resets the high-water mark to current usage after the old value is
		/// read and returned.
		/// </summary>
		public static long sqlite3_memory_highwater(int resetFlag) { return SqliteNative.sqlite3_memory_highwater(resetFlag); }
	}
}

namespace msclr.interop
{
	internal class context_node_base
	{
		/// <summary>
		/// Static, so one value is shared by every derived helper rather than held per instance.
		/// </summary>
		public static bool _Needs_Context = true;
	}

	internal class UnmanagedBuffer : context_node_base, IDisposable
	{
		private unsafe sbyte* _ptr;

		private unsafe void DestroyBuffer()
		{
			SqliteNative.FreeBuffer(_ptr);
		}

		private unsafe void FinalizeBuffer()
		{
			SqliteNative.FreeBuffer(_ptr);
		}

		/// <summary>
		/// Both branches end in the same SqliteNative.FreeBuffer call on _ptr, so the disposing
		/// flag does not change the outcome; FinalizeBuffer is only the non-disposing route to it.
		/// </summary>
		protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				SqliteNative.FreeBuffer(_ptr);
			}
			else
			{
				FinalizeBuffer();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Stops the garbage collector from running a finalizer for an object whose memory has
			// already been released.
			GC.SuppressFinalize(this);
		}
	}

	internal partial class UnmanagedUniString : context_node_base, IDisposable
	{
		private nint _ip;

		/// <summary>
		/// Copies _from_object into a new global block of null-terminated UTF-16 characters and
		/// writes its address through _to_object, so the caller's pointer stays valid until this
		/// object releases it; for a null string StringToHGlobalUni returns zero and the caller
		/// receives a null pointer.
		/// </summary>
		public unsafe UnmanagedUniString(char** _to_object, string _from_object)
		{
			_ip = Marshal.StringToHGlobalUni(_from_object);
			*_to_object = (char*)_ip;
		}

		private void DestroyString()
		{
			FreeString();
		}

		/// <summary>
		/// Calls FreeString whether or not disposing is set, unlike marshal_context, which acts
		/// only on an explicit dispose.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			FreeString();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class marshal_context : IDisposable
	{
		/// <summary>
		/// Objects to release when the context is disposed; entries that are not IDisposable stay
		/// in the list but are ignored by ReleaseAll.
		/// </summary>
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		/// <summary>
		/// Walks the list from first to last, so entries are disposed in the order they were added.
		/// </summary>
		private void ReleaseAll()
		{
			foreach (object item in _clean_up_list)
			{
				IDisposable disposable = item as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		/// <summary>
		/// With disposing false nothing is released, since during finalization the listed objects
		/// may already have been finalized themselves.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseAll();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public class ContextScope
		{
		}
	}
}

namespace CrtImplementationDetails
{
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public ModuleLoadException(string message) : base(message)
		{
		}
	}

	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		/// <summary>
		/// ToString fills placeholder 0 with the runtime type, 1 with the message, 2 with the
		/// primary (inner) exception and 3 with the nested one, each exception framed by start and
		/// end marker lines.
		/// </summary>
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
		private Exception nestedException;

		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// Reads back the value GetObjectData stores under the same key; if the two key strings
			// differ, GetValue throws during deserialization.
			NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
		}

		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
		{
			NestedException = nestedException;
		}

		public Exception NestedException {
			get { return nestedException; }
			set { nestedException = value; }
		}

		public override string ToString()
		{
			// A missing exception becomes an empty string so the format always gets four
			// arguments; with no nested exception, the nested section prints with nothing between
			// its markers.
			string inner = InnerException != null ? InnerException.ToString() : string.Empty;
			string nested = NestedException != null ? NestedException.ToString() : string.Empty;
			return string.Format(formatString, GetType(), Message ?? string.Empty, inner, nested);
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Base data is written first so the standard exception fields travel with the added
			// NestedException entry.
			base.GetObjectData(info, context);
			info.AddValue("NestedException", NestedException, typeof(Exception));
		}
	}

	internal class ModuleUninitializer : Stack
	{
		/// <summary>
		/// One lock guards the stack for both AddHandler and the unload callback, so registration
		/// cannot interleave with the handler walk.
		/// </summary>
		private static object @lock;
		internal static readonly ModuleUninitializer _ModuleUninitializer;

		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			// The ref overload of Monitor.Enter sets lockTaken only once the lock is held, so the
			// finally block exits only a lock that was actually acquired.
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				Monitor.Enter(@lock, ref lockTaken);
				// Prepares the handler in advance so it can be invoked inside the constrained
				// region at unload time.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{
			// The lock is created before the singleton, so it already exists when AddHandler is
			// first reached through _ModuleUninitializer.
			@lock = new object();
			_ModuleUninitializer = new ModuleUninitializer();
		}

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			// The same delegate is attached to DomainUnload and ProcessExit, so whichever event is
			// raised runs the registered handlers.
			EventHandler handler = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += handler;
			AppDomain.CurrentDomain.ProcessExit += handler;
		}

		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				Monitor.Enter(@lock, ref lockTaken);
				// Stack enumeration runs from the newest push to the oldest, so handlers execute
				// in reverse registration order: after AddHandler(A) then AddHandler(B), B runs
				// before A. Handlers are not popped, and a handler that throws ends the loop while
				// the finally block still releases the lock.
				foreach (EventHandler handler in this)
				{
					handler(source, arguments);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}
	}
}

/// <summary>
/// The size comes only from StructLayout: 28 bytes, of which the single int covers the first 4 and
/// the rest is padding that managed code cannot reach by name.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct FixedBlock28
{
	private int _data;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
	private long _data;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct __std_exception_data
{
	private long _data;
}
/// <summary>
/// Marked UnsafeValueType as well, so the runtime treats the 36-byte block as one that may be
/// written through pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
[NativeCppClass]
internal struct _s__CatchableType
{
	private int _data;
}
[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
[NativeCppClass]
internal struct _s__RTTIBaseClassDescriptor
{
	private int _data;
}
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct _s__RTTIClassHierarchyDescriptor
{
	private int _data;
}
[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct _s__RTTICompleteObjectLocator2
{
	private int _data;
}
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct _s__ThrowInfo
{
	private int _data;
}
namespace CrtImplementationDetails
{
	/// <summary>
	/// Eight bytes, exactly the size of its one long field.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct LanguageSupport
	{
		private long _data;
	}
}
namespace std
{
	/// <summary>
	/// 24 bytes, of which the long field covers only the first 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct exception
	{
		private long _data;
	}
}
