/*
 * Receives events from the COM latitude/longitude report factory and forwards them to managed
 * delegates. Each event method invokes its public delegate field only when that field is non-null,
 * so an event without a subscriber is ignored.
 */
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _ILatLongReportFactoryEvents_SinkHelper : _ILatLongReportFactoryEvents
    {
        public _ILatLongReportFactoryEvents_NewLatLongReportEventHandler m_NewLatLongReportDelegate;
        
        public _ILatLongReportFactoryEvents_StatusChangedEventHandler m_StatusChangedDelegate;
        
        /// <summary>
        /// m_dwCookie is set to 0 at construction and is not otherwise used in this class.
        /// </summary>
        public int m_dwCookie;
        
        public void NewLatLongReport(DispLatLongReport report)
        {
            if (m_NewLatLongReportDelegate != null)
            {
                // Every handler combined into the delegate runs in order, and a handler's
                // exception escapes this method.
                m_NewLatLongReportDelegate(report);
                return;
            }
        }
        
        public void StatusChanged(uint newStatus)
        {
            if (m_StatusChangedDelegate != null)
            {
                m_StatusChangedDelegate(newStatus);
                return;
            }
        }
        
        /// <summary>
        /// Only code in this assembly can construct a sink, and it starts with both delegates null.
        /// </summary>
        internal _ILatLongReportFactoryEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_NewLatLongReportDelegate = null;
            m_StatusChangedDelegate = null;
        }
    }
}
