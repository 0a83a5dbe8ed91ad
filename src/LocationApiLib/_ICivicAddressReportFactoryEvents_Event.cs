// Stand-in for a type of the Windows Location API type library (a COM device interface not present here).
// The device events are not raised here: no location source reports a position.
namespace LocationApiLib
{
    public interface _ICivicAddressReportFactoryEvents_Event
    {
    }
}
