using System;
using System.Collections;

namespace Renvaren.Controls
{
	/// <summary>
	/// Represents an object capable of supplying events to displayed in a <see cref="CalendarViewBase"/> derrived control.
	/// </summary>
	public interface ICalendarDataSource
	{
		/// <summary>
		/// Retrieves all events within specified range.
		/// </summary>
		/// <param name="start">Start of the search time interval.</param>
		/// <param name="end">End of the search time interval.</param>
		/// <returns>Collection of all event occurences within the interval.</returns>
		IEnumerable GetRange(DateTime start, DateTime end);

		/// <summary>
		/// Retrieves the interval boundaries for single calendar event occurence.
		/// </summary>
		/// <param name="element">Calendar event occurence.</param>
		/// <param name="start">Event start output.</param>
		/// <param name="end">Event end output.</param>
		void GetElementRange(object element, out DateTime start, out DateTime end);
	}

	/// <summary>
	/// Adds per-element event details on top of the range queries.
	/// </summary>
	public interface ICalendarDataSourceEx : ICalendarDataSource
	{
		EventInfo GetEventInfo(object element);
	}
}
