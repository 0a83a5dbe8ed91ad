/*
 * Limits for the appointment view: an allowed date range, business hours in minutes, and masks for
 * business days and allowed views.
 */
using System;

namespace Renvaren.UI
{
    public interface IAppointmentViewEx : IAppointmentView
    {
        void SetAllowedRange(DateTime? start, DateTime? end);
        void SetBusinessHours(int startMinute, int endMinute);
        void SetBusinessDays(int mask);
        void SetAllowedViews(int mask);
    }
}
