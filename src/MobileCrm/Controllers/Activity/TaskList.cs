using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Controller for entity list of entity task
	/// </summary>
	public class TaskList : DynamicEntityList
	{
	}
}
