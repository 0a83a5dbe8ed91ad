/*
 * Declares the dual COM interface of the latitude/longitude report factory. The flags allow both
 * vtable binding and late binding through IDispatch by the DispIds below.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // 3F0804CB-B114-447D-83DD-390174EBB082
    [Guid("3F0804CB-B114-447D-83DD-390174EBB082")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    [ComImport()]
    public interface ILatLongReportFactory : ILocationReportFactory
    {
        /// <summary>
        /// Omitting the interval in C# passes 0 to the COM object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(1)]
        void ListenForReports(
            [In] uint requestedReportInterval = 0);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(2)]
        void StopListeningForReports();
        
        /// <summary>
        /// The handle is passed by reference as a pointer to a 32-bit value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(6)]
        void RequestPermissions(
            [In] ref uint hWnd);
    }
}
