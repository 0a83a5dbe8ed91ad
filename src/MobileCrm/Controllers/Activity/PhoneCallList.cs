using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Controller for entity list of entity phonecall
	/// </summary>
	public class PhoneCallList : DynamicEntityList
	{
	}
}
