/*
 * Receives events from the COM street-address report factory and forwards them to managed
 * delegates. It implements the event interface with one method per event. Each method calls its
 * matching public delegate field when that field is set and otherwise does nothing, so an event
 * with no subscriber is dropped.
 */
using System.Runtime.InteropServices;

namespace LocationApiLib
{
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _ICivicAddressReportFactoryEvents_SinkHelper : _ICivicAddressReportFactoryEvents
    {
        public _ICivicAddressReportFactoryEvents_NewCivicAddressReportEventHandler m_NewCivicAddressReportDelegate;
        
        public _ICivicAddressReportFactoryEvents_StatusChangedEventHandler m_StatusChangedDelegate;
        
        /// <summary>
        /// m_dwCookie starts at 0 and is not read or changed anywhere else in this class.
        /// </summary>
        public int m_dwCookie;
        
        public void NewCivicAddressReport(DispCivicAddressReport report)
        {
            if (m_NewCivicAddressReportDelegate != null)
            {
                // Invoking the delegate runs every handler combined into it, in order. An
                // exception from a handler propagates out of this method.
                m_NewCivicAddressReportDelegate(report);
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
        /// The internal constructor means only code in this assembly can create a sink, and each
        /// sink starts with no handlers.
        /// </summary>
        internal _ICivicAddressReportFactoryEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_NewCivicAddressReportDelegate = null;
            m_StatusChangedDelegate = null;
        }
    }
}
