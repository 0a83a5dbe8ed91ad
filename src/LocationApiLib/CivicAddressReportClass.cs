/*
 * Wraps a COM location report that carries a street address so managed code can read its fields as
 * ordinary method calls. Each method is an extern with no managed body. The runtime forwards each
 * call to the underlying COM object, returns the native retval as the method result, and turns a
 * failing HRESULT into an exception. ClassInterfaceType.None gives the class no interface of its
 * own, so callers reach it through ICivicAddressReport or CivicAddressReport.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // D39E7BDD-7D05-46B8-8721-80CF035F57D7
    [Guid("D39E7BDD-7D05-46B8-8721-80CF035F57D7")]
    [ComImport()]
    [ClassInterface(ClassInterfaceType.None)]
    public class CivicAddressReportClass : ICivicAddressReport, CivicAddressReport
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern Guid GetSensorID();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern _SYSTEMTIME GetTimestamp();
        
        /// <summary>
        /// The key struct goes by reference because the native method takes a pointer to it. The
        /// property value comes back as the PROPVARIANT struct for the caller to interpret.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern tag_inner_PROPVARIANT GetValue(
            [In] ref _tagpropertykey pKey);
        
        /// <summary>
        /// Each string getter marshals a BSTR: the runtime builds a managed string from it and
        /// frees the native one, and a null BSTR comes back as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetAddressLine1();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetAddressLine2();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetCity();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetStateProvince();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetPostalCode();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetCountryRegion();
        
        /// <summary>
        /// The detail level comes back as a raw uint, and no enum maps its values here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern uint GetDetailLevel();
    }
}
