/*
 * Work order schedule entity that records time-sheet entries as its status changes. Each status
 * code maps to a shared status description. When statuscode changes, the latest open durable entry
 * of this schedule is closed at the current time. If the new status is trackable, a new entry
 * starts, with zero length when the status is not durable. The entries go into the time-sheet
 * collection of the loaded work order, so nothing happens when the work order or that collection
 * is not loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.Controllers.Field
{
  /// <summary>
  /// Example of object-oriented approach to customize the entity behavior.
  /// </summary>
  public class WorkOrderSchedule : MobileCrm.Data.DynamicEntity
  {
    public WorkOrderSchedule() : base("fs_workorderschedule")
    {
    }

    public static WorkOrderSchedule Load(Guid id)
    {
      return DynamicEntity.LoadByPK<WorkOrderSchedule>("fs_workorderschedule", id);
    }

    public override bool IsEditable
    {
      get
      {
        DynamicEntity workOrder = TryGetValue<IReference>("workorderid") as DynamicEntity;
        // A schedule whose work order is not loaded as a full entity is editable.
        return workOrder?.IsEditable ?? true;
      }
    }

    /// <summary>
    /// Built on first access and shared by all schedules.
    /// </summary>
    private static Dictionary<int, WorkOrderScheduleEntryStatus> m_scheduleStatuses;
    public static Dictionary<int, WorkOrderScheduleEntryStatus> ScheduleStatuses
    {
      get 
      {
        if (m_scheduleStatuses == null)
        {
          // Trackable statuses create a time-sheet entry, and durable ones stay open until the
          // next status change; codes 0, 1, 8 and 9 create no entry.
          m_scheduleStatuses = new Dictionary<int, WorkOrderScheduleEntryStatus>
          {
            { 0, new WorkOrderScheduleEntryStatus(0, WorkOrderStatusCategory.Idle, durable: false, trackable: false)}, // booked
            { 1, new WorkOrderScheduleEntryStatus(1, WorkOrderStatusCategory.Idle, durable: false, trackable: false)}, // notified
            { 2, new WorkOrderScheduleEntryStatus(2, WorkOrderStatusCategory.Travel, durable: true, trackable: true)}, // traveling
            { 3, new WorkOrderScheduleEntryStatus(3, WorkOrderStatusCategory.Idle, durable: false, trackable: true)}, // onsite
            { 4, new WorkOrderScheduleEntryStatus(4, WorkOrderStatusCategory.Work, durable: true, trackable: true)}, // working
            { 5, new WorkOrderScheduleEntryStatus(5, WorkOrderStatusCategory.Break, durable: true, trackable: true)}, // break
            { 6, new WorkOrderScheduleEntryStatus(6, WorkOrderStatusCategory.Idle, durable: false, trackable: true)}, // completed
            { 7, new WorkOrderScheduleEntryStatus(7, WorkOrderStatusCategory.Idle, durable: false, trackable: true)}, // parts-missing
            { 8, new WorkOrderScheduleEntryStatus(8, WorkOrderStatusCategory.Idle, durable: false, trackable: false)}, // canceled
            { 9, new WorkOrderScheduleEntryStatus(9, WorkOrderStatusCategory.Idle, durable: false, trackable: false)}, // reschedule
          };
        }
        return m_scheduleStatuses;
      }
    }

    protected override void OnDynamicPropertyChanged(string propertyName)
    {
      if (propertyName == "statuscode")
      {
        // Create new timesheet entry based on status value if needed.
        DynamicEntity workOrder = TryGetValue<IReference>("workorderid") as DynamicEntity;
        if (workOrder != null)
        {
          // Some entities may not be enabled, this collection may be null.
          DynamicEntityCollection<WorkOrderTimeSheetEntry> timeSheetEntries = (DynamicEntityCollection<WorkOrderTimeSheetEntry>)workOrder.GetChildrenCollection("fs_workordertimesheetentry.fs_workorderid");

          WorkOrderScheduleEntryStatus newValue;
          // Status codes not in the table change no entries.
          if (timeSheetEntries != null && ScheduleStatuses.TryGetValue(StatusValue, out newValue))
          {
            DateTime now = DateTime.Now;
            // For example, going from 2 to 4 ends the open travel entry now and opens a work entry
            // with no end; going to 3 ends it and adds a zero-length entry.
            WorkOrderTimeSheetEntry entry = timeSheetEntries.ToList().Where(item => Equals(item.WorkOrderSchedule) && item.EntryStatus.Durable && item.EndTime == null).OrderBy(item => item.StartTime).LastOrDefault();
            if (entry != null)
            {
              entry.EndTime = now;
            }
            if (newValue.Trackable)
            {
              WorkOrderTimeSheetEntry schedule = timeSheetEntries.CreateNew();
              schedule.Name = newValue.Label;
              schedule.WorkOrderSchedule = this;
              schedule.EntryStatus = newValue;
              schedule.StartTime = now;
              if (!newValue.Durable)
              {
                schedule.EndTime = schedule.StartTime;
              }

              timeSheetEntries.Add(schedule);
            }
          }
        }
      }
      // The base handler runs after the entries are updated.
      base.OnDynamicPropertyChanged(propertyName);
    }
  }

  public class WorkOrderScheduleEntryStatus
  {
    public WorkOrderStatusCategory Category { get; set; }
    public int Value { get; set; }
    public string Label { get; set; }
    public bool Durable { get; set; }
    public bool Trackable { get; set; }

    /// <summary>
    /// The label is localized from "fs_workorderschedule.statuscode.N", with the number as text
    /// when no translation exists.
    /// </summary>
    public WorkOrderScheduleEntryStatus(int value, WorkOrderStatusCategory category, bool durable, bool trackable)
    {
      Value = value;
      Label = Localization.GetTextOrDefault("fs_workorderschedule.statuscode." + value, value.ToString());
      Category = category;
      Durable = durable;
      Trackable = trackable;
    }
  }
}
