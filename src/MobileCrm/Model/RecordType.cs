namespace MobileCrm.Model
{
	/// <summary>
	/// jobsafetytasklisttemplate.recordtype: task rows (Activity, Menu) and their Response rows.
	/// </summary>
	public enum RecordType
	{
		Activity = 1,
		Menu = 2,
		Response = 3
	}
}
