/*
 * Declares COM interop types for the Windows Location API: report, location, event and power
 * interfaces, the creatable LocationClass, two enums and the structs used as parameters. No
 * managed logic lives here, since each call goes straight to the native object through the
 * runtime. The signatures let a caller create LocationClass, register an ILocationEvents sink for
 * a report type, and read reports that can be cast to ILatLongReport for coordinates. Each
 * report-type argument is a Guid passed by ref, so it marshals as a pointer to the Guid.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LocationApiLib
{
	// TYPE: LocationLib.ILatLongReport
	[Guid("7FED806D-0EF8-4F07-80AC-36A0BEAE3134")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	public interface ILatLongReport : ILocationReport
	{
		#region ILocationReport Implementation
		/// <summary>
		/// The new keyword redeclares the three inherited ILocationReport methods ahead of the
		/// lat/long getters. For a ComImport interface the runtime builds vtable slots from
		/// declaration order, so these must come first and keep the base order, or every later call
		/// reaches the wrong native slot.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		new System.Guid GetSensorID();
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		new _SYSTEMTIME GetTimestamp();
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		new tag_inner_PROPVARIANT GetValue([In] ref _tagpropertykey pKey);
		#endregion

		/// <summary>
		/// The five getters below take the slots after the inherited three, so reordering them
		/// changes which native method each call reaches.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		double GetLatitude();

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		double GetLongitude();

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		double GetErrorRadius();

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		double GetAltitude();

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		double GetAltitudeError();
	}

	// TYPE: LocationLib.ILocation
	[Guid("AB2ECE69-56D9-4F28-B525-DE1B0EE44237")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	public interface ILocation
	{
		/// <summary>
		/// pEvents is marshaled as a COM interface pointer, so the native side can call
		/// OnLocationChanged and OnStatusChanged on it. reportType selects the report kind to
		/// subscribe to, and dwRequestedReportInterval is unsigned.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void RegisterForReport([In] [MarshalAs(UnmanagedType.Interface)] ILocationEvents pEvents, [In] ref System.Guid reportType, [In] uint dwRequestedReportInterval);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void UnregisterForReport([In] ref System.Guid reportType);
		/// <summary>
		/// The result is marshaled as an interface pointer. Casting it to a derived interface such
		/// as ILatLongReport makes the runtime issue a QueryInterface.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[return: MarshalAs(UnmanagedType.Interface)]
		ILocationReport GetReport([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		LOCATION_REPORT_STATUS GetReportStatus([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		uint GetReportInterval([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void SetReportInterval([In] ref System.Guid reportType, [In] uint millisecondsRequested);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		LOCATION_DESIRED_ACCURACY GetDesiredAccuracy([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void SetDesiredAccuracy([In] ref System.Guid reportType, [In] LOCATION_DESIRED_ACCURACY desiredAccuracy);
		/// <summary>
		/// hParent is the wire form of a window handle (_RemotableHandle below). pReportTypes is
		/// passed by ref, so the native side receives its address, and count gives how many Guids
		/// are meant. fModal is an int used as a Win32 BOOL, with 0 meaning false.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void RequestPermissions([In] [ComAliasName("LocationApiLib.wireHWND")] ref _RemotableHandle hParent, [In] ref System.Guid pReportTypes, [In] uint count, [In] int fModal);
	}

	// TYPE: LocationLib.ILocationEvents
	[Guid("CAE02BBF-798B-4508-A207-35A7906DC73D")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	public interface ILocationEvents
	{
		/// <summary>
		/// A managed class implementing this interface and passed to RegisterForReport receives
		/// these calls from native code.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void OnLocationChanged([In] ref System.Guid reportType, [In] [MarshalAs(UnmanagedType.Interface)] ILocationReport pLocationReport);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void OnStatusChanged([In] ref System.Guid reportType, [In] LOCATION_REPORT_STATUS newStatus);
	}

	// TYPE: LocationLib.ILocationPower
	[Guid("193E7729-AB6B-4B12-8617-7596E1BB191C")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	public interface ILocationPower
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void Connect();
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void Disconnect();
	}

	// TYPE: LocationLib.ILocationReport
	[Guid("C8B7F7EE-75D0-4DB9-B62D-7A0F369CA456")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	public interface ILocationReport
	{
		/// <summary>
		/// Base report interface. Its method order defines the first three vtable slots, which
		/// ILatLongReport repeats.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		System.Guid GetSensorID();
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		_SYSTEMTIME GetTimestamp();
		/// <summary>
		/// pKey is passed by ref, so the native side gets a pointer to the key struct. The value
		/// comes back as a raw PROPVARIANT struct that the caller has to interpret.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		tag_inner_PROPVARIANT GetValue([In] ref _tagpropertykey pKey);
	}

	// TYPE: LocationLib.LOCATION_DESIRED_ACCURACY
	public enum LOCATION_DESIRED_ACCURACY
	{
		/// <summary>
		/// These values cross the interop boundary as plain integers, so renumbering them would
		/// change their meaning on the native side.
		/// </summary>
		LOCATION_DESIRED_ACCURACY_DEFAULT = 0,
		LOCATION_DESIRED_ACCURACY_HIGH = 1,
	}

	// TYPE: LocationLib.LOCATION_REPORT_STATUS
	public enum LOCATION_REPORT_STATUS
	{
		/// <summary>
		/// Numeric values are passed to and from native code unchanged, so they must keep these
		/// numbers.
		/// </summary>
		REPORT_NOT_SUPPORTED = 0,
		REPORT_ERROR = 1,
		REPORT_ACCESS_DENIED = 2,
		REPORT_INITIALIZING = 3,
		REPORT_RUNNING = 4,
	}

	// TYPE: LocationLib.Location
	// FLAGS (2) CanCreate
	[Guid("E5B8E079-EE6D-4E33-A438-C87F2E959254")]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComImport]
	public class LocationClass :
		ILocation,
		Location,
		ILocationPower
	{
		#region ILocation Implementation

		/// <summary>
		/// These extern members have no body; the runtime routes each call through the matching
		/// interface on the created COM object. Because the class is ComImport with FCanCreate, new
		/// LocationClass() creates the native object from the class Guid.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void RegisterForReport([In] [MarshalAs(UnmanagedType.Interface)] ILocationEvents pEvents, [In] ref System.Guid reportType, [In] uint dwRequestedReportInterval);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void UnregisterForReport([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ILocationReport GetReport([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern LOCATION_REPORT_STATUS GetReportStatus([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern uint GetReportInterval([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void SetReportInterval([In] ref System.Guid reportType, [In] uint millisecondsRequested);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern LOCATION_DESIRED_ACCURACY GetDesiredAccuracy([In] ref System.Guid reportType);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void SetDesiredAccuracy([In] ref System.Guid reportType, [In] LOCATION_DESIRED_ACCURACY desiredAccuracy);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void RequestPermissions([In] [ComAliasName("LocationApiLib.wireHWND")] ref _RemotableHandle hParent, [In] ref System.Guid pReportTypes, [In] uint count, [In] int fModal);


		#endregion

		#region ILocationPower Implementation
		/// <summary>
		/// ILocationPower calls are routed the same way, through a QueryInterface for that
		/// interface on the same object.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void Connect();
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void Disconnect();
		#endregion
	}

	/// <summary>
	/// Sequential layout with Pack 4 keeps fContext before the handle union, with native alignment.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 0x4)]
	public struct _RemotableHandle
	{
		public int fContext;
		public __MIDL_IWinTypes_0009 u;
	}

	/// <summary>
	/// Eight 16-bit fields in sequence make 16 bytes in all. Pack 2 lets no padding fall between
	/// them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 0x2)]
	public struct _SYSTEMTIME
	{
		public ushort wYear;
		public ushort wMonth;
		public ushort wDayOfWeek;
		public ushort wDay;
		public ushort wHour;
		public ushort wMinute;
		public ushort wSecond;
		public ushort wMilliseconds;
	}

	/// <summary>
	/// Both fields sit at offset 0 and share the same four bytes, so writing one overwrites the
	/// other.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 0x4)]
	public struct __MIDL_IWinTypes_0009
	{
		[FieldOffset(0x0)] public int hInproc;
		[FieldOffset(0x0)] public int hRemote;
	}

}
