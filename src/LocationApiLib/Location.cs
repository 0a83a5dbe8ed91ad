// Stand-in for a type of the Windows Location API type library (a COM device interface not present here):
// the coclass interface that "new Location()" creates.
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [Guid("AB2ECE69-56D9-4F28-B525-DE1B0EE44237")]
    [CoClass(typeof(LocationClass))]
    [ComImport()]
    public interface Location : ILocation
    {
    }
}
