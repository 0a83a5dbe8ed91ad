using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// All file version behaviour comes from BaseAttachmentForm; its fallback form names the
	/// sf_contentversion entity.
	/// </summary>
	public sealed class ContentVersionForm : BaseAttachmentForm<ContentVersion>
	{
		private const string FallbackConfig = "V2\r\nQ;\r\nX;sf_contentversion";

		protected override string GetFallbackConfig()
		{
			return FallbackConfig;
		}
	}
}
