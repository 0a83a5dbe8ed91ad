namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// The change types of the change log (rs_changelog.type; the values of DataRecordState).
	/// </summary>
	public enum ChangeType
	{
		Update = 0,
		Create = 1,
		Delete = 2,
		Deletion = Delete,
	}
}
