using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// List of the links of Salesforce files to records.
	/// </summary>
	public class ContentDocumentLinkList : SalesforceEntityList<ContentDocumentLink>
	{
	}
}
