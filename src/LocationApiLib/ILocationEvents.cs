/*
 * Callback interface that managed code implements and hands to ILocation.RegisterForReport. The
 * COM side calls it with a report type plus either a new report or a new status.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // CAE02BBF-798B-4508-A207-35A7906DC73D
    [Guid("CAE02BBF-798B-4508-A207-35A7906DC73D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport()]
    public interface ILocationEvents
    {
        /// <summary>
        /// The report arrives as an interface pointer. The slot order of the two methods must match
        /// the native interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnLocationChanged(
            [In] ref Guid reportType,
            [In, MarshalAs(UnmanagedType.Interface)] 
            ILocationReport pLocationReport);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnStatusChanged(
            [In] ref Guid reportType,
            [In] LOCATION_REPORT_STATUS newStatus);
    }
}
