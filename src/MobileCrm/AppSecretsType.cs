using System;

namespace MobileCrm;

/// <summary>
/// Flags that indicates which app secrets were copied from metadata to OrgSecret object in SQL database
/// </summary>
[Flags]
public enum AppSecretsType
{
	/// <summary>
	/// No app secret was found in metadata
	/// </summary>
	None = 0,
	/// <summary>
	/// Google maps app secret was found in metadata
	/// </summary>
	GoogleMaps = 1,
	/// <summary>
	/// Bing maps app secret was found in metadata
	/// </summary>
	BingMaps = 2,
	/// <summary>
	/// MapBox maps app secret was found in metadata
	/// </summary>
	MapBox = 4,
	/// <summary>
	/// DocuSign app secret was found in metadata
	/// </summary>
	DocuSign = 8,
	/// <summary>
	/// Box app secret was found in metadata
	/// </summary>
	Box = 0x10,
	/// <summary>
	/// DropBox app secret was found in metadata
	/// </summary>
	DropBox = 0x20,
	/// <summary>
	/// Google API app secret was found in metadata
	/// </summary>
	GoogleAPI = 0x40,
	/// <summary>
	/// OneDrive app secret was found in metadata
	/// </summary>
	OneDrive = 0x80,
	/// <summary>
	/// Universign app secret was found in metadata
	/// </summary>
	Universign = 0x100,
	/// <summary>
	/// Salesforce app secret was found in metadata
	/// </summary>
	Salesforce = 0x200,
	/// <summary>
	/// DocuSign Sandbox app secret was found in metadata
	/// </summary>
	DocuSignSandbox = 0x400,
	/// <summary>
	/// Secrets of beta testers (error reporting)
	/// </summary>
	BetaTester = 0x800,
	/// <summary>
	/// Secrets the application always needs
	/// </summary>
	Necessity = 0x1000
}
