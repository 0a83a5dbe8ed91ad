// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("16EE6CB7-AB3C-424B-849F-269BE551FCBC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComImport()]
    public interface _ILatLongReportFactoryEvents
    {
        [DispId(1)]
        void NewLatLongReport([In, MarshalAs(UnmanagedType.IDispatch)] DispLatLongReport report);

        [DispId(2)]
        void StatusChanged([In] uint newStatus);
    }
}
