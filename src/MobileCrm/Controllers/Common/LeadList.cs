using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// Controller for entity list of entity lead
	/// </summary>
	public class LeadList : DynamicEntityList
	{
	}
}
