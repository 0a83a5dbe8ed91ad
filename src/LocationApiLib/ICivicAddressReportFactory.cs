/*
 * Declares the dual COM interface of the street-address report factory. The TypeLibType flags mark
 * it dual and dispatchable, so clients can bind by vtable or late through IDispatch using the
 * DispIds below.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // BF773B93-C64F-4BEE-BEB2-67C0B8DF66E0
    [Guid("BF773B93-C64F-4BEE-BEB2-67C0B8DF66E0")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    [ComImport()]
    public interface ICivicAddressReportFactory : ILocationReportFactory
    {
        /// <summary>
        /// Omitting the argument in C# sends 0 to the COM object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(1)]
        void ListenForReports(
            [In] uint requestedReportInterval = 0);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(2)]
        void StopListeningForReports();
        
        /// <summary>
        /// The window handle goes by reference, so the native side receives a pointer to a 32-bit
        /// value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(6)]
        void RequestPermissions(
            [In] ref uint hWnd);
    }
}
