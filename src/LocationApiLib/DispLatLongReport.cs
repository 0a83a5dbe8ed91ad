// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("8AE32723-389B-4A11-9957-5BDD48FC9617")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface DispLatLongReport
    {
    }
}
