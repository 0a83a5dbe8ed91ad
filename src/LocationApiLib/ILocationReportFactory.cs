// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("2DAEC322-90B2-47E4-BB08-0DA841935A6B")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    [ComImport()]
    public interface ILocationReportFactory
    {
    }
}
