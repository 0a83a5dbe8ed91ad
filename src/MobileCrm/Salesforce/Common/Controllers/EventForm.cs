using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Salesforce event form.
	/// </summary>
	public class EventForm : SalesforceActivityForm<Event>
	{
	}
}
