namespace MobileCrm;

/// <summary>
/// Mode determines the way as application uses for login, user can be registered by its name, email or logged anonymously.
/// </summary>
public enum UserMode
{
    /// <summary>
    /// Values are implicit, 0 through 4, and Standard (0) is the default.
    /// </summary>
    Standard,
    External,
    Anonymous,
    CurrentUser,
    OAuth2,
    CRMOnline
}
