using MobileCrm.UI;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Controller for entity list of entity renvaren_propertylog
	/// </summary>
	public class PropertyLogList : DynamicEntityList
	{
	}
}
