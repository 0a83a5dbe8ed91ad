using MobileCrm.Model;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// Controller for entity form of entity lead
	/// </summary>
	public class LeadForm : AbstractPersonForm<Lead>
	{
	}
}
