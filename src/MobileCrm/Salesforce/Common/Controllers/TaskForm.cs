using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Salesforce task form.
	/// </summary>
	public class TaskForm : SalesforceActivityForm<Task>
	{
	}
}
