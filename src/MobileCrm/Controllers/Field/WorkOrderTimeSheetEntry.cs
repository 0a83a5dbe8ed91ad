/*
 * Typed record for a work order time sheet entry. It has properties for name, times, duration,
 * schedule, work order and schedule status. The duration is kept in minutes. It is recomputed
 * whenever the start or end time changes, and it is shown as days, hours and minutes when
 * formatted. Whether the entry is editable depends on its work order when that record is loaded.
 */
using System;
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using MobileCrm.UI.Questionnaire;

namespace MobileCrm.Controllers.Field
{
    public class WorkOrderTimeSheetEntry : DynamicEntity
    {
        public WorkOrderTimeSheetEntry()
            : base("fs_workordertimesheetentry")
        {
        }

        public string Name
        {
            get { return TryGetValue<string>("name"); }
            set { TrySetValue("name", value); }
        }

        public DateTime? StartTime
        {
            get { return TryGetValue<DateTime?>("fs_starttime"); }
            set { TrySetValue("fs_starttime", value); }
        }

        public DateTime? EndTime
        {
            get { return TryGetValue<DateTime?>("fs_endtime"); }
            set { TrySetValue("fs_endtime", value); }
        }

        /// <summary>
        /// Minutes. An empty field reads as 0.
        /// </summary>
        public decimal Duration
        {
            get { return TryGetValue<decimal?>("fs_duration") ?? 0; }
            set { TrySetValue("fs_duration", value); }
        }

        public IReference WorkOrderSchedule
        {
            get { return TryGetValue<IReference>("fs_workorderscheduleid"); }
            set { TrySetValue("fs_workorderscheduleid", value); }
        }

        public IReference WorkOrder
        {
            get { return TryGetValue<IReference>("fs_workorderid"); }
            set { TrySetValue("fs_workorderid", value); }
        }

        /// <summary>
        /// Looks up the stored status code in WorkOrderSchedule.ScheduleStatuses. A missing or
        /// unknown code gives null, and setting null clears the field.
        /// </summary>
        public WorkOrderScheduleEntryStatus EntryStatus
        {
            get
            {
                if (TryGetValue<int?>("fs_schedulestatus") is int statuscode && MobileCrm.Controllers.Field.WorkOrderSchedule.ScheduleStatuses.TryGetValue(statuscode, out var status))
                    return status;
                return null;
            }
            set
            {
                TrySetValue("fs_schedulestatus", value?.Value);
            }
        }

        /// <summary>
        /// Follows the work order's editability when the reference is a loaded entity. Otherwise
        /// the entry counts as editable.
        /// </summary>
        public override bool IsEditable
        {
            get
            {
                return (TryGetValue<IReference>("fs_workorderid") as DynamicEntity)?.IsEditable ?? true;
            }
        }

        /// <summary>
        /// A binding index that maps to a different raw index is treated as a formatted request for
        /// that raw property.
        /// </summary>
        public override object GetPropertyValue(int index, bool formatted)
        {
            //this is a fix for relationship properties combining
            var rawIndex = BindingIndexInfo.GetRawBindingIndex(index);
            if (rawIndex != index)
            {
                index = rawIndex;
                formatted = true;
            }

            if (formatted)
            {
                // Duration is minutes, e.g. 1500 gives "1d 1h 0m" and 90 gives "1h 30m"; days and
                // hours are truncated.
                if (Repository.Properties.IndexOf("fs_duration") == index)
                {
                    var minutes = Duration;
                    // Anything under one minute, including 0 and fractions, shows as "< 1min".
                    if (minutes < 1)
                        return "< 1min";
                    // The "0" format rounds a fraction, so 45.6 shows as "46min" and 90.6 shows as
                    // "1h 31m".
                    if (minutes < 60)
                        return $"{minutes:0}min";
                    if (minutes < 60 * 24)
                        return $"{Math.Floor(minutes / 60):0}h {minutes % 60:0}m";
                    return $"{Math.Floor(minutes / (60 * 24)):0}d {Math.Floor((minutes % (60 * 24)) / 60):0}h {minutes % 60:0}m";
                }
            }
            return base.GetPropertyValue(index, formatted);
        }

        /// <summary>
        /// When either time changes, the duration is recomputed. For example, 09:00 to 10:30 gives
        /// 90, and a missing time or an end not after the start gives 0.
        /// </summary>
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (propertyName == "fs_starttime" || propertyName == "fs_endtime")
            {
                if (StartTime != null && EndTime != null && EndTime > StartTime)
                    Duration = Convert.ToDecimal((EndTime.Value - StartTime.Value).TotalMinutes);
                else
                    Duration = 0;
            }

            base.OnDynamicPropertyChanged(propertyName);
        }
    }
}
