/*
 * Declares the series-click event that a Gantt view raises to listeners.
 */
using System;

namespace Renvaren.UI
{
	public interface IGanttViewEvents
	{
		event EventHandler<GanttViewClickEventArgs> SeriesClick;
	}
}
