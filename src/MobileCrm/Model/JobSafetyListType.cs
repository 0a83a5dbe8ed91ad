namespace MobileCrm.Model
{
	/// <summary>
	/// jobsafetytaskresponse.responsetype values.
	/// </summary>
	public enum JobSafetyListType
	{
		Boolean = 1,
		List = 2,
		Camera = 3
	}
}
