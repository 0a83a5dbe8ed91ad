/*
 * Names service appointment status codes 1 to 10. No member holds 0 or 5, so casting either gives
 * an unnamed value.
 */
namespace MobileCrm.Model
{
    /// <summary>
    ///   Service appointment status.
    /// </summary>
    public enum ServiceAppointmentStatus
    {
        Requested = 1,
        Tentative = 2,
        Pending = 3,
        Reserved = 4,
        InProgress = 6,
        Arrived = 7,
        Completed = 8,
        Canceled = 9,
        NoShow = 10
    }
}
