/*
 * Child list of time sheet entries that inherits all of its behavior.
 */
using MobileCrm.Data;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Controllers.Sales;

namespace MobileCrm.Controllers.Field
{
    public class WorkOrderTimeSheetEntryList : ChildEntityList<WorkOrderTimeSheetEntry>
    {

    }
}
