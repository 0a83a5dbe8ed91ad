using System;

namespace MobileCrm;

/// <summary>
/// Auth type for external access
/// </summary>
[Flags]
public enum ExternalAuthType
{
    /// <summary>
    ///     Unknown authentication
    /// </summary>
    Unknown = 0x0, 
    /// <summary>
    ///     Forms based authentication with locally stored username and password
    /// </summary>
    Standard = 0x1, 
    /// <summary>
    ///     Federated identity mode authentication
    /// </summary>
    Federation = 0x2, 
    /// <summary>
    ///     Office365 federated identity mode authentication
    /// </summary>
    OnlineFederation = 0x4, 
    /// <summary>
    ///     OAuth authentication mode
    /// </summary>
    OAuth = 0x8
}
