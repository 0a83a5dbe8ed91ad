/*
 * Device calendar access in three layers: ICalendarService finds, creates and removes calendars;
 * each ICalendar lists events in a date range and creates or removes them; ICalendarEvent exposes
 * only getters. Events therefore change only through the calendar holding them or through the
 * service's dialogs and MoveEvent. Commit is a separate call from the create and remove methods.
 */
using System;
using System.Collections.Generic;

namespace Renvaren.UI
{
    public interface ICalendar
    {
        string CalendarId { get; }
        string CalendarName { get; }
        IEnumerable<ICalendarEvent> GetItems(DateTime start, DateTime end);
        ICalendarEvent CreateEvent(string title, DateTime start, DateTime end, string url);
        /// <summary>
        /// Same as the overload above, with a description added.
        /// </summary>
        ICalendarEvent CreateEvent(string title, DateTime start, DateTime end, string url, string description);
        bool RemoveEvent(string itemID);
    }

    public interface ICalendarEvent
    {
        string Title { get; }
        DateTime Start { get; }
        DateTime End { get; }
        string ItemId { get; }
        string Description { get; }
    }

    public interface ICalendarService : IDisposable
    {
        ICalendarEvent GetEvent(string eventId);        
        ICalendar GetCalendar(string calendarId);
        IEnumerable<ICalendar> GetCalendars();
        ICalendar CreateCalendar(string calendarName);
        bool RemoveCalendar(string calendarID);
        void Commit();

        // only Android
        void ShowEventDialog(string eventId, Action refreshCallBack);

        // only Android
        void ShowNewEventDialog(string title, DateTime start, DateTime end, string url, Action refreshCallBack);

        // only Android
        void MoveEvent(string eventId, DateTime startDate, DateTime endDate);
    }
}
