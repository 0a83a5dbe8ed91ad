using MobileCrm.Model;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// Custom form for work order task entity if we want to do things differently in custom code.
  /// </summary>
  public class WorkOrderTaskForm : MobileCrm.Controllers.Sales.ChildEntityForm<MobileCrm.Data.DynamicEntity>
  {
  }
}
