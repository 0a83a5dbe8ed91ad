namespace MobileCrm;

/// <summary>
/// MS Exchange account type
/// </summary>
public enum ExchangeAccountType
{
	/// <summary>
	/// Same as crm
	/// </summary>
	SameAsCrm = 1,
	/// <summary>
	/// On-line
	/// </summary>
	Online = 2,
	/// <summary>
	/// Custom url specified
	/// </summary>
	Custom = 0
}
