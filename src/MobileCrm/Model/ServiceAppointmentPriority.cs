namespace MobileCrm.Model
{
    /// <summary>
    ///   Priority for service appointment.
    /// </summary>
    public enum ServiceAppointmentPriority
    {
        /// <summary>
        /// These values are stored codes, so do not renumber them.
        /// </summary>
        Low = 0,

        Normal = 1,

        High = 2
    }
}
