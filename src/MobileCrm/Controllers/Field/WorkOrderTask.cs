using System;
using MobileCrm.Data;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// Example of object-oriented approach to modify WorkOrderTask entity behavior.
  /// </summary>
  public class WorkOrderTask : MobileCrm.Data.DynamicEntity
  {
    public WorkOrderTask() : base("fs_workordertask")
    {
    }

    /// <summary>
    /// New tasks start at 0 percent and 0 duration, so the two-way calculation below begins from a
    /// consistent state.
    /// </summary>
    public override void InitializeNewEntity(Guid? id = null)
    {
      base.InitializeNewEntity(id);
      
      // Set default values
      TrySetValue("completionpercent", 0);
      TrySetValue("totalduration", 0);
    }

    public override bool IsEditable
    {
      get
      {
        // A task whose work order is only a lookup reference, or missing, is read-only.
        DynamicEntity workOrder = TryGetValue<IReference>("workorderid") as DynamicEntity;
        return workOrder?.IsEditable ?? false;
      }
    }

    protected override void OnDynamicPropertyChanged(string propertyName)
    {
      base.OnDynamicPropertyChanged(propertyName);

      // Calculate percent completion - double, it can be used in XSLT for DataBar
      if (propertyName == "totalduration")
      {
        int estimatedDuration = TryGetValue<int?>("estimatedduration") ?? 0;
        int totalDuration = TryGetValue<int?>("totalduration") ?? 0;
        // With no positive estimate there is nothing to compute a percentage from, so
        // completionpercent is left as is.
        if (estimatedDuration > 0)
        {
          // E.g. total 45 of estimated 60 gives round(75.0) = 75. Setting completionpercent
          // triggers the branch below, which recomputes total duration as 45.
          TrySetValue("completionpercent", Math.Round((totalDuration * 100.0) / estimatedDuration));
        }
      }

      // If percent completion is overwritten, calculate consumed time
      else if (propertyName == "completionpercent")
      {
        int estimatedDuration = TryGetValue<int?>("estimatedduration") ?? 0;
        int? completionPercent = TryGetValue<int?>("completionpercent");
        if (estimatedDuration > 0 && completionPercent != null)
        {
          // E.g. 50 percent of 90 gives 45. For an estimate that isn't a multiple of 100, rounding
          // here and above can make the two values settle slightly off each other.
          TrySetValue("totalduration", Math.Round(estimatedDuration * completionPercent.Value / 100.0));
        }
      }
    }
  }
}
