namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

/// <summary>
/// None is 0, so a payload defaults to no session change.
/// </summary>
public enum SessionControl
{
    /// <summary>
    /// No control message
    /// </summary>
    None,

    /// <summary>
    /// Start a new session when creating the payload
    /// </summary>
    Start,

    /// <summary>
    /// Ends current session when sending the payload
    /// </summary>
    End
}
