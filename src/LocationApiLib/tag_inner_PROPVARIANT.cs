// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
using System;
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct tag_inner_PROPVARIANT
    {
        public ushort vt;
        public byte wReserved1;
        public byte wReserved2;
        public uint wReserved3;
        public IntPtr value;
        public IntPtr value2;
    }
}
