/*
 * Event data for a Gantt view click; it carries no fields.
 */
using System;

namespace Renvaren.UI
{
	public class GanttViewClickEventArgs : EventArgs
	{
		public GanttViewClickEventArgs()
		{
		}
	}
}
