using System;

namespace Renvaren.UI
{
	public class ChartViewClickEventArgs : EventArgs
	{
		/// <summary>
		/// Index of an input series which was clicked.
		/// </summary>
		public int SeriesIndex { get; set; }

		/// <summary>
		/// Index of a data point which was clicked.
		/// </summary>
		public int DataPointIndex { get; set; }
	}
}
