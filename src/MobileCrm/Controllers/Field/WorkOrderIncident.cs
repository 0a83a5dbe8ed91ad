using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// Example of object-oriented approach.
  /// Useful to override behavior of standard entity.
  /// </summary>
  public class WorkOrderIncident : MobileCrm.Data.DynamicEntity
  {
    public WorkOrderIncident() : base("fs_workorderincident")
    {
    }

    /// <summary>
    /// Editing of incidents is forbidden when work order is closed.
    /// </summary>
    public override bool IsEditable
    {
      get
      {
        DynamicEntity workOrder = TryGetValue<IReference>("workorderid") as DynamicEntity;
        // Incidents whose work order is only a reference, or missing, are read-only.
        return workOrder != null && workOrder.IsEditable;
      }
    }
  }
}
