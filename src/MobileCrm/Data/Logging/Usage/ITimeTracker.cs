using System;

namespace MobileCrm.Data.Logging.Usage;

/// <summary>
/// Measures the duration of a tracked event.
/// </summary>
public interface ITimeTracker : IDisposable
{
    int StartTimestamp { get; }

    int StopTimestamp { get; }

    bool IsStarted { get; }

    bool IsCancelled { get; }

    bool IsStopped { get; }

    bool IsFinished { get; }

    TimeTrackerStatus Status { get; }

    void Start();

    void Stop();

    void Cancel();

    /// <summary>
    /// The return type is int, so the measurable span tops out near 24.8 days (2,147,483,647 ms).
    /// </summary>
    int GetDeltaMilliseconds();
}
