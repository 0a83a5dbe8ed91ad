using MobileCrm.UI;

namespace MobileCrm.Controllers.SharePoint
{
	/// <summary>
	/// Controller for entity list of entity renvaren_sharepointdoc
	/// </summary>
	public class DocumentList : DynamicEntityList
	{
	}
}
