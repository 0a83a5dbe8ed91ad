namespace MobileCrm.Model
{
    /// <summary>
    ///   Priority for task.
    /// </summary>
    public enum TaskPriority
    {
        /// <summary>
        /// These values are stored codes, so do not renumber them.
        /// </summary>
        Low = 0,

        Normal = 1,

        High = 2
    }
}
