/*
 * Named array of bar values with a colour; BarChart fills an empty Color with a default.
 */
using System.Drawing;

namespace Renvaren.Controls.Charts
{
	public class DataSeries
	{
		public DataSeries() { }

		public DataSeries( string title, double[] values )
		{
			this.Title = title;
			this.Values = values;
		}


		public Color Color { get; set; } = Color.Empty;

		public double[] Values { get; set; }

		public string Title { get; set; }
	}
}
