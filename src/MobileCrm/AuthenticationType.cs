namespace MobileCrm;

/// <summary>
/// Type of the authentication
/// </summary>
public enum AuthenticationType
{
    /// <summary>
    /// AD authentication
    /// </summary>
	AD,
    /// <summary>
    /// Passport authentication
    /// </summary>
	Passport,
    /// <summary>
    /// SPLA authentication
    /// </summary>
	SPLA,
    /// <summary>
    /// Passport authentication available only for european users
    /// </summary>
	PassportEMEA,
    /// <summary>
    /// Passport authentication available only for asian and pacific users
    /// </summary>
	PassportAPAC
}
