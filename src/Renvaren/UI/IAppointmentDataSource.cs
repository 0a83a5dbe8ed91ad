using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvaren.UI
{
    /// <summary>
    /// Keys that GetBindingValue resolves on an appointment object.
    /// </summary>
    public enum AppointmentProperty
    {
        StartDate,
        EndDate,
        Title,
        SubTitle,
        GroupId,
        Icon,
        Color,
        // Names the callers use for the same values.
        Start = StartDate, End = EndDate, Caption = Title,
        // Names the callers use.
        Card1 = 100,
        Card2,
        Card3,
        Status,
    }

    /// <summary>
    /// Supplies appointments to the calendar view without fixing their type, so every read goes
    /// through GetBindingValue.
    /// </summary>
    public interface IAppointmentDataSource
    {
        /// <summary>
        /// Gets appointments in specified time range
        /// 
        /// IAppointmentView can call this method with from="from.Date - 1" and to="from.Date + 1" to address possible
        /// out of range issues. This also means that if view says is 21.10.2012, data source can get dates from 20.10.2012 to 22.10.2012.
        /// </summary>
        /// <param name="from">range beginning date, inclusive</param>
        /// <param name="to">range ending date, inclusive</param>
        /// <returns></returns>
        IEnumerable GetRange(DateTime from, DateTime to);

        /// <summary>
        /// Get value from enumerated object
        /// </summary>
        /// <param name="appointment">enumerated object</param>
        /// <param name="part">kind of the property to get</param>
        /// <returns>requested property</returns>
        Object GetBindingValue(Object appointment, AppointmentProperty part);

        /// <summary>
        /// Called when x-macro wants to refresh data
        /// </summary>
        void Refresh();

        /// <summary>
        /// Returns string representation of given date, that should be displayed in agenda view.
        /// If this method return null, default impl will handle it .
        /// </summary>
        /// <param name="date">Date to be converted to string</param>
        /// <returns>string</returns>
        string MakeLocalizedDateString(DateTime date);

        /// <summary>
        /// Returns localized name for given mode button on remote host.
        /// If null returned, default text depending on the mode will be used
        /// </summary>
        /// <param name="mode"></param>
        /// <returns>Localized name of mode</returns>
        string GetModeLocalizedString(AppointmentViewMode mode);
    }
}
