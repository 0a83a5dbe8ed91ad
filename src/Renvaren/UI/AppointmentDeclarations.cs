/*
 * Event data for an appointment view: the date shown, clicks with an appointment and an optional
 * date, creation over a start–end range, a cancellable drag start, and the new range after a drag.
 */
using System;
using System.ComponentModel;

namespace Renvaren.UI
{
	public class AppointmentViewChangedArgs : EventArgs
	{
		public DateTime Date { get; set; }
	}

	public class AppointmentClickArgs : EventArgs
	{
		public object Appointment { get; set; }
		public DateTime? Date { get; set; }
	}

	public class AppointmentCreateArgs : EventArgs
	{
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
	}

	public class AppointmentBeginDragArgs : CancelEventArgs
	{
		/// <see cref="IListDataView.DataBind(object)"/>
		public object Appointment { get; set; }
    }

	public class AppointmentDragEndedArgs : EventArgs
	{
		public object Appointment { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
	}
}
