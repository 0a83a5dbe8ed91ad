// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("C96039FF-72EC-4617-89BD-84D88BEDC722")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComImport()]
    public interface _ICivicAddressReportFactoryEvents
    {
        [DispId(1)]
        void NewCivicAddressReport([In, MarshalAs(UnmanagedType.IDispatch)] DispCivicAddressReport report);

        [DispId(2)]
        void StatusChanged([In] uint newStatus);
    }
}
