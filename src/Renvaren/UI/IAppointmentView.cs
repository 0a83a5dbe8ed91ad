/*
 * An appointment calendar view that reads appointments through IAppointmentDataSource, shows them
 * in Agenda, Day, Week or Month mode, and raises events for clicks, creation, drag start and end,
 * and mode changes.
 */
using System;

namespace Renvaren.UI
{
    public enum AppointmentViewMode
    {
        Agenda,
        Day,
        Week,
        Month
    }

    public interface IAppointmentView : IView, IFilterView
    {
        IAppointmentDataSource DataSource { get; set; }
        IFilterListView AgendaView { get; }

        [JsonProperty]
        AppointmentViewMode Mode { get; set; }
        void ToggleNextMode();
        [JsonProperty]
        DateTime CurrentDate { get; set; }

        event EventHandler<AppointmentClickArgs> AppointmentClick;
        event EventHandler<AppointmentCreateArgs> AppointmentCreate;
        event EventHandler<AppointmentBeginDragArgs> AppointmentBeginDrag;
        event EventHandler<AppointmentDragEndedArgs> AppointmentDragEnded;
        event EventHandler ViewModeChanged;

        void Refresh();
    }
}
