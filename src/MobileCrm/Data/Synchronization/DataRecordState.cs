namespace MobileCrm.Data.Synchronization
{
	/// <summary>
	/// The change types of the change log (rs_changelog.type).
	/// </summary>
	public static class DataRecordState
	{
		public const int Modified = 0;
		public const int Added = 1;
		public const int Deleted = 2;
	}
}
