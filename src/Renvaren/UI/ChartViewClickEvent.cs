/*
 * Event arguments that carry a series index and a data point index, both settable after
 * construction.
 */
using System;

namespace Renvaren.UI
{
	public class ChartViewClickEvent : EventArgs
	{
		public int SeriesIndex { get; set; }
		public int DataPointIndex { get; set; }
		public ChartViewClickEvent ()
		{
		}
	}
}
