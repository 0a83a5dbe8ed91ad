// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
using System;
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }
}
