/*
 * IUnknown-based COM interface that sets and gets a location report keyed by a report-type GUID.
 * Methods are bound by vtable slot, so SetReport must stay before GetReport.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // A65AF77E-969A-4A2E-8ACA-33BB7CBB1235
    [Guid("A65AF77E-969A-4A2E-8ACA-33BB7CBB1235")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport()]
    public interface IDefaultLocation
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetReport(
            [In] ref Guid reportType,
            [In, MarshalAs(UnmanagedType.Interface)] 
            ILocationReport pLocationReport);
        
        /// <summary>
        /// The GUID goes by reference to match the native pointer parameter. The result returns as
        /// an interface pointer wrapped for managed use.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ILocationReport GetReport(
            [In] ref Guid reportType);
    }
}
