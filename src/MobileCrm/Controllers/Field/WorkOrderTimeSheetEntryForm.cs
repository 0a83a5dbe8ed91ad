/*
 * Edit form for one time sheet entry, set to direct editing when it is constructed.
 */
using MobileCrm.Data;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Controllers.Sales;

namespace MobileCrm.Controllers.Field
{
    public class WorkOrderTimeSheetEntryForm : ChildEntityForm<WorkOrderTimeSheetEntry>
    {
        public WorkOrderTimeSheetEntryForm()
        {
            DirectEdit=true;
        }
    }
}
