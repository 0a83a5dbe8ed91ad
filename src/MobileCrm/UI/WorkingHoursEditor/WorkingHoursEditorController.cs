/*
 * Web controller bound to an entity form and set not to delay loading.
 */
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI.WorkingHoursEditor
{
	public class WorkingHoursEditorController : WebController
	{
		public WorkingHoursEditorController(BaseEntityForm form)
		{
			AssociateEntityForm(form);
			DelayLoad = false;
		}
	}
}
