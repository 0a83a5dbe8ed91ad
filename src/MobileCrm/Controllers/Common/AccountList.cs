using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// Controller for entity list of entity account
	/// </summary>
	public class AccountList : DynamicEntityList
	{
	}
}
