/*
 * Keeps an activity's start, end, duration and all-day fields consistent when one of them changes
 * in a detail view. The form calls UpdateDateFields for every changed item. The method then
 * branches on the item's name. For the all-day flag, it switches the start and end editors between
 * date-only and date-and-time, and it resets the schedule. For start, end or duration, it
 * recomputes the other fields, but only once the form has loaded. Duration is read back as a whole
 * number of minutes, with a default when it is missing.
 */
using System;
using System.Globalization;






using Renvaren.UI;
using MobileCrm.Data;




using MobileCrm;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
    /// <summary>
    /// Holds field names only, so one instance can serve any entity that uses these field names.
    /// </summary>
    internal class ActivityScheduledDateController
    {
        /// <summary>
        /// Shared instance for the standard activity fields, with no separate all-day date field.
        /// </summary>
        internal static readonly ActivityScheduledDateController CrmXrmInstance =
            new ActivityScheduledDateController("isalldayevent", "scheduledstart", "scheduledend",
                "scheduleddurationminutes");

        private readonly string _fieldNameIsAllDayEvent;
        private readonly string _fieldNameScheduledStart;
        private readonly string _fieldNameScheduledEnd;
        private readonly string _fieldNameScheduledDurationMinutes;
        /// <summary>
        /// Optional. When set, all-day changes write the new start into this field too and leave
        /// the editor formatting alone.
        /// </summary>
        private readonly string _fieldNameAllDayDate;

        public ActivityScheduledDateController(string fieldNameIsAllDayEvent, string fieldNameScheduledStart,
            string fieldNameScheduledEnd, string fieldNameScheduledDurationMinutes, string fieldNameAllDayDate = null)
        {
            _fieldNameIsAllDayEvent = fieldNameIsAllDayEvent;
            _fieldNameScheduledStart = fieldNameScheduledStart;
            _fieldNameScheduledEnd = fieldNameScheduledEnd;
            _fieldNameScheduledDurationMinutes = fieldNameScheduledDurationMinutes;
            _fieldNameAllDayDate = fieldNameAllDayDate;
        }

        private bool HasDedicatedAllDayField => _fieldNameAllDayDate != null;

        /// <summary>
        /// Only the all-day branch does anything before the form has loaded, and then only the
        /// formatting change. Every change to entity values waits for isFormLoaded.
        /// </summary>
        public void UpdateDateFields(IDetailItem item, DynamicEntity entity, bool isFormLoaded, IDetailView detailView)
        {
            var itemName = item.Name;
            if (itemName == _fieldNameIsAllDayEvent) //all day provides date editor, not date time editor
            {
                // Compares against a boxed true, so a null or non-bool value counts as not
                // all-day.
                var allDayEvent = true.Equals(item.Value);
                if (!HasDedicatedAllDayField)
                {
                    ChangeDetailItemDateFormatting(_fieldNameScheduledStart, allDayEvent, detailView);
                    ChangeDetailItemDateFormatting(_fieldNameScheduledEnd, allDayEvent, detailView);
                }

                if (isFormLoaded)
                {
                    var oldStart = entity.TryGetValue<DateTime?>(_fieldNameScheduledStart);
                    DateTime newStart, newEnd;
                    // All-day start becomes midnight of the old start's day, or of today, and the
                    // end is the next midnight. For example, a start at 10:00 gives 00:00 to 00:00
                    // the next day, a duration of 1440.
                    if (allDayEvent)
                    {
                        newStart = DateTime.Today;
                        if (oldStart != null)
                            newStart = oldStart.Value.Date;

                        newEnd = newStart.AddDays(1);
                    }
                    else
                    {
                        // When switching back from all-day, the old start (usually midnight) moves
                        // forward 8 hours, so 00:00 becomes 08:00 and the end 09:00. With no old
                        // start, it uses the current whole hour.
                        newStart = ActivityForm<DynamicEntity>.NowHour;
                        if (oldStart != null)
                            newStart = oldStart.Value.AddHours(8);

                        newEnd = newStart.AddHours(1);
                    }

                    if (HasDedicatedAllDayField)
                        entity.TrySetValue(_fieldNameAllDayDate, newStart);
                    entity.TrySetValue(_fieldNameScheduledStart, newStart);
                    entity.TrySetValue(_fieldNameScheduledEnd, newEnd);
                    // TotalMinutes is a double, and TrySetDurationInMinutes passes it on
                    // unchanged.
                    TrySetDurationInMinutes(entity, (newEnd - newStart).TotalMinutes);
                }
            }
            else if (isFormLoaded)
            {
                if (itemName == _fieldNameScheduledStart || itemName == _fieldNameScheduledEnd)
                {
                    // If the duration is missing, the default is one day for an all-day event and
                    // one hour otherwise.
                    var hoursInDay = (_fieldNameIsAllDayEvent != null && entity.TryGetValue<bool?>(_fieldNameIsAllDayEvent) == true) ? 24 : 1;
                    var durationInMinutes = TryGetDurationInMinutes(entity) ?? hoursInDay * 60;

                    var newStart = entity.TryGetValue<DateTime?>(_fieldNameScheduledStart);
                    var newEnd = entity.TryGetValue<DateTime?>(_fieldNameScheduledEnd);


                    //all day event business logic (correct start/end so that end>start)
                    if (itemName == _fieldNameScheduledStart)
                    {
                        // Moving the start keeps the duration. With a duration of 90, a start of
                        // 10:00 gives an end of 11:30.
                        if (newStart != null)
                            entity.TrySetValue(_fieldNameScheduledEnd, newStart.Value.AddMinutes(durationInMinutes));
                    }
                    else
                    {
                        if (newEnd != null)
                        {
                            // If the end is at or before the start, or there is no start, the
                            // start moves back by the duration. For example, an end of 09:00 with
                            // a duration of 60 gives a start of 08:00. Otherwise the duration is
                            // recomputed from the new gap.
                            if (newStart == null || newStart >= newEnd)
                                entity.TrySetValue(_fieldNameScheduledStart, newEnd.Value.AddMinutes(-durationInMinutes));
                            else
                                TrySetDurationInMinutes(entity, (newEnd.Value - newStart.Value).TotalMinutes);
                        }
                    }
                }
                else if (itemName == _fieldNameScheduledDurationMinutes)
                {
                    // Editing the duration moves only the end. The start stays put. An empty
                    // duration counts as 60.
                    var durationInMinutes = TryGetDurationInMinutes(entity) ?? 60;
                    var newStart = entity.TryGetValue<DateTime?>(_fieldNameScheduledStart);
                    if (newStart != null)
                        entity.TrySetValue(_fieldNameScheduledEnd, newStart.Value.AddMinutes(durationInMinutes));
                }
            }
        }

        /// <summary>
        /// Null becomes 0 and an int is stored as an int. Any other type, such as the double from
        /// TotalMinutes, is stored unchanged.
        /// </summary>
        private void TrySetDurationInMinutes(DynamicEntity entity, object duration)
        {
            switch (duration)
            {
                case null:
                    duration = 0;
                    break;
                case int:
                    duration = Convert.ToInt32(duration, CultureInfo.InvariantCulture);
                    break;
            }
            entity.TrySetValue(_fieldNameScheduledDurationMinutes, duration);
        }

        /// <summary>
        /// Returns null when the field is missing or empty, so callers fall back to their defaults.
        /// </summary>
        private int? TryGetDurationInMinutes(DynamicEntity entity)
        {
            if (entity.TryGetValue(_fieldNameScheduledDurationMinutes, out var duration))
            {
                if (duration == null)
                    return null; //common crm behavior: when duration is not set thay use end-start difference if set
                if (duration is int i)
                    return i;

                // Fractional values are rounded with Math.Round's default to-even rule before the
                // int conversion, so 90.5 becomes 90 and 91.5 becomes 92.
                if (duration is decimal d)
                    duration = Math.Round(d, 0);
                else if (duration is double d1)
                    duration = Math.Round(d1, 0);

                return Convert.ToInt32(duration, CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Does nothing when the item is missing or is not a date-time editor.
        /// </summary>
        private void ChangeDetailItemDateFormatting(string name, bool dateOnly, IDetailView detailView)
        {
            if (detailView[name] is IDetailItemDateTime item)
                item.Parts = dateOnly ? ItemDateTimeParts.DateOnly : ItemDateTimeParts.DateAndTime;
        }
    }
}
