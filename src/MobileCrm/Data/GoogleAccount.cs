namespace MobileCrm.Data
{
	/// <summary>
	/// The Google account the e-mails, calendar and documents are synchronized with.
	/// </summary>
	public class GoogleAccount : ServerAccount
	{
		/// <summary>
		/// The user's Google id, set once the account has signed in.
		/// </summary>
		public string GoogleId { get; set; }
	}
}
