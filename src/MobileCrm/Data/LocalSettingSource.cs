namespace MobileCrm.Data
{
	/// <summary>
	/// Records whether a setting's value came from the device or from the server.
	/// </summary>
	public enum LocalSettingSource
	{
		Local,
		Server,
		/// <summary>
		/// Kept on the device like a local setting (the registry on Windows).
		/// </summary>
		Registry = Local
	}
}
