namespace MobileCrm.UI
{
	/// <summary>
	/// Events the application raises; None is 0.
	/// </summary>
	public enum ApplicationEventKind
	{
		None = 0,
		BackgroundSyncStarted,
		BackgroundSyncCompleted,
		EntityModified,
		Changed,
		Close,
		ReloadPOList,
		DbSaved,
		/// <summary>Arguments is the HotReloadEventArgs of the pushed configuration file.</summary>
		ConfigurationChanged,
	}
}
