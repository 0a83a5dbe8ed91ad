using System;
using System.Collections.Generic;
using Android.Database;

namespace Renvaren.UI.MonoDroid
{
	/// <summary>
	/// Implement this interface to provide information about the device calendar events to the agenda view.
	/// </summary>
	public interface IAppointmentDataSource
	{
		/// <summary>
		/// This methods returns all appointments in the given date range.
		/// </summary>
		/// <param name="start">Start of the date range.</param>
		/// <param name="end">End of the date range.</param>
		/// <returns>An enumerable collection of all appointment within the date range.</returns>
		System.Collections.IEnumerable GetAppointments(DateTime start, DateTime end);

		/// <summary>
		/// This method returns the start and end dates of the given appointment.
		/// </summary>
		/// <param name="appointment">The appointment object.</param>
		/// <param name="start">Output parameter that will contain the start date.</param>
		/// <param name="end">Output parameter that will contain the end date.</param>
		void GetAppointmentDuration(object appointment, out DateTime start, out DateTime end);

		/// <summary>
		/// This method returns the drawing attributes of a given appointment.
		/// </summary>
		/// <param name="appointment">The appointment object.</param>
		/// <param name="title">Output parameter that will contain the appointment's title.</param>
		/// <returns>An AppointmentDrawingAttributes instance that defines the apperance of the appointment.</returns>
		AppointmentDrawingAttributes GetAppointmentDrawingAttributes(object appointment, out string title);
	}
}
