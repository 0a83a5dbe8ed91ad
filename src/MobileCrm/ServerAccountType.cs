namespace MobileCrm;

/// <summary>
/// Type of protocol for online account
/// </summary>
public enum ServerAccountType
{
	/// <summary>
	/// Values are implicit, 0 through 7. Adding members only at the end keeps the existing numbers.
	/// </summary>
	Crm,
	SharePoint,
	Exchange,
	Google,
	GoogleDrive,
	DropBox,
	LinkedIn,
	Facebook
}
