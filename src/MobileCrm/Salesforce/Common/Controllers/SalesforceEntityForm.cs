using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Edit form of any Salesforce record without its own model class.
	/// </summary>
	public class SalesforceEntityForm : SalesforceEntityForm<SalesforceEntity>
	{
	}
}
