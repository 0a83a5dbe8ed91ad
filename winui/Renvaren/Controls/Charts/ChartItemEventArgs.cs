/*
 * Carries the series, the position in that series and the tap point for a tapped chart element;
 * taps on empty space use -1 and null.
 */
using System;

namespace Renvaren.Controls.Charts
{
	public class ChartItemEventArgs : EventArgs
	{
		public int SeriesIndex { get; set; }
		public DataSeries Series { get; private set; }
		public int Index { get; private set; }
		public Windows.Foundation.Point MousePosition { get; internal set; }

		internal ChartItemEventArgs(int seriesIndex, DataSeries series, int index)
		{
			SeriesIndex = seriesIndex;
			Series = series;
			Index = index;
		}
	}
}
