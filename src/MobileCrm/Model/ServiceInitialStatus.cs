namespace MobileCrm.Model
{
    /// <summary>
    ///   Initial status for service appointment.
    /// </summary>
    public enum ServiceInitialStatus
    {
        /// <summary>
        /// This list holds the same codes as ServiceAppointmentStatus, and the two must be kept in
        /// step.
        /// </summary>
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
