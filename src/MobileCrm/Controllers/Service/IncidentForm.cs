using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Service
{
	/// <summary>
	/// Controller for entity form of entity incident
	/// </summary>
	public class IncidentForm : DynamicEntityForm<Incident>
	{
	}
}
