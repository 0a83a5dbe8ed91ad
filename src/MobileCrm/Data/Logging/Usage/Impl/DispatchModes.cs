using System;

namespace MobileCrm.Data.Logging.Usage.Impl;

/// <summary>
/// Represents a strategy for sending remote usage data.
/// </summary>
[Flags]
public enum DispatchModes
{
    /// <summary>
    /// Manually triggered.
    /// </summary>
    Manual = 0x0,
    /// <summary>
    /// Includes sending before sync operations.
    /// </summary>
    OnSync = 0x1,
    /// <summary>
    /// Periodically triggered.
    /// </summary>
    Periodic = 0x2,
    /// <summary>
    /// Asynchronously triggered when the buffer has been filled up to specified maximum count.
    /// </summary>
    Buffered = 0x4,
    /// <summary>
    /// Every logged action is sent immediatelly.
    /// </summary>
    Immediately = 0x8
}
