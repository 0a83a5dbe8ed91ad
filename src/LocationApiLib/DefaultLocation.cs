// Stand-in for a type of the Windows Location API type library (a COM device interface not present here):
// the coclass interface that "new DefaultLocation()" creates.
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("A65AF77E-969A-4A2E-8ACA-33BB7CBB1235")]
    [CoClass(typeof(DefaultLocationClass))]
    [ComImport()]
    public interface DefaultLocation : IDefaultLocation
    {
    }
}
