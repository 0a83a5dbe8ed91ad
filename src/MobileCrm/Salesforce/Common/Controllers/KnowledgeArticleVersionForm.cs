namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Form of a Salesforce knowledge article version.
	/// </summary>
	public class KnowledgeArticleVersionForm : SalesforceEntityForm
	{
	}
}
