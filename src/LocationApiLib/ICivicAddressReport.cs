/*
 * Declares the vtable-bound COM interface for a street-address report. It derives from IUnknown
 * only, so the runtime calls its methods by slot position. The order of declarations must
 * therefore match the native interface exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // C0B19F70-4ADF-445D-87F2-CAD8FD711792
    [Guid("C0B19F70-4ADF-445D-87F2-CAD8FD711792")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport()]
    public interface ICivicAddressReport : ILocationReport
    {
        /// <summary>
        /// COM interop does not carry a base interface's slots into a derived one. Any members of
        /// ILocationReport must therefore be redeclared here in their native order. That is why
        /// these three come ahead of the address getters.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        Guid GetSensorID();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        _SYSTEMTIME GetTimestamp();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        tag_inner_PROPVARIANT GetValue(
            [In] ref _tagpropertykey pKey);
        
        /// <summary>
        /// The getters return BSTRs as managed strings. A failure HRESULT is thrown as an exception
        /// instead of being returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetAddressLine1();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetAddressLine2();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCity();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetStateProvince();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPostalCode();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCountryRegion();
        
        /// <summary>
        /// The detail level is returned as a plain uint with no enum mapping.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        uint GetDetailLevel();
    }
}
