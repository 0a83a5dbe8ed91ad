/*
 * Gives CriticalHandle a Close extension that only disposes the handle.
 */
using System.Runtime.InteropServices;

namespace System;

public static class CriticalHandleEx
{
    public static void Close(this CriticalHandle handle)
    {
        handle.Dispose();
    }
}
