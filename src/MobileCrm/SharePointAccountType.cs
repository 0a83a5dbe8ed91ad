namespace MobileCrm;

/// <summary>
/// MS SharePoint account type
/// </summary>
public enum SharePointAccountType
{
	/// <summary>
	/// Same as crm
	/// </summary>
	SameAsCrm = 0,
	/// <summary>
	/// The settings of the CRM connection decide (same as SameAsCrm).
	/// </summary>
	Auto = SameAsCrm,
	/// <summary>
	/// Online(Legacy version of Online is used, which is also known as client integration)
	/// </summary>
	Online = 4,
	/// <summary>
	/// Active directory
	/// </summary>
	ActiveDirectory = 1,
	/// <summary>
	/// Active directory federation service
	/// </summary>
	ADFS = 3,
	/// <summary>
	/// OnlineLegacy
	/// </summary>
	OnlineLegacy = 2
}
