namespace MobileCrm.Data
{
	/// <summary>
	/// The SharePoint account the documents are stored in.
	/// </summary>
	public class SharePointAccount : ServerAccount
	{
		public SharePointAccountType ServerType { get; set; }
	}
}
