namespace MobileCrm.Data.Offline
{
	/// <summary>
	/// The operations written to the local audit records (the CRM audit action codes).
	/// </summary>
	public static class AuditOperation
	{
		public const int Create = 1;
		public const int Update = 2;
		public const int Delete = 3;
	}
}
