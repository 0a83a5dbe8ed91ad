/*
 * Declares the main IUnknown-based COM location interface. Through it a caller registers an
 * ILocationEvents sink for a report type, reads the latest report, its status, interval and
 * desired accuracy, changes interval and accuracy, and requests permission. Every method takes the
 * report type as a GUID by reference, matching a native pointer parameter. The runtime binds by
 * slot, so declaration order must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // AB2ECE69-56D9-4F28-B525-DE1B0EE44237
    [Guid("AB2ECE69-56D9-4F28-B525-DE1B0EE44237")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport()]
    public interface ILocation
    {
        /// <summary>
        /// pEvents is marshaled as an interface pointer. A managed ILocationEvents implementation
        /// is therefore exposed to the COM side, which can then call its methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RegisterForReport(
            [In, MarshalAs(UnmanagedType.Interface)] 
            ILocationEvents pEvents,
            [In] ref Guid reportType,
            [In] uint dwRequestedReportInterval);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void UnregisterForReport(
            [In] ref Guid reportType);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ILocationReport GetReport(
            [In] ref Guid reportType);
        
        /// <summary>
        /// The status returns as the LOCATION_REPORT_STATUS enum rather than a raw integer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        LOCATION_REPORT_STATUS GetReportStatus(
            [In] ref Guid reportType);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        uint GetReportInterval(
            [In] ref Guid reportType);
        
        /// <summary>
        /// The interval is an unsigned 32-bit value, so negative values cannot be expressed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetReportInterval(
            [In] ref Guid reportType,
            [In] uint millisecondsRequested);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        LOCATION_DESIRED_ACCURACY GetDesiredAccuracy(
            [In] ref Guid reportType);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetDesiredAccuracy(
            [In] ref Guid reportType,
            [In] LOCATION_DESIRED_ACCURACY desiredAccuracy);
        
        /// <summary>
        /// hParent is a remotable handle struct passed by reference, and count accompanies
        /// pReportTypes. fModal goes as a 32-bit int rather than a bool, so no bool marshaling
        /// applies.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RequestPermissions(
            [In, ComAliasName("LocationApiLib.wireHWND")] ref _RemotableHandle hParent,
            [In] ref Guid pReportTypes,
            [In] uint count,
            [In] int fModal);
    }
}
