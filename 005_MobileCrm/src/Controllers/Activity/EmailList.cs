using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Controller for entity list of entity email
	/// </summary>
	public class EmailList : DynamicEntityList
	{
	}
}
