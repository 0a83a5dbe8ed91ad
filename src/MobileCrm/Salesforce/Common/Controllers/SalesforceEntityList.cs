using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// List of any Salesforce records without its own model class.
	/// </summary>
	public class SalesforceEntityList : SalesforceEntityList<SalesforceEntity>
	{
	}
}
