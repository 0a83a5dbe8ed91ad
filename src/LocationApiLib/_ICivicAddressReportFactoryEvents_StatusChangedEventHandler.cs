// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
namespace LocationApiLib
{
    public delegate void _ICivicAddressReportFactoryEvents_StatusChangedEventHandler(uint newStatus);
}
