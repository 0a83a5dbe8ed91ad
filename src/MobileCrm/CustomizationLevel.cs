namespace MobileCrm
{
	/// <summary>
	/// Values of the customization level (AppSettings.CustomizationLevel, Configuration.CustomizationLevel).
	/// </summary>
	public static class CustomizationLevel
	{
		public const int None = 0;
	}
}
