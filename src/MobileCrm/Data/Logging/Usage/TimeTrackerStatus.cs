/*
 * States a time tracker reports through its Status property.
 */
namespace MobileCrm.Data.Logging.Usage;

public enum TimeTrackerStatus
{
    Initialized,
    Started,
    Stopped,
    Cancelled
}
