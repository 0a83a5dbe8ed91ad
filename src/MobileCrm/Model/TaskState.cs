namespace MobileCrm.Model
{
    /// <summary>
    ///   State for task.
    /// </summary>
    public enum TaskState
    {
        /// <summary>
        /// These state codes start at 0, unlike TaskStatus, whose codes start at 2.
        /// </summary>
        Open = 0,
        Completed = 1,
        Canceled = 2
    }
}
