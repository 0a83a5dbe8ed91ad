namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// The mailbox folder classes (the Exchange "FolderClass" of a folder) the synchronization tells apart.
	/// </summary>
	public static class FolderClass
	{
		public const string Email = "IPF.Note";
		public const string Contact = "IPF.Contact";
		public const string Task = "IPF.Task";
		public const string Appointment = "IPF.Appointment";
	}
}
