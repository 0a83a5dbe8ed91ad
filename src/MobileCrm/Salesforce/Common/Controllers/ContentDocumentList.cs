using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// List of Salesforce files (sf_contentdocument).
	/// </summary>
	public class ContentDocumentList : SalesforceEntityList<SalesforceEntity>
	{
	}
}
