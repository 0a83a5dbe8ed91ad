// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("16FF1A34-9E30-42C3-B44D-E22513B5767A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface DispCivicAddressReport
    {
    }
}
