namespace MobileCrm.Util
{
	/// <summary>
	/// Values of the "ReportEmailMode" setup option: to whom a new report is e-mailed.
	/// </summary>
	public enum reportEmailMode
	{
		/// <summary>The current user's internal address, for every report.</summary>
		DefaultForAll = 0,
		/// <summary>Left empty, to be filled in from the customer's preferences.</summary>
		CustomerPreferences = 1
	}
}
