/*
 * Declares an IUnknown-based COM enumerator over tagSTATSTG entries. It is bound by vtable slot
 * order: RemoteNext, Skip, Reset, Clone.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000000D-0000-0000-C000-000000000046")]
    [ComImport()]
    public interface IEnumSTATSTG
    {
        /// <summary>
        /// Requests celt entries. Fetched data comes back through rgelt, and the number actually
        /// fetched comes back through pceltFetched.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RemoteNext(
            [In] uint celt,
            out tagSTATSTG rgelt,
            out uint pceltFetched);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Skip(
            [In] uint celt);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Reset();
        
        /// <summary>
        /// Clone hands back a new enumerator through an out parameter instead of a return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Clone(
            [MarshalAs(UnmanagedType.Interface)] 
            out IEnumSTATSTG ppenum);
    }
}
