using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Salesforce e-mail message form.
	/// </summary>
	public class EmailMessageForm : SalesforceEntityForm<EmailMessage>
	{
	}
}
