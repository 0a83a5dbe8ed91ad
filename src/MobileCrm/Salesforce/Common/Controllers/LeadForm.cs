using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// Lead form: a person form (business card scan, contact data from the options).
	/// </summary>
	public class LeadForm : AbstractPersonForm<Lead>
	{
	}
}
