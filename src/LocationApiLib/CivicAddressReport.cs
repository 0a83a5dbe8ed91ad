// Stand-in for a type of the Windows Location API type library (a COM device interface not present here):
// the coclass interface that "new CivicAddressReport()" creates.
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("D39E7BDD-7D05-46B8-8721-80CF035F57D7")]
    [CoClass(typeof(CivicAddressReportClass))]
    [ComImport()]
    public interface CivicAddressReport : ICivicAddressReport
    {
    }
}
