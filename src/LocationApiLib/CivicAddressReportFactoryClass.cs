/*
 * Creatable COM factory for street-address reports that also raises events. ComSourceInterfaces
 * names the event interface, and implementing _ICivicAddressReportFactoryEvents_Event lets managed
 * code subscribe with ordinary C# events. Each method call is forwarded by the runtime to the COM
 * object.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // 2A11F42C-3E81-4AD4-9CBE-45579D89671A
    [Guid("2A11F42C-3E81-4AD4-9CBE-45579D89671A")]
    [ComImport()]
    [ComSourceInterfaces("LocationApiLib._ICivicAddressReportFactoryEvents\0\0")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class CivicAddressReportFactoryClass : ICivicAddressReportFactory, CivicAddressReportFactory, _ICivicAddressReportFactoryEvents_Event
    {
        /// <summary>
        /// The default of 0 lets C# callers omit the interval, and the COM object then receives 0.
        /// DispId fixes the member number used for late-bound calls through IDispatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(1)]
        public virtual extern void ListenForReports(
            [In] uint requestedReportInterval = 0);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(2)]
        public virtual extern void StopListeningForReports();
        
        /// <summary>
        /// The handle goes by reference, so the COM side receives a pointer to a 32-bit value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(6)]
        public virtual extern void RequestPermissions(
            [In] ref uint hWnd);
    }
}
