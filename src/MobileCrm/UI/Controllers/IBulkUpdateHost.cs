/*
 * Declares a single method through which an implementing type hands out its BulkUpdateController.
 */
using Renvaren.Controls.CommonControls;
using Renvaren.Controls.OutlookControls;
using Renvaren.Data;
using Renvaren.Drawing;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Controllers
{
	public interface IBulkUpdateHost
	{
		BulkUpdateController GetBulkUpdateController();
	}
}
