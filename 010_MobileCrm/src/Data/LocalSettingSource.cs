namespace MobileCrm.Data
{
	/// <summary>
	/// Records whether a setting's value came from the device or from the server.
	/// </summary>
	public enum LocalSettingSource
	{
		Local,
		Server
	}
}
