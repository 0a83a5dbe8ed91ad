using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// List of Salesforce contacts.
	/// </summary>
	public class ContactList : SalesforceEntityList<Contact>
	{
	}
}
