using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Controller for entity list of entity appointment
	/// </summary>
	public class AppointmentList : DynamicEntityList
	{
	}
}
