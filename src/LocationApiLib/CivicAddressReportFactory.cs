// Stand-in for a type of the Windows Location API type library (a COM device interface not present here):
// the coclass interface that "new CivicAddressReportFactory()" creates.
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("BF773B93-C64F-4BEE-BEB2-67C0B8DF66E0")]
    [CoClass(typeof(CivicAddressReportFactoryClass))]
    [ComImport()]
    public interface CivicAddressReportFactory : ICivicAddressReportFactory, _ICivicAddressReportFactoryEvents_Event
    {
    }
}
