/*
 * Names task status codes 2 through 7. No member holds 0 or 1, so default(TaskStatus) is unnamed.
 */
namespace MobileCrm.Model
{
    /// <summary>
    ///   Status of task.
    /// </summary>
    public enum TaskStatus
    {
        NotStarted = 2,
        InProgress = 3,
        WaitingOnSomeoneElse = 4,
        Completed = 5,
        Canceled = 6,
        Deferred = 7
    }
}
