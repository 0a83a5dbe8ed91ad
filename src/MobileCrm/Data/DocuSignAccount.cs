using System;

namespace MobileCrm.Data
{
	/// <summary>
	/// The e-signature account (stored as "Docusign") with its tokens, so a run starts from the last token.
	/// </summary>
	public class DocuSignAccount : ServerAccount
	{
		public string RefreshToken { get; set; }
		public string AccessToken { get; set; }
		public DateTime? AccessTokenExpiration { get; set; }
		public string UserId { get; set; }
		public string AccountId { get; set; }
		public string BaseUri { get; set; }
	}
}
