using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// Controller for entity form of entity connection
	/// </summary>
	public class ConnectionForm : DynamicEntityForm
	{
	}
}
