/*
 * Creatable COM class whose two extern methods pass a report, keyed by a report-type GUID, to and
 * from the COM object through IDefaultLocation. Calling new DefaultLocationClass() creates that
 * object from the class GUID.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace LocationApiLib
{
    // 8B7FBFE0-5CD7-494A-AF8C-283A65707506
    [Guid("8B7FBFE0-5CD7-494A-AF8C-283A65707506")]
    [ComImport()]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class DefaultLocationClass : IDefaultLocation, DefaultLocation
    {
        /// <summary>
        /// The report is marshaled as an interface pointer, so any object implementing
        /// ILocationReport can be passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetReport(
            [In] ref Guid reportType,
            [In, MarshalAs(UnmanagedType.Interface)] 
            ILocationReport pLocationReport);
        
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern ILocationReport GetReport(
            [In] ref Guid reportType);
    }
}
