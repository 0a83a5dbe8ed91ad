namespace MobileCrm.Model
{
    /// <summary>
    ///   State for service appointment.
    /// </summary>
    public enum ServiceAppointmentState
    {
        /// <summary>
        /// State is a separate code set from status, and each state allows only some statuses.
        /// </summary>
        Open = 0,
        Closed = 1,
        Canceled = 2,
        Scheduled = 3
    }
}
