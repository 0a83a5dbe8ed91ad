using Renvaren.UI;
using MobileCrm.Data;
using Renvaren.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Field
{
    /// <summary>
    /// Controller for the Case Nested Form supporting CRUD operations.
    /// </summary>
	public class WorkOrderIncidentForm : MobileCrm.Controllers.Sales.ChildEntityForm<DynamicEntity>
    {
    }
}
