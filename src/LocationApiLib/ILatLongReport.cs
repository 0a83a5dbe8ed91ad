/*
 * Declares the vtable-bound COM interface for a latitude/longitude report. The three shared report
 * members come first, followed by five getters that each return a double. Slot order must match
 * the native interface.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // 7FED806D-0EF8-4F07-80AC-36A0BEAE3134
    [Guid("7FED806D-0EF8-4F07-80AC-36A0BEAE3134")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport()]
    public interface ILatLongReport : ILocationReport
    {
        /// <summary>
        /// Interop does not inherit base slots, so these three shared members are declared here and
        /// must stay first.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        Guid GetSensorID();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        _SYSTEMTIME GetTimestamp();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        tag_inner_PROPVARIANT GetValue(
            [In] ref _tagpropertykey pKey);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        double GetLatitude();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        double GetLongitude();
        
        /// <summary>
        /// Each of these getters is a separate call to the COM object. Reading position, radius and
        /// altitude therefore takes several round trips.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        double GetErrorRadius();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        double GetAltitude();
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        double GetAltitudeError();
    }
}
